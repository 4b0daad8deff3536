using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    /// <summary>
    /// Average and standard deviation of the last values added; the oldest value is dropped once
    /// the buffer holds its size. Both results are NaN while the buffer is empty.
    /// </summary>
    public class StdAvgCalc
    {
        private readonly int size;
        private readonly Queue<double> values = new Queue<double>();

        public StdAvgCalc(int bufferSize)
        {
            size = bufferSize;
        }

        public void Add(double value)
        {
            values.Enqueue(value);
            while (values.Count > size)
            {
                values.Dequeue();
            }
        }

        public void ClearData()
        {
            values.Clear();
        }

        public double LastAverage => values.Count == 0 ? double.NaN : values.Average();

        /// <summary>
        /// Population standard deviation: for 2 and 4 it is 1.
        /// </summary>
        public double LastStandardDeviation
        {
            get
            {
                if (values.Count == 0)
                {
                    return double.NaN;
                }
                var average = values.Average();
                return Math.Sqrt(values.Sum(x => (x - average) * (x - average)) / values.Count);
            }
        }
    }
}
