using System.ServiceModel;
using System.ServiceModel.Web;
using System;

namespace PowerMeters
{
    /// <summary>
    /// Kind of power meter measurement. Measured power (real time), measured energy (after integration took place on DAQ card), arbitrary units (unknown)
    /// </summary>
    public enum PowerMeterMeasurementType
    {
        Power,
        Energy,
        ArbitraryUnits
    }
}

namespace PowerMeters.Mint.Services
{
    /// <summary>
    /// Parsed from JSON by name (see MotorBoardDescriptionForLocator), so names must stay stable.
    /// Invalid is 0 and therefore default(MotorsHardwareType). Obsolete members still parse and
    /// compile with a warning.
    /// </summary>
    internal enum MotorsHardwareType
    {
        Invalid = 0,
        Demo = 1,
        Topas3_V0 = 3000,
        [Obsolete]
        Topas4_V0 = 4000,
        [Obsolete]
        Topas4_V2 = 4002,
        PI_V0 = 5000,
        Harpia_V0 = 6000,
        Eth_V0 = 7000,
        Mixed_V0 = 100000
    }
}
