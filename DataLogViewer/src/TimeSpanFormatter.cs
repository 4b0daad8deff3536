/*
 * Displays a TimeSpan as a seconds count for one-way WPF bindings.
 */
using Utils;
using System;
using System.Windows.Data;
using System.Globalization;

namespace DataLogViewer
{
	public class TimeSpanFormatter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is TimeSpan)
			{
				TimeSpan ts = (TimeSpan)value;
				var seconds  = ts.TotalSeconds;
				// A zero or negative window is shown as "Every value" instead of "0 seconds".
				if (seconds <= 0)
				{
					return "Every value";
				}
				var number = doubleToNiceString.ToNiceString(seconds, 3, false);
				// Singular only when the formatted text is exactly "1". For example, 1.5 s gives
				// "1.5 seconds".
				return $"{number} second" + (number == "1" ? "" : "s");
			}
			var type = value.GetType();
			throw new InvalidOperationException("Unsupported type [" + type.Name + "]");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// This converter only supports display, so binding back is not supported.
			throw new NotImplementedException();
		}
	}
}
