using System.Data.Common;
using System.Linq;
using System.Reactive.Linq;
using MoreLinq;

namespace Mint.Services
{
    /// <summary>
    /// States from firmware
    /// </summary>
    public enum Topas3MotorModuleStatePhase
    {
        /// <summary>
        /// Numeric values come from firmware, so do not reorder these members.
        /// </summary>
        OK,
        Opened,
        Overcurrent
    }

    /// <summary>
    /// States from firmware
    /// </summary>
    //Must be kept in sync with firmware
    public enum Topas3MotorModuleStateTemperature
    {
        /// <summary>
        /// The order must match the firmware values, so do not insert or reorder members.
        /// </summary>
        OK,
        Warning,
        Over
    }
}
