// Stand-in for SciChart (commercial WPF charting library, not served): data series only hold
// their points and answer look-ups on them; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using SciChart.Data.Model;

namespace SciChart.Charting.Model.DataSeries
{
    public enum RangeMode
    {
        ZoomToFit,
    }

    public abstract class DataSeries<TX, TY>
        where TX : IComparable
        where TY : IComparable
    {
        public string SeriesName { get; set; }

        public IList<TX> XValues { get; } = new List<TX>();

        public IList<TY> YValues { get; } = new List<TY>();

        public int Count => XValues.Count;

        public void Append(TX x, TY y)
        {
            XValues.Add(x);
            YValues.Add(y);
        }

        /// <summary>
        /// Index of the point nearest to (x, y), with y distances scaled by xyScaleRatio, or -1
        /// when the series is empty or the nearest point is farther than hitTestRadius. DateTime
        /// values count in ticks.
        /// </summary>
        public int FindClosestPoint(IComparable x, IComparable y, double xyScaleRatio, double hitTestRadius)
        {
            int best = -1;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                var dx = ToDouble(XValues[i]) - ToDouble(x);
                var dy = (ToDouble(YValues[i]) - ToDouble(y)) * xyScaleRatio;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return bestDistance <= hitTestRadius ? best : -1;
        }

        /// <summary>
        /// Indices of the points whose X lies within the range (X must be ascending).
        /// </summary>
        public IndexRange GetIndicesRange(IRange range)
        {
            int min = 0;
            while (min < Count && XValues[min].CompareTo(range.Min) < 0)
            {
                min++;
            }
            int max = min;
            while (max < Count && XValues[max].CompareTo(range.Max) <= 0)
            {
                max++;
            }
            return new IndexRange(min, max);
        }

        /// <summary>
        /// Asks the chart showing this series to redraw; no chart is drawn here, so nothing happens.
        /// </summary>
        public void InvalidateParentSurface(RangeMode rangeMode, bool hasDataChanged)
        {
        }

        private static double ToDouble(IComparable value)
        {
            return value is DateTime time ? time.Ticks : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
    }

    public class XyDataSeries<TX, TY> : DataSeries<TX, TY>
        where TX : IComparable
        where TY : IComparable
    {
    }
}
