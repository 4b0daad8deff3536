/*
 * Fixed integer tags for pushed messages, grouped by hundreds: 1xx shutter and interlock, 2xx
 * wavelength output, 3xx laser, 400 expanded interactions and 500 general failure.
 */
using Mint.Abstractions;
using System;
using System.Reactive.Linq;

namespace Mint.Services
{
    /// <summary>
    /// When using WebSockets as a transport, prefix messages with this data, so client can determine it's type.
    /// </summary>
    public static class PushStateChangedMessageIds
    {
        /// <summary>
        /// Because these are const, their values are compiled into any assembly that uses them.
        /// Renumbering one breaks any client that still expects the old number.
        /// </summary>
        public const int Shutter = 100;
        public const int IsShutterTemporarilyClosedDueSafetyReasons = 101;
        public const int IsShutterOpenIgnoringTemporarily = 102;
        public const int UseLaserOutputControl = 103;
        public const int IndexedShutter = 104;
        public const int Interlock = 110;

        [Obsolete]
        public const int WavelengthOutput = 200;
        public const int WavelengthSettingCompletionPart = 201;
        public const int WavelengthOutputFullData = 202;
        public const int LaserOutputEnabled = 300;
        public const int LaserPulsePickerDivider = 301;
        public const int LaserAttenuatorPercentage = 302;
        public const int LaserConnectionOk = 303;
        public const int ExpandedInteractions = 400;

        public const int GeneralFailure = 500;
    }
}
