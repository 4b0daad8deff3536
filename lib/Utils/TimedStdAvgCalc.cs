using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    /// <summary>
    /// Average and standard deviation of the values whose time stamps lie within Range of the
    /// newest one. Time is taken from the stamps passed in, not from the clock.
    /// </summary>
    public class TimedStdAvgCalc
    {
        private readonly List<Tuple<DateTime, double>> values = new List<Tuple<DateTime, double>>();
        private DateTime? firstTimestamp;

        public TimedStdAvgCalc(TimeSpan range)
        {
            Range = range;
        }

        public TimeSpan Range { get; set; }

        public double RangeAsSeconds => Range.TotalSeconds;

        public int DataCount => values.Count;

        public int NumberOfNaNs => values.Count(x => double.IsNaN(x.Item2));

        /// <summary>
        /// True once the values added since the last clear reach back a whole Range from the newest.
        /// </summary>
        public bool IsFullRangeFilled => values.Count > 0 && values[values.Count - 1].Item1 - firstTimestamp.Value >= Range;

        public void Add(DateTime timestamp, double value)
        {
            firstTimestamp = firstTimestamp ?? timestamp;
            values.Add(Tuple.Create(timestamp, value));
            values.RemoveAll(x => timestamp - x.Item1 > Range);
        }

        public void ClearData()
        {
            values.Clear();
            firstTimestamp = null;
        }

        public double LastAverage => values.Count == 0 ? double.NaN : values.Average(x => x.Item2);

        /// <summary>
        /// Population standard deviation, as in StdAvgCalc.
        /// </summary>
        public double LastStandardDeviation
        {
            get
            {
                if (values.Count == 0)
                {
                    return double.NaN;
                }
                var average = LastAverage;
                return Math.Sqrt(values.Sum(x => (x.Item2 - average) * (x.Item2 - average)) / values.Count);
            }
        }

        /// <summary>
        /// Standard deviation as a percentage of the absolute average.
        /// </summary>
        public double LastStandardDeviationPercent => 100 * LastStandardDeviation / Math.Abs(LastAverage);
    }
}
