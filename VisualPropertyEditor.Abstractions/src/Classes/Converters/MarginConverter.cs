/*
 * Value converter that turns a number into a left indent; converting back gives null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VisualPropertyEditor.Abstractions.Classes.Converters
{
    internal class MarginConverter : BaseConverter, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new Thickness(System.Convert.ToDouble(value) * 40, 0, 0, 0);

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
