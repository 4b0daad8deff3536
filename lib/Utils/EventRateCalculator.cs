using System;

namespace Utils
{
    /// <summary>
    /// Counts events and, once per CalculationRange, reports their rate (events per second over
    /// the range just ended) to OnNewRate. The rate is computed when an event arrives after the
    /// range has ended.
    /// </summary>
    public class EventRateCalculator
    {
        private readonly object Lock = new object();
        private DateTime RangeStart = DateTime.UtcNow;
        private int Count;

        public TimeSpan CalculationRange { get; set; } = TimeSpan.FromSeconds(1);

        public Action<double> OnNewRate { get; set; }

        public void EventHappened()
        {
            double? rate = null;
            lock (Lock)
            {
                Count++;
                var elapsed = DateTime.UtcNow - RangeStart;
                if (elapsed >= CalculationRange)
                {
                    rate = Count / elapsed.TotalSeconds;
                    Count = 0;
                    RangeStart = DateTime.UtcNow;
                }
            }
            if (rate.HasValue)
            {
                OnNewRate?.Invoke(rate.Value);
            }
        }
    }
}
