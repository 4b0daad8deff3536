using System.Collections.Generic;

namespace Mint.Services
{
    /// <summary>
    /// State of one power feedback loop, with its internal quantities in DebugInfo.
    /// </summary>
    public class PowerFeedbackData
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public int PowerMeterIndex { get; set; }
        public int MotorIndex { get; set; }
        public bool IsActive { get; set; }
        public bool HasValidSetpoint { get; set; }
        public double Setpoint { get; set; }
        public double Measured { get; set; }
        public double Position { get; set; }
        public List<NamedObject> DebugInfo { get; set; } = new List<NamedObject>();
        public int RequiredAccessLevel { get; set; }
    }
}
