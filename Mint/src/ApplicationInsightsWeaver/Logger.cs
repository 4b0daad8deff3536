using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    /// The program's telemetry client. It sends only where the active telemetry configuration
    /// points (the program's telemetry setup, or nowhere when telemetry is off).
    /// </summary>
    public static class Logger
    {
        public static TelemetryClient Client { get; } = new TelemetryClient(TelemetryConfiguration.Active);

        public static void TrackException(ExceptionTelemetry telemetry)
        {
            Client.TrackException(telemetry);
        }

        public static void TrackEvent(EventTelemetry telemetry)
        {
            Client.TrackEvent(telemetry);
        }
    }
}
