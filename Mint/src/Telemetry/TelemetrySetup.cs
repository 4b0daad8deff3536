/*
 * Supplies Application Insights settings to the TelemetryInitializer base: the instrumentation
 * keys, a TMD folder under the application temp folder, and a hook that stamps the telemetry item
 * it receives with app and device properties.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using PostSharp.Patterns.Diagnostics;
using System.IO;
using Utils;
using Utils.Telemetry;

namespace Mint.Telemetry
{
    public class TelemetrySetup : TelemetryInitializer
    {
        public override string ReleaseKey => "YOUR_RELEASE_INSTRUMENTATION_KEY";

        public override string DevKey => "YOUR_DEV_INSTRUMENTATION_KEY";

        public override string TelemetryFolder => Path.Combine(ApplicationFolders.TempFolder, "TMD");

        /// <summary>
        /// Adds five properties. SN, Model and IsDemo become null when MintServer.Default or its
        /// GeneralConfiguration is not set, and DUSB becomes null when MintServer.Default is not
        /// set.
        /// </summary>
        public override void CustomTelemetryInitializion(ITelemetry telemetry)
        {
            telemetry.Context.Properties.Add("App", "S");

            telemetry.Context.Properties.Add("SN", MintServer.Default?.GeneralConfiguration?.SerialNumber);

            telemetry.Context.Properties.Add("Model", MintServer.Default?.GeneralConfiguration?.DeviceModel);

            telemetry.Context.Properties.Add("IsDemo", MintServer.Default?.GeneralConfiguration?.IsDemo.ToString());

            telemetry.Context.Properties.Add("DUSB", MintServer.Default?.IsDirectUSB.ToString());
        }
    }
}
