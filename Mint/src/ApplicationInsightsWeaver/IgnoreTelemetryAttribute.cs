using System;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    /// Marks a method whose calls are not reported as telemetry events.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class)]
    public class IgnoreTelemetryAttribute : Attribute
    {
    }
}
