// Stands in for Accord.NET's Accord.Math.Tools.StableSort: sorts the values in place, keeping equal
// values in their original order, and gives the original index of each sorted value.
using System.Linq;

namespace Accord.Math
{
    public static class Tools
    {
        public static void StableSort(double[] values, out int[] order)
        {
            order = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
            var sorted = order.Select(i => values[i]).ToArray();
            sorted.CopyTo(values, 0);
        }
    }
}
