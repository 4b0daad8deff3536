/*
 * Drives a set of chart view models from one tab-separated log file. The constructor builds a
 * fixed number of surface view models, reads the file once and starts two dispatcher timers. One
 * timer reloads the file when watching is enabled and its UTC write time has changed, and an
 * external change notifier can also trigger a delayed reload. Every reload goes through readData,
 * which replaces FileData and reassigns a series to each surface on the UI dispatcher. The other
 * timer polls the surfaces' rollover positions to publish the hovered time and the values of
 * visible charts at that time, while all surfaces share one X visible range held here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SciChart.Charting;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.Axes;
using SciChart.Charting.Visuals.RenderableSeries;
using SciChart.Data.Model;
using WpfAutoGrid;

namespace DataLogViewer
{
	public class DataLogViewerGUIAVM : INotifyPropertyChanged, IDisposable
	{
		#region properties
		/// <summary>
		/// Set for good once LoadNewFile is asked to invalidate the notifier; after that, notifier
		/// events are ignored even if still delivered.
		/// </summary>
		private bool IgnoreFileChangedNotifier = false;
		private CreationOptions _Options;
		private DispatcherTimer FileReloadTimer;
		private DispatcherTimer ReadChildrenViewModelsTimer;
		/// <summary>
		/// UTC write time seen on the previous reload-timer tick; it starts at MinValue, so the
		/// first tick after construction normally reloads the file again.
		/// </summary>
		private DateTime CurrentFileLastWriteTime = DateTime.MinValue;
		private DataReaderFileReadResult _FileData;
		/// <summary>
		/// Rollover X positions from the previous 100 ms tick, one per surface, used to find which
		/// surface the pointer moved on.
		/// </summary>
		private List<DateTime?> lastRolloverPos = null;
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public CreationOptions Options
		{
			get { return _Options; }
			set
			{
				if (Equals(this._Options, value))
				{
					return;
				}
				this._Options = value;
				OnPropertyChanged();
			}
		}
		private List<string> niceColors = new List<string>() { "#FE3636", "#069A04", "#35249A", "#FE9D33", "#180301", "#B2FF00", "#FF12AB", "#00C0FF" };
		private List<singleSurfaceViewModel> _SurfaceVms = new List<singleSurfaceViewModel>();

		public List<singleSurfaceViewModel> SurfaceVms
		{
			get { return _SurfaceVms; }
			set
			{
				if (Equals(this.SurfaceVms, value))
				{
					return;
				}
				this._SurfaceVms = value;
				OnPropertyChanged();
			}
		}

		public bool FileDataOk
		{
			// False until a read has finished, and also when the file was missing or threw while
			// parsing.
			get { return FileData != null && FileData.FileExists && FileData.FileFormatOk; }
		}
		public DataReaderFileReadResult FileData
		{
			get { return _FileData; }
			private set
			{
				if (Equals(this._FileData, value))
				{
					return;
				}
				this._FileData = value;
				// FileDataOk is derived from FileData, so its binding is refreshed here as well.
				OnPropertyChanged("FileDataOk");
				OnPropertyChanged();
			}
		}
		#endregion properties

		#region Construction/destruction
		public DataLogViewerGUIAVM(CreationOptions options)
		{
			Options = options;

			if (Options.MaxNumberOfCharts <= 0 || Options.MaxNumberOfCharts >= 1000)
			{
				throw new ArgumentOutOfRangeException("surfacesToCreate valid range is >0 and <1000");
			}

			ReadChildrenViewModelsTimer = new DispatcherTimer();
			ReadChildrenViewModelsTimer.Interval = TimeSpan.FromMilliseconds(100);
			ReadChildrenViewModelsTimer.Tick += ReadChildrenViewModelsTimer_Tick;
			ReadChildrenViewModelsTimer.Start();

			FileReloadTimer = new DispatcherTimer();
			FileReloadTimer.Interval = options.FileWatchPeriod;
			FileReloadTimer.Tick += FileReloadTimer_Tick;
			FileReloadTimer.Start();

			for (int i = 0; i < Options.MaxNumberOfCharts; i++)
			{
				// Each surface reads FileData through a delegate, so it always sees the latest
				// read without being handed it; colors cycle through getColor.
				this.SurfaceVms.Add(new singleSurfaceViewModel(() => SharedXVisibleRange,
					val => SharedXVisibleRange = val,// this sets up a notification chain to notify all the charts that their shared X axis range has changed
					() => this.FileData,
					getColor(i)
					));
			}
			readData(Options.FilePath);

			if (Options.FileChangedNotifier != null)
			{
				Options.FileChangedNotifier.outputFileChanged += FileChangedNotifier_outputFileChanged;
			}
		}

		#region rollover info

		private DateTime _RollOverXInfo;
		public DateTime RollOverXInfo
		{
			get { return _RollOverXInfo; }
			private set
			{
				if (Equals(this._RollOverXInfo, value))
				{
					return;
				}
				this._RollOverXInfo = value;
				OnPropertyChanged();
			}
		}

		private List<Tuple<System.Windows.Media.Color, double>> _RollOverYInfo = new List<Tuple<System.Windows.Media.Color, double>>();
		public List<Tuple<System.Windows.Media.Color, double>> RollOverYInfo
		{
			get { return _RollOverYInfo; }
			private set
			{
				if (Equals(this.RollOverYInfo, value))
				{
					return;
				}
				this._RollOverYInfo = value;
				OnPropertyChanged();
			}
		}

		private void ReadChildrenViewModelsTimer_Tick(object sender, EventArgs e)
		{
			var positions = getRolloverXInfo();

			//find first change in these positions and read from svm
			if (lastRolloverPos != null && lastRolloverPos.Count == positions.Count)
			{
				// Positions are compared only when the surface count is unchanged. The first
				// surface whose position moved to a non-null value wins, e.g. old [t1, null] and
				// new [t1, t2] give t2; when nothing moved, the published rollover info stays as
				// it was.
				var newPos = findNewRolloverXPosition(lastRolloverPos, positions);
				if (newPos != null)
				{
					RollOverXInfo = newPos.Value;
					RollOverYInfo = getRolloverYInfo(newPos.Value);
				}
			}
			// Stored on every tick, including the first, so the next tick compares against the
			// current state.
			lastRolloverPos = positions;
		}

		private DateTime? findNewRolloverXPosition(List<DateTime?> oldPositions, List<DateTime?> newPositions)
		{
			DateTime? ret = null;
			for (int i = 0; i < oldPositions.Count; i++)
			{
				if (oldPositions[i] != newPositions[i])
				{
					if (newPositions[i] != null)
					{
						ret = newPositions[i].Value;
						break;
					}
				}
			}
			return ret;
		}

		private List<Tuple<System.Windows.Media.Color, double>> getRolloverYInfo(DateTime XValue)
		{
			var ret = new List<Tuple<System.Windows.Media.Color, double>>();
			ret.Capacity = SurfaceVms.Count;
			for (int i = 0; i < SurfaceVms.Count; i++)
			{
				var surfVM = SurfaceVms[i];
				var series = surfVM.GraphDataSeries;
				// Hidden surfaces and those without a series are left out, so the list can be
				// shorter than SurfaceVms and entries match surfaces only by color.
				if (series == null || surfVM.Show == false)
					continue;
				const double dummyVal = 0d;
				// Looks up the point closest to the hovered time; -1 means no point was found, and
				// the surface is skipped.
				var index = series.FindClosestPoint(XValue, 0, dummyVal, 6e+08);
				if (index == -1)
					continue;
				var value = series.YValues[index];

				ret.Add(new Tuple<System.Windows.Media.Color, double>(surfVM.GraphColor, value));
			}
			return ret;
		}

		private List<DateTime?> getRolloverXInfo()
		{
			var ret = new List<DateTime?>();
			ret.Capacity = SurfaceVms.Count;
			for (int i = 0; i < SurfaceVms.Count; i++)
			{
				var surfVM = SurfaceVms[i];
				// Surfaces without rollover data get a null slot, keeping the list the same length
				// as SurfaceVms so the tick-to-tick comparison by index works; only the first
				// series of each surface is consulted.
				if (surfVM == null || surfVM.RolloverInfo.SeriesInfo == null || surfVM.RolloverInfo.SeriesInfo.Count == 0)
				{
					ret.Add(null);
					continue;
				}
				var surfInfo = surfVM.RolloverInfo.SeriesInfo.First();
				ret.Add((DateTime)surfInfo.XValue);
			}
			return ret;
		}

		#endregion rollover info

		private bool disposed = false;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Managed cleanup runs only from Dispose(); the finalizer path only marks the
				// object disposed.
				if (disposing)
				{
					// get rid of managed resources
					if (Options.FileChangedNotifier != null)
					{
						Options.FileChangedNotifier.outputFileChanged -= FileChangedNotifier_outputFileChanged;
					}
					ReadChildrenViewModelsTimer.Tick -= ReadChildrenViewModelsTimer_Tick;
					ReadChildrenViewModelsTimer.Stop();
					FileReloadTimer.Tick -= FileReloadTimer_Tick;
					FileReloadTimer.Stop();
					// Clearing SurfaceVms makes any later readData return early.
					SurfaceVms = null;
				}
				disposed = true;
			}
		}

		~DataLogViewerGUIAVM()
		{
			Dispose(false);
		}
		#endregion Construction/destruction


		#region core operations

		private Color getColor(int index)
		{
			// Colors repeat every eight charts, e.g. index 9 gives 9 % 8 = 1, the same color as
			// chart 1.
			var colorIndex = index % niceColors.Count;
			return (Color)ColorConverter.ConvertFromString(niceColors[colorIndex]);
		}


		private async void FileChangedNotifier_outputFileChanged(object sender, stringEventArgs e)
		{
			if (!IgnoreFileChangedNotifier)
			{
				await Task.Delay(500); //allow logger to actualy close the file
				// Passing false keeps the notifier subscription, so later notifications still
				// reload; the notified path replaces Options.FilePath.
				LoadNewFile(e.value, false);
			}
		}

		private void FileReloadTimer_Tick(object sender, EventArgs e)
		{
			if (Options.IsFileWatchEnabled)
			{
				// The reload runs on a thread-pool task, so parsing the file does not block the
				// UI; only the series assignment is marshalled back to the dispatcher.
				if (!SkipTimerFileReload())
					System.Threading.Tasks.Task.Factory.StartNew(() => ReloadCurrentFile());
			}
		}

		private bool SkipTimerFileReload()
		{
			var path = Options.FilePath;
			if (!File.Exists(path))
				return true;

			var wt = new FileInfo(path);

			// True (skip) when the write time matches the previous tick; the stored time is
			// updated either way, so each change triggers at most one timer reload.
			var ret = CurrentFileLastWriteTime == wt.LastWriteTimeUtc;
			CurrentFileLastWriteTime = wt.LastWriteTimeUtc;
			return ret;
		}

		private IRange _SharedXVisibleRange = new DateRange();
		public IRange SharedXVisibleRange
		{
			get { return _SharedXVisibleRange; }
			set
			{
				if (Equals(this._SharedXVisibleRange, value))
				{
					return;
				}
				this._SharedXVisibleRange = value;
				OnPropertyChanged();
				// Every surface is told after the value changes, including the one that set it.
				foreach (var item in SurfaceVms)
				{
					item.NotifySharedXVisibleRangeChanged();
				}
			}
		}

		/// <summary>
		/// When InvalidateFileChangedNotifier is true, the notifier is ignored and unsubscribed
		/// from for the rest of this object's lifetime.
		/// </summary>
		public void LoadNewFile(string filePath, bool InvalidateFileChangedNotifier)
		{
			Options.FilePath = filePath;
			if (InvalidateFileChangedNotifier)
			{
				IgnoreFileChangedNotifier = true;
				if (Options.FileChangedNotifier != null)
				{
					Options.FileChangedNotifier.outputFileChanged -= FileChangedNotifier_outputFileChanged;
				}
			}

			readData(Options.FilePath);
		}

		public void ReloadCurrentFile()
		{
			readData(Options.FilePath);
		}

		/// <summary>
		/// Holds the x and y values of one series inside the shared visible range; both arrays have
		/// the same length.
		/// </summary>
		public class XAndY
		{
			public DateTime[] x;
			public double[] y;
		}

		private XAndY getVisibleRangeForSeries(XyDataSeries<DateTime, double> series)
		{
			if (series == null || series.XValues == null)
				return null;
			// count excludes the point at indices.Max: Min 10 and Max 15 give the five points 10
			// to 14. A null result means there is no series or no point in range.
			var indices = series.GetIndicesRange(SharedXVisibleRange);
			var count = indices.Max - indices.Min;
			if (count <= 0)
				return null;
			// The whole series is copied to arrays before the visible segment is sliced out.
			var xValsAll = series.XValues.Cast<DateTime>().ToArray();
			var yValsAll = series.YValues.Cast<double>().ToArray();
			return new XAndY() { x = new ArraySegment<DateTime>(xValsAll, indices.Min, count).ToArray(), y = new ArraySegment<double>(yValsAll, indices.Min, count).ToArray() };
		}

		public XAndY getVisibleXY(int fileDataValuesIndex)
		{
			// Null when no file has been read or the index is past the number of series.
			if (FileData == null || FileData.Values.Count <= fileDataValuesIndex)
				return null;

			var series = FileData.Values[fileDataValuesIndex];
			var res = getVisibleRangeForSeries(series);

			return res;
		}

		// use when need only standard deviation
		public double CalculateStandardDeviationForAllValuesInRange(DateTime from, DateTime to, int seriesIndex)
		{
			// Rereads the file from disk rather than using FileData, so every line in the
			// inclusive from..to range counts, not a thinned set.
			var sWatch = Stopwatch.StartNew();
			try
			{
				var readed = new DataReader();

				double runningAverage = 0;
				int count = 0;
				double runningSquaresAverage = 0;
				foreach (var item in readed.ReadFileLineByLine(Options.FilePath, seriesIndex))
				{

					// Lines too short for the requested column come back as NaN from the reader
					// and are dropped here.
					if (double.IsNaN(item.Item2))
						continue;
					if (item.Item1 < from || item.Item1 > to)
						continue;
					var val = item.Item2;

					count++;
					// Incremental mean: with n points, mean becomes mean - mean/n + val/n. For
					// values 2 and 4 the mean goes 2, then 2 - 1 + 2 = 3; the mean of squares goes
					// 4, then 4 - 2 + 8 = 10.
					runningAverage -= runningAverage / count;
					runningAverage += val / count;

					runningSquaresAverage -= runningSquaresAverage / count;
					runningSquaresAverage += val * val / count;
				}

				// NaN when no value falls in the range.
				if (count == 0)
					return double.NaN;

				// Population variance as mean of squares minus squared mean; for 2 and 4 this is
				// 10 - 9 = 1, giving a deviation of 1.
				return Math.Sqrt(runningSquaresAverage - runningAverage * runningAverage);
			}
			finally
			{
				sWatch.Stop();
				Trace.WriteLine("DataLogViewerGUIAVM.CalculateStandardDeviationForAllValuesInRange " + sWatch.ElapsedMilliseconds + "ms");
			}
		}

		/// <summary>
		/// async void, so callers do not wait for it; the work before the first await, including
		/// the whole-file read, runs on the caller's thread.
		/// </summary>
		private async void readData(string filePath)
		{
			if (disposed)
				return;
			var surfaceVms = this.SurfaceVms;
			if (surfaceVms == null)
				return;
			// Series names shown before this read, captured so each surface can keep its series by
			// name after a reload.
			var currentlySelected = surfaceVms.Select(x => x.Name).ToList();

			var readed = new DataReader();
			var fileData = readed.readWholeFile(filePath);
			FileData = fileData;
			bool hasData = fileData.Values.Count > 0;

			for (int i = 0; !disposed && i < surfaceVms.Count; i++)
			{
				var surfVM = surfaceVms[i];
				surfVM.NotifyDataChanged();
				if (hasData)
				{
					// Awaiting each dispatcher call keeps i fixed until the action for this
					// surface has run.
					await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					// With fewer series than surfaces, extra surfaces reuse the last series: 3
					// series and 5 surfaces give index 2 for surfaces 3 and 4, and if those had no
					// name they are hidden because index != i. A series with the previously shown
					// name takes priority over the positional one.
					int index = Math.Min(fileData.Values.Count - 1, i);
					if (currentlySelected[i] == "")
						surfVM.Show = (index == i);
					var namedOne = fileData.Values.Where(x => x.SeriesName == currentlySelected[i]).FirstOrDefault();
					surfVM.GraphDataSeries = namedOne == null ? fileData.Values[index] : namedOne;
				}));
				}
				else if (fileData.IsFileEmpty && emptyFileReloadRetries < emptyFileReloadMaxRetries) //maybe I just have not seen data beacuse the file was to short?
				{
					emptyFileReloadRetries++;
				}
			}
		}

		private int emptyFileReloadRetries = 0;
		private int emptyFileReloadMaxRetries = 200;
		#endregion core operations
	}
}
