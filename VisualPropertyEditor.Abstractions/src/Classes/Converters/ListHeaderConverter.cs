/*
 * Value converter that shows the bound value as text through ToString() and gives null when
 * converting back, so nothing is written to the source.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VisualPropertyEditor.Abstractions.Classes.Converters
{
    internal class ListHeaderConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        { 
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
