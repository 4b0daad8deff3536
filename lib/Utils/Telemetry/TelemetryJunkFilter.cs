using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Utils.Telemetry
{
    /// <summary>
    /// Telemetry processor that drops routine items (successful dependency calls) and hands every
    /// other item to the next processor.
    /// </summary>
    public class TelemetryJunkFilter : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor Next;

        public TelemetryJunkFilter(ITelemetryProcessor next)
        {
            Next = next;
        }

        public void Process(ITelemetry item)
        {
            if (item is DependencyTelemetry dependency && dependency.Success == true)
            {
                return;
            }
            Next.Process(item);
        }
    }
}
