/*
 * Turns a snapshot of the device into Application Insights metrics. The constructor hands Collect
 * to an UpdateStateHelper built with the given period, and each Collect call reads everything
 * afresh from the injected inputs and sends it through Inputs.TelClient. Each call sends one
 * wavelength metric tagged with the interaction and one shutter metric. It also sends one metric
 * per available motor, tagged with its index, and one per power meter that has a reading, tagged
 * with that reading as JSON. Nothing is kept between calls, so each call reports only current
 * values.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Mint;
using Mint.Sensing;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using Utils;

namespace TelemetryMetricHelper
{
    /// <summary>
    /// Sends the device's state as telemetry metrics once per period: output wavelength, shutter
    /// state, motor target positions and the last reading of each power meter. Nothing is sent
    /// when telemetry is disabled (DoNotTrack).
    /// </summary>
    internal class TelemetryMetricCollector : IDisposable
    {
        private readonly ITelemetryMetricCollectorInputs Inputs;
        private readonly UpdateStateHelper Looper;

        public TelemetryMetricCollector(ITelemetryMetricCollectorInputs inputs, TimeSpan period)
        {
            Inputs = inputs;
            Looper = new UpdateStateHelper(period, Collect) { IgnoreExceptions = true, ExceptionLogCountLimit = 3 };
        }

        private void Collect()
        {
            var client = Inputs.TelClient;
            var output = Inputs.OutputData;
            var wavelength = new MetricTelemetry("OutputWavelength", output.Wavelength);
            wavelength.Properties.Add("Interaction", output.Interaction);
            client.TrackMetric(wavelength);
            // Metric values are numeric, so the shutter state is sent as 1 for open and 0 for
            // closed.
            client.TrackMetric(new MetricTelemetry("IsShutterOpen", Inputs.IsShutterOpen ? 1 : 0));

            // Motors that are not available send nothing, so the set of MotorTargetPosition series
            // can change from one period to the next.
            foreach (var motor in Inputs.Motors.Motors.Values.Where(m => m.IsAvailable))
            {
                var metric = new MetricTelemetry("MotorTargetPosition", motor.TargetPosition);
                // The invariant culture keeps the index text independent of the machine's regional
                // settings.
                metric.Properties.Add("MotorIndex", motor.Index.ToString(CultureInfo.InvariantCulture));
                client.TrackMetric(metric);
            }

            // A null PowerMeters makes the whole chain null, and the ?? turns it into an empty
            // sequence; meters with no LastMeasured value are skipped.
            foreach (var meter in Inputs.PowerMeters?.GetState().Meters.Where(m => m.LastMeasured != null) ?? Enumerable.Empty<Mint.Services.PowerMeterData>())
            {
                var reading = new MeasuredOutputValueForTelemetry(meter.Name, meter.LastMeasured);
                var metric = new MetricTelemetry("PowerMeter", reading.Value);
                // The metric value carries only the number; the full reading travels as JSON in
                // the Reading property.
                metric.Properties.Add("Reading", JsonConvert.SerializeObject(reading));
                client.TrackMetric(metric);
            }
        }

        public void Dispose()
        {
            Looper.Dispose();
        }
    }
}
