/*
 * Holds the logging settings for each category, loaded from JSON. Every category inherits a root
 * directory, a period in milliseconds and an optional enable flag from the base class; the
 * motor-position and power-meter categories add their own switches.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Mint.Configuration
{
    public class LogConfigBase
    {
        /// <summary>
        /// Skipped by JSON, so a loaded config has an empty root directory until code sets it.
        /// </summary>
        [JsonIgnore]
        public string RootDirectory { get; set; } = "";
        public int Log1DEveryMs { get; set; } = 0;
        public bool? IsEnabled { get; set; } = null;
    }

    public class PeripheralsLogConfig : LogConfigBase
    {

    }

    public class MotorsPositionLogConfig : LogConfigBase
    {
        public bool LogSteps { get; set; } = true;
        public bool LogUnits { get; set; } = true;
        public bool LogSuperUnits { get; set; } = true;
    }

    public class PowerFeedbacksLogsConfig : LogConfigBase
    {
    }

    public class AmbientLogsConfig : LogConfigBase
    {
    }

    public class PowerMetersLogsConfig : LogConfigBase
    {
        [Description("Will log PowerMeters values even if they don't satisfy valid conditions")]
        public bool LogInvalidToo { get; set; } = false;
    }
}
