/*
 * Holds a sensor's filter, its latest value and that value's timestamp.
 */
using System;

namespace Mint.Sensing
{
    class SensorState
    {
        public IFilter1D Filter { get; set; }
        public double LastValue { get; set; }
        public DateTime LastValueTimeStamp { get; set; }
    }
}
