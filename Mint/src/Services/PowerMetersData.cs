using System.Collections.Generic;

namespace Mint.Services
{
    /// <summary>
    /// State of all named power meters, and the fraction of full power the laser is expected to give.
    /// </summary>
    public class PowerMetersData
    {
        public List<PowerMeterData> Meters { get; set; } = new List<PowerMeterData>();
        public double MeasuredPowerOutOfBandMultiplier { get; set; }
    }
}
