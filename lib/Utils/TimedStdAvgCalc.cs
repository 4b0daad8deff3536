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

        public TimedStdAvgCalc(TimeSpan range)
        {
            Range = range;
        }

        public TimeSpan Range { get; set; }

        public void Add(DateTime timestamp, double value)
        {
            values.Add(Tuple.Create(timestamp, value));
            values.RemoveAll(x => timestamp - x.Item1 > Range);
        }

        public void ClearData()
        {
            values.Clear();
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
    }
}
