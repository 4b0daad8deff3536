namespace Mint.Configuration
{
    /// <summary>
    /// Loggers.json: where and how often the device's values are logged.
    /// </summary>
    public class GeneralLogsConfig
    {
        /// <summary>
        /// Name used for the log files instead of the serial number, when set.
        /// </summary>
        public string Alias { get; set; } = "";

        /// <summary>
        /// Folder under which every logger writes.
        /// </summary>
        public string RootDirectory { get; set; } = "";

        public MotorsPositionLogConfig MotorPositions { get; set; } = new MotorsPositionLogConfig();

        public PeripheralsLogConfig ADCAndTemperature { get; set; } = new PeripheralsLogConfig();

        public PowerMetersLogsConfig PowerMeters { get; set; } = new PowerMetersLogsConfig();

        public PowerFeedbacksLogsConfig PowerFeedbacks { get; set; } = new PowerFeedbacksLogsConfig();

        public AmbientLogsConfig AmbientSensors { get; set; } = new AmbientLogsConfig();
    }
}
