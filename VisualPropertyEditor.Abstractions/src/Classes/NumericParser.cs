using System;
using System.Globalization;

namespace VisualPropertyEditor.Abstractions.Classes
{
    /// <summary>
    /// Parses the editor's numeric text back into the property's numeric type.
    /// </summary>
    internal static class NumericParser
    {
        /// <summary>
        /// Converts text such as "2.5" to a boxed value of numericType (double, int, byte...), with
        /// the current culture, which is the one the values were shown in; bad text throws.
        /// </summary>
        internal static object StringToNumericTypeValue(Type numericType, string value)
        {
            return Convert.ChangeType(value.Trim(), numericType, CultureInfo.CurrentCulture);
        }
    }
}
