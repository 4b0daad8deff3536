/*
 * Statistical helpers: an in-place quicksort over a subrange, percentile lookup on a sorted copy,
 * and the root-mean-square deviation between two equal-length series with optional normalisation
 * to the first series. Partition and quickSort work together on the caller's array; the other
 * methods do not modify their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeVia.Software
{
    public class StatisticsTools
    {
        public enum NRMSDNormalizationMode { None, MeanFirst, GapFirst }
        /// <summary>
        /// Uses the first element as pivot and swaps in place. When the two scanned values are
        /// equal (both the pivot value), left moves past its one and the scan goes on.
        /// </summary>
        public static int Partition(double[] arr, int left, int right)
        {
            double pivot = arr[left];
            while (true)
            {
                while (arr[left] < pivot)
                    left++;

                while (arr[right] > pivot)
                    right--;

                if (left < right)
                {
                    if (arr[left] == arr[right]) { left++; continue; }

                    double temp = arr[left];
                    arr[left] = arr[right];
                    arr[right] = temp;
                }
                else
                {
                    return right;
                }
            }
        }
        /// <summary>
        /// Sorts arr[left..right] in place, bounds inclusive, and recurses on each side of the
        /// index that Partition returns.
        /// </summary>
        public static void quickSort(double[] arr, int left, int right)
        {
            if (left < right)
            {
                int pivot = Partition(arr, left, right);

                if (pivot > 1)
                    quickSort(arr, left, pivot - 1);

                if (pivot + 1 < right)
                    quickSort(arr, pivot + 1, right);
            }
        }
        public static double[] GetPercentiles(double[] percentiles, double[] data)
        {
            double[] output = new double[percentiles.Length];
            var At= data.ToList();
            At.Sort();

            for (int i = 0; i < percentiles.Length; i++)
            {
                // The index is the truncated product of count and fraction: 10 values with 0.25
                // give index 2, the third smallest. Fractions must lie in [0, 1); a fraction of
                // 1.0 gives index Count and throws.
                output[i] = At[(int)(At.Count * percentiles[i])];
            }
            return output;
        }
        public static double GetNRMSD(IEnumerable<double> y1, IEnumerable<double> y2, NRMSDNormalizationMode normMode)
        {
            if (y1.Count() != y2.Count())
                throw new ArgumentException("Array sizes must be the same");
            double total = 0;
            int size = y1.Count();

            for (int i = 0; i < size; i++)
            {
                total += Math.Pow(y1.ElementAt(i) - y2.ElementAt(i), 2);
            }

            // Empty series give 0 / 0, which is NaN here; MeanFirst and GapFirst then throw on the
            // empty y1.
            double rmsd = Math.Sqrt(total / size);

            double normCoeff = 1;
            switch (normMode)
            {
                case NRMSDNormalizationMode.None:
                    normCoeff = 1;
                    break;
                case NRMSDNormalizationMode.MeanFirst:
                    // Dividing by mean / 100 expresses the deviation as a percentage of y1's mean:
                    // an RMSD of 2 with a mean of 50 gives 4. GapFirst does the same with y1's
                    // range.
                    normCoeff = y1.Average() / 100;
                    break;
                case NRMSDNormalizationMode.GapFirst:
                    normCoeff = (y1.Max() - y1.Min()) / 100;
                    break;
                default:
                    break;
            }

            return rmsd / normCoeff;
        }
    }
}
