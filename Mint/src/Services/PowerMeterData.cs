using Mint.Sensing;

namespace Mint.Services
{
    /// <summary>
    /// State of one power meter: its last reading, the last valid one, and the warnings on them.
    /// </summary>
    public class PowerMeterData
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Units { get; set; }
        public PowerMeterPurposeEnum Purpose { get; set; }
        public MeasuredOutputValue LastMeasured { get; set; }
        public MeasuredOutputValue LastValidMeasured { get; set; }
        public bool IsLastValidLatched { get; set; }
        public bool IsReferenceOnly { get; set; }
        public bool IsTooLowWarningActive { get; set; }
        public int RequiredAccessLevel { get; set; }
    }
}
