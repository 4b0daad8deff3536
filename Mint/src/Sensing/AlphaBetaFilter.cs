using System;

namespace Mint.Sensing
{
    /// <summary>
    /// Simple 1D alpha-beta filter implementation
    /// </summary>
    class AlphaBetaFilter : IFilter1D
    {

        /// <summary>
        /// Alpha parameter of the filter ([0-1]). You need to call SetParams or set the property directly 
        /// if you need to change the parameter. The property also has a setter for convenience.
        /// </summary>
        public double Alpha { get; set; } = 0.2;

        /// <summary>
        /// Beta parameter of the filter ([0-1]). The same as Alpha above.
        /// </summary>
        public double Beta { get; set; } = 0.1;

        /// <summary>
        /// Last predicted position.
        /// </summary>
        public double LastEstimate { get; private set; }

        /// <summary>
        /// Last predicted speed.
        /// </summary>
        public double LastSpeedEstimate { get; private set; }

        /// <summary>
        /// Time of the last estimated point.
        /// </summary>
        public DateTime LastPointTime { get; private set; }

        /// <summary>
        /// Indicates whether the filter is initialized or not. Filter is empty until the first point is added.
        /// </summary>
        public bool IsEmpty { get; private set; } = true;

        /// <summary>
        /// Resets the filter
        /// </summary>
        public void Clear()
        {
            // Only the flag is reset. The old estimates stay readable until the next point
            // overwrites them.
            IsEmpty = true;
        }

        /// <summary>
        /// Initialize the filter with given initial point and speed.
        /// The filter is initilized automatically at first point, so this is mainly meant to be used when you 
        /// already know the initial speed. If this is unknown you can just call OnNewData for the very first point.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="measuredPosition"></param>
        /// <param name="measuredSpeed"></param>
        public void Initialize(DateTime time, double measuredPosition, double measuredSpeed)
        {
            Clear();

            LastEstimate = measuredPosition;
            LastPointTime = time;
            LastSpeedEstimate = measuredSpeed;
            IsEmpty = false;
        }

        /// <summary>
        /// Calculates the estimate from the given args.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="measuredPosition"></param>
        /// <remarks>
        /// <see href="https://en.wikipedia.org/wiki/Alpha_beta_filter">https://en.wikipedia.org/wiki/Alpha_beta_filter</see>
        /// </remarks>
        public void OnNewData(DateTime time, double measuredPosition)
        {
            // Seeds from the measurement on the first point, or when a valid value follows a NaN
            // estimate. A NaN measurement on a seeded filter goes to the else branch and makes the
            // estimate NaN until a valid value arrives.
            if (IsEmpty || (!double.IsNaN(measuredPosition) && double.IsNaN(LastEstimate))) // Preserve nan's
            {
                LastEstimate = measuredPosition;
                LastPointTime = time;
                LastSpeedEstimate = 0; // Start from 0
                IsEmpty = false;
            }
            else
            {
                // Example with Alpha 0.2 and Beta 0.1: the estimate is 10, speed 0, the
                // measurement is 15 and 0.5 s have passed. The prediction is 10 and the new
                // estimate is 10 + 0.2*5 = 11. The new speed is 0 + 0.1*5/0.5 = 1.
                var xkestimate = LastEstimate + LastSpeedEstimate * (time - LastPointTime).TotalSeconds;
                // If time equals LastPointTime, the division gives an infinite speed, or NaN when
                // the residual is also zero.
                var deltaT = time - LastPointTime;

                var newEstimate = xkestimate + Alpha * (measuredPosition - xkestimate);
                var newSpeedEstimate = LastSpeedEstimate + Beta * ((measuredPosition - xkestimate) / deltaT.TotalSeconds);

                LastEstimate = newEstimate;
                LastSpeedEstimate = newSpeedEstimate;
                LastPointTime = time;
            }
        }

        /// <summary>
        /// Sets the parameters for the filter
        /// </summary>
        /// <param name="a">Alpha</param>
        /// <param name="b">Beta</param>
        public void SetParams(double a, double b)
        {
            // No range check; the values are used exactly as given.
            Alpha = a;
            Beta = b;
        }
    }
}
