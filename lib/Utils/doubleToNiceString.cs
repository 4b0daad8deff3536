using System;
using System.Globalization;

namespace Utils
{
    /// <summary>
    /// Short invariant-culture number text for labels and exports.
    /// </summary>
    public static class doubleToNiceString
    {
        /// <summary>
        /// Rounds to the given number of significant digits: 1234.567 with 3 gives "1230" and 0.5
        /// gives "0.5". With keepTrailingZeros the digits are padded, so 0.5 with 3 gives "0.500".
        /// </summary>
        public static string ToNiceString(this double value, int significantDigits, bool keepTrailingZeros)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || value == 0)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }
            var decimals = significantDigits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
            if (decimals < 0)
            {
                var scale = Math.Pow(10, -decimals);
                return (Math.Round(value / scale) * scale).ToString("0", CultureInfo.InvariantCulture);
            }
            var rounded = Math.Round(value, Math.Min(decimals, 15));
            var format = keepTrailingZeros ? "F" + decimals : "0." + new string('#', decimals);
            return rounded.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ToNiceString without trailing zeros.
        /// </summary>
        public static string ToNiceString(this double value, int significantDigits)
        {
            return ToNiceString(value, significantDigits, false);
        }
    }
}
