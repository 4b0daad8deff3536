using System;

namespace ApplicationInsightsWeaver
{
    /// <summary>
    /// Marks the method that may amend each telemetry event of its class before it is sent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class InterceptTelemetryAttribute : Attribute
    {
    }
}
