/*
 * Turns incoming rows of doubles into output rows, one single-value transformer per column.
 * CustomizableDataTransformer builds the per-column transformers lazily on the first row, feeds
 * every value to its column's transformer, and releases one reading from each column once the time
 * window has passed. The averaging transformers built by AveragingDataTransformer clear themselves
 * on each read, so every output covers only the values since the previous output. The
 * fixed-size-buffer and time-window transformers keep their data across reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace DataLogViewer
{
	public class SingleValueAveragingDataTransformer : ISingleValueDataTransfomer
	{
		/// <summary>
		/// Reading LastAverage and then clearing means each GetData result covers only the values
		/// added since the previous GetData.
		/// </summary>
		private StdAvgCalc calc = new StdAvgCalc(500000);
        public double GetData()
        {
            var x = calc.LastAverage;
            calc.ClearData();
            return x;
        }

        public void PutData(DateTime timestamp, double value)
        {
            calc.Add(value);
        }

        public void ResetData()
        {
            calc.ClearData();
        }
    }
	public class SingleValueStandardDeviationDataTransformer : ISingleValueDataTransfomer
	{
		/// <summary>
		/// This works like the averaging transformer but for standard deviation: each read clears
		/// the calculator, so readings never share samples.
		/// </summary>
		private StdAvgCalc calc = new StdAvgCalc(500000);
		public double GetData()
		{
			var x = calc.LastStandardDeviation;
			calc.ClearData();
			return x;
		}

		public void PutData(DateTime timestamp, double value)
		{
			calc.Add(value);
		}

		public void ResetData()
		{
			calc.ClearData();
		}
	}

	public class SingleValueStandardDeviationFixedSizeBufferDataTransformer : ISingleValueDataTransfomer
	{
		private StdAvgCalc calc;
		public SingleValueStandardDeviationFixedSizeBufferDataTransformer(int bufferSize)
		{
			calc = new StdAvgCalc(bufferSize);
		}
		/// <summary>
		/// Nothing is cleared here, so consecutive reads can draw on overlapping samples.
		/// </summary>
		public double GetData()
		{
			return calc.LastStandardDeviation;
		}

		public void PutData(DateTime timestamp, double value)
		{
			calc.Add(value);
		}

		public void ResetData()
		{
			calc.ClearData();
		}
	}
	public class SingleValueStandardDeviationTimeWindowDataTransformer : ISingleValueDataTransfomer
	{
		public SingleValueStandardDeviationTimeWindowDataTransformer(TimeSpan duration)
		{
			Calc = new TimedStdAvgCalc(duration);
		}

		/// <summary>
		/// Forwards to the calculator's Range, so changing it affects the data already held.
		/// </summary>
		public TimeSpan Duration
		{
			get => Calc.Range;
			set => Calc.Range = value;
		}

		private TimedStdAvgCalc Calc { get; }

		public double GetData()
		{
			return Calc.LastStandardDeviation;
		}

		public void PutData(DateTime timestamp, double value)
		{
			// The timestamp is passed on, unlike the buffer-based variants, which ignore it.
			Calc.Add(timestamp, value);
		}

		public void ResetData()
		{
			Calc.ClearData();
		}
	}

	public class SingleValueAverageFixedSizeBufferDataTransformer : ISingleValueDataTransfomer
    {
        private StdAvgCalc calc;
        public SingleValueAverageFixedSizeBufferDataTransformer(int bufferSize)
        {
            calc = new StdAvgCalc(bufferSize);
        }
        public double GetData()
        {
            return calc.LastAverage;
        }

        public void PutData(DateTime timestamp, double value)
        {
            calc.Add(value);
        }

        public void ResetData()
        {
            calc.ClearData();
        }
    }
    public class SingleValueAverageTimeWindowDataTransformer : ISingleValueDataTransfomer
	{
		public SingleValueAverageTimeWindowDataTransformer(TimeSpan duration)
		{
			Calc = new TimedStdAvgCalc(duration);
		}

		public TimeSpan Duration
		{
			get => Calc.Range;
			set => Calc.Range = value;
		}

		private TimedStdAvgCalc Calc { get; }

		public double GetData()
		{
			return Calc.LastAverage;
		}

		public void PutData(DateTime timestamp, double value)
		{
			Calc.Add(timestamp, value);
		}

		public void ResetData()
		{
			Calc.ClearData();
		}
	}

	public class SingleValueLastValueDataTransformer : ISingleValueDataTransfomer
	{
		public double GetData()
		{
			// After a read the value becomes NaN, so a second read with no PutData in between
			// yields NaN instead of a repeated value.
			var x = lastVal;
            lastVal = double.NaN;
			return x;
		}

		public void PutData(DateTime timestamp, double value)
		{
			lastVal = value;
		}

		public void ResetData()
		{
			lastVal = double.NaN;
		}
        private double lastVal = double.NaN;
	}

	public abstract class CustomizableDataTransformer : IDataTransformer
    {
        /// <summary>
        /// The list is empty until the first row arrives. Its length is then fixed by that row's
        /// length, and later rows are indexed against it.
        /// </summary>
        private List<ISingleValueDataTransfomer> SingleValueTransformers = new List<ISingleValueDataTransfomer>();
        public abstract List<ISingleValueDataTransfomer> createTransformers(int howMany);
        public TimeSpan TransformationTimeWindow { get; set; }
        /// <summary>
        /// This starts as DateTime.MinValue, so the first row always produces output.
        /// </summary>
        private DateTime lastReturnTime;
        private void setup (int howMany)
        {
            SingleValueTransformers = createTransformers(howMany);
        }
        public double[] PutDataAndGetIfReady(DateTime timestamp, double[] data)
        {
            if (SingleValueTransformers.Count == 0)
            {
                setup(data.Length);
            }
            for (int i = 0; i < data.Length; i++)
            {
                SingleValueTransformers[i].PutData(timestamp, data[i]);
            }
            // For example, with a 10 s window and rows at 0, 4, 8 and 10 s, output comes at 0 and
            // 10, and the calls at 4 and 8 return null. A zero window releases output on every
            // row.
            if (timestamp - lastReturnTime >= TransformationTimeWindow)
            {
                lastReturnTime = timestamp;
                // Each column's GetData runs once per release, which clears the clearing
                // transformers.
                return SingleValueTransformers.Select(x => x.GetData()).ToArray();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Only the transformers' data is cleared. lastReturnTime and the list length stay as they
        /// are.
        /// </summary>
        public void ResetData()
        {
            foreach (var at in SingleValueTransformers)
            {
                at.ResetData();
            }
        }
    }
    public class AveragingDataTransformer: CustomizableDataTransformer
    {
        public override List<ISingleValueDataTransfomer> createTransformers(int howMany)
        {
            // One new averaging transformer per column, so the columns share no state.
            return Enumerable.Range(0, howMany).Select(x => new SingleValueAveragingDataTransformer() as ISingleValueDataTransfomer).ToList();
        }
    }
    public class LastValueDataTransformer: CustomizableDataTransformer
    {
        public override List<ISingleValueDataTransfomer> createTransformers(int howMany)
        {
            return Enumerable.Range(0, howMany).Select(x => new SingleValueLastValueDataTransformer() as ISingleValueDataTransfomer).ToList();
        }
    }
}
