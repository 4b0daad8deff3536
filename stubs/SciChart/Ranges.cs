// Stand-in for SciChart (commercial WPF charting library, not served): the range types used by
// the data log viewer. Plain data holders.
using System;

namespace SciChart.Data.Model
{
    public interface IRange
    {
        IComparable Min { get; set; }
        IComparable Max { get; set; }
    }

    public class DateRange : IRange
    {
        public IComparable Min { get; set; } = DateTime.MinValue;
        public IComparable Max { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Index range of a data series: Min is the first index in range, Max the index after the last.
    /// </summary>
    public class IndexRange
    {
        public IndexRange(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; }
        public int Max { get; }
    }
}
