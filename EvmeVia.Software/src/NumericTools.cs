/*
 * Stateless numeric helpers: histogram binning over evenly spaced bin positions, evenly spaced
 * sequences, a Gaussian and a polynomial evaluator, window functions, median and running-average
 * smoothing, and linear interpolation. The histogram and filters return freshly allocated arrays
 * through out parameters. Interpolation reports out-of-range or failed input as NaN instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq; 

namespace EvmeVia.Software
{
    public class NumericTools
    {
        public enum HistogramInclusion
        {
            Upper, Lower
        }
        #region Histograms
        public static void GenerateUniformHistogram(IEnumerable<double> y, IEnumerable<double> xHist, out int[] yHist, HistogramInclusion inclusion = HistogramInclusion.Upper)
        {
            yHist = new int[xHist.Count()];
            if (xHist.Count() < 2)
                return;
            var xMin = xHist.ElementAt(0);
            // Spacing comes from the first two positions only, so the positions must be evenly
            // spaced.
            var delta = xHist.ElementAt(1) - xHist.ElementAt(0);
            foreach (var yi in y)
            {
                if (yi > xHist.Max() || yi < xHist.Min())
                    continue;
                // Upper uses the ceiling and maps a value in (x[k-1], x[k]] to bin k; Lower
                // truncates and maps [x[k], x[k+1]) to bin k. With positions {0, 1, 2} and value
                // 1.5, Upper gives bin 2 and Lower gives bin 1.
                var index = (inclusion == HistogramInclusion.Upper ? (int)Math.Ceiling((yi - xMin) / delta) : (int)((yi - xMin) / delta));
                if (index >= yHist.Length)
                    continue;
                if (index >= 0)
                    yHist[index]++;
            }
        }
        #endregion

        #region generationTools
        public static double[] GenerateLinearSpace(decimal start, decimal step, decimal end)
        {
            // The count is truncated and end is excluded: start 0, step 0.5, end 2 gives 0, 0.5,
            // 1, 1.5. Decimal arithmetic keeps the division exact for steps such as 0.1.
            var count = (int)((end - start) / step);
            var ys = new double[count];
            for (int i = 0; i < count; i++)
            {
                ys[i] = (double)(start + step * i);
            }
            return ys;
        }
        public static double[] GenerateLinearSpace(double start, double step, double end)
        {
            // In binary floating point the quotient can fall just short: (0.3 - 0) / 0.1 is
            // 2.9999999999999996, which yields 2 values.
            var count = (int)((end - start) / step);
            var ys = new double[count];
            for (int i = 0; i < count; i++)
            {
                ys[i] = (start + step * i);
            }
            return ys;
        }
        public static int[] GenerateLinearSpace(int start, int step, int end)
        {
            // Integer division truncates; a step of zero throws DivideByZeroException.
            int count = (end - start) / step;
            var ys = new int[count];
            for (int i = 0; i < count; i++)
            {
                ys[i] = start + step * i;
            }                
            return ys;
        }
        #endregion
        #region MathTools

        public static double Gauss(double x, double x0, double sigma)
        {
            // This is an unnormalised bell with its peak of 1 at x0; at x0 ± sigma it is
            // exp(-0.5), about 0.607.
            return Math.Exp(-Math.Pow(x - x0, 2) / 2 / Math.Pow(sigma, 2));
        }

        public static bool IsBetween(IComparable x, IComparable x0, IComparable x1, bool strict = false)
        {
            // The product is negative only when x lies strictly between the bounds and zero when x
            // equals one of them, so the order of the bounds does not matter. For example, x0 = 5,
            // x1 = 1, x = 3 gives positive times negative.
            int comparison = x0.CompareTo(x) * x1.CompareTo(x);
            return strict ? comparison < 0 : comparison <= 0;
        }
        public static double GetPolynomialValue(IEnumerable<double> coeffs, double x)
        {
            // Coefficients are in ascending powers: {1, 2, 3} at x = 2 gives 1 + 4 + 12 = 17.
            return coeffs.Select((c, i) => c*Math.Pow(x, i)).Sum();
        }

        #endregion

        #region Filters
        public enum WindowFunctions
        {
            Rectangular,
            Blackman
        }
        public static double[] GenerateWindowFunction(WindowFunctions type, int length)
        {
            double[] func = new double[length];
            if (type == WindowFunctions.Blackman)
            {
                for (int i = 0; i < length; i++)
                {
                    // Dividing by length rather than length - 1 gives the periodic form: the first
                    // sample is 0.42 - 0.5 + 0.08 = 0, and the last sample is not 0.
                    func[i] = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / length) + 0.08 * Math.Cos(4 * Math.PI * i / length);
                }
            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    func[i] = 1.0;
                }
            }
            return func;
        }
        /// <summary>
        /// The window covers i-length/2 to i-length/2+length-1, padded with the first or last sample beyond the
        /// ends. Taking element length/2 of the sorted window centres it on i when length is odd. A
        /// length of 0 makes ElementAt throw.
        /// </summary>
        public static void MedianFilter(double[] input, out double[] output, int length)
        {
            output = new double[input.Length];
            List<double> currentWindow = new List<double>();
            for (int i = 0; i < input.Count(); i++)
            {
                currentWindow = new List<double>();
                for (int j = i - length / 2; j < i - length / 2 + length; j++)
                {
                    if (j < 0)
                    {
                        currentWindow.Add(input.First());
                    }
                    else if (j >= input.Length)
                    {
                        currentWindow.Add(input.Last());
                    }
                    else
                        currentWindow.Add(input[j]);
                }

                // For an even length this takes the upper of the two middle values: length 4 spans
                // i-2 to i+1 and takes sorted element 2.
                output[i] = currentWindow.OrderBy(ix => ix).ElementAt(length / 2);
            }
        }
        public static void RuningAverageFilter(double[] input, out double[] output, int length)
        {
            output = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                int avgLength = 0;
                // The window runs forward from i and shrinks near the end, and the sum is divided
                // by the number of samples actually added. For example, {1, 2, 3} with length 2
                // gives {1.5, 2.5, 3}. A length of 0 gives 0 / 0, which is NaN.
                for (int j = 0; j < length; j++)
                {
                    if (i + j < output.Length)
                    {
                        output[i] += input[i + j];
                        avgLength++;
                    }
                }
                output[i] /= avgLength;
            }
        }
        #endregion
        #region Interpolations
        /// <summary>
        /// Intepolates value in points set.
        /// Assumes monothonic and constantly increasing xAxis
        /// </summary>
        /// <param name="xAxis"></param>
        /// <param name="yValues"></param>
        /// <param name="x">Interpolated value</param>
        /// <returns></returns>
        public static double InterpolateLinear(IEnumerable<double> xAxis, IEnumerable<double> yValues, double x)
        {
            int i = 0;
            try
            {
                // Empty axes make Max throw, and the catch returns NaN just as for an out-of-range
                // x.
                if (x > xAxis.Max() || x < xAxis.Min())
                    return double.NaN;
                if (x == xAxis.Min())
                    return yValues.First();
                if (x == xAxis.Max())
                    return yValues.Last();

                // Finds the first segment whose two ends bracket x; the loop bound leaves i at the
                // last segment if no earlier one matches. With x {0, 1, 2}, y {0, 10, 40} and x =
                // 1.5, i ends at 1 and the result is 10 + 0.5 * 30 = 25.
                for (i = 0; i < yValues.Count() - 2; i++)
                {
                    if ((xAxis.ElementAt(i) - x) * (xAxis.ElementAt(i + 1) - x) <= 0)
                        break;
                }
                return yValues.ElementAt(i) + (x - xAxis.ElementAt(i)) / (xAxis.ElementAt(i + 1) - xAxis.ElementAt(i)) * (yValues.ElementAt(i + 1) - yValues.ElementAt(i));
            }
            catch (Exception)
            {
                return double.NaN;
            }

        }
        #endregion
    }
}
