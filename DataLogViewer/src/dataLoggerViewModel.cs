/*
 * A bindable view model for one logger. It holds the logger, the window lengths offered for its
 * transformer, the action that opens the log graph, and a few display settings. Each setter
 * returns early on an equal value, so PropertyChanged fires only on real changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DataLogViewer
{
	public class dataLoggerViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// CallerMemberName fills in the calling property's name. The null-conditional call makes
		/// this a no-op when nothing is subscribed, as during construction.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private Action<dataLogger> _OpenLogViewer;

		public Action<dataLogger> OpenLogViewer
		{
			get { return _OpenLogViewer; }
			set
			{
				if (object.Equals(_OpenLogViewer, value))
				{
					return;
				}
				_OpenLogViewer = value;
				OnPropertyChanged();
			}
		}

		private string _ViewLogButtonClickContent = "View Log Graph";

		private List<TimeSpan> _LoggerTransformationTimeWindowLengths;

		private dataLogger _Logger;

		public string ViewLogButtonClickContent
		{
			get { return _ViewLogButtonClickContent; }
			set
			{
				if (string.Equals(_ViewLogButtonClickContent, value, StringComparison.Ordinal))
				{
					return;
				}
				_ViewLogButtonClickContent = value;
				OnPropertyChanged();
			}
		}

		public List<TimeSpan> LoggerTransformationTimeWindowLengths
		{
			get { return _LoggerTransformationTimeWindowLengths; }
			set
			{
				// object.Equals on a List compares references. Assigning a new list with the same
				// items still raises a notification.
				if (object.Equals(_LoggerTransformationTimeWindowLengths, value))
				{
					return;
				}
				_LoggerTransformationTimeWindowLengths = value;
				OnPropertyChanged();
			}
		}

		public dataLogger Logger
		{
			get { return _Logger; }
			set
			{
				if (object.Equals(_Logger, value))
				{
					return;
				}
				_Logger = value;
				OnPropertyChanged();
			}
		}

		private bool _IsExtraSettingsVisible;
		public bool IsExtraSettingsVisible
		{
			get => _IsExtraSettingsVisible;
			set
			{
				if (_IsExtraSettingsVisible == value)
				{
					return;
				}
				_IsExtraSettingsVisible = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// The button is shown by default, while the extra settings start hidden.
		/// </summary>
		private bool _ShowExtraSettingsButton = true;
		public bool ShowExtraSettingsButton
		{
			get => _ShowExtraSettingsButton;
			set
			{
				if (_ShowExtraSettingsButton == value)
				{
					return;
				}
				_ShowExtraSettingsButton = value;
				OnPropertyChanged();
			}
		}

		public dataLoggerViewModel(dataLogger logger, List<double> loggerTransformationTimeWindowLengthsInSeconds, Action<dataLogger> openLogViewer)
		{
			Logger = logger;
			// The seconds list must not be null. For example, 0.5 becomes
			// TimeSpan.FromSeconds(0.5), and 0 becomes the "Every value" option through
			// TimeSpanFormatter.
			LoggerTransformationTimeWindowLengths = loggerTransformationTimeWindowLengthsInSeconds.Select(x => TimeSpan.FromSeconds(x)).ToList();
			OpenLogViewer = openLogViewer;
		}
	}
}
