using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Utils
{
    /// <summary>
    /// Row height for stacked rows that can be hidden. Values: one bool per row (shown or not),
    /// then the available height. Parameter: "rowIndex reservedHeight". A shown row gets an equal
    /// share of the height left after the reserved part; a hidden row gets 0. Example: 3 rows, 2
    /// shown, 740 available, "1 0": row 1 gets 370 if shown.
    /// </summary>
    public class collapsibleRowHeightConverterAdvanced : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var parts = ((string)parameter).Split(' ');
            var index = int.Parse(parts[0], CultureInfo.InvariantCulture);
            var reserved = double.Parse(parts[1], CultureInfo.InvariantCulture);
            var shown = values.Take(values.Length - 1).Select(x => x is bool b && b).ToList();
            var height = values.Last() is double h ? h : 0;
            if (!shown[index])
            {
                return new GridLength(0);
            }
            return new GridLength(Math.Max(0, height - reserved) / shown.Count(x => x));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
