// Stands in for the Pharos laser device: its REST API (user app "v1", PH2 "v0") on 127.0.0.1, for the
// routes the Pharos clients call, with bare JSON bodies. State changes like the product's DemoPharos:
// presets, standby and turning off pass through a busy state first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PharosLaser
{
    public class PharosLaserStandIn : IDisposable
    {
        /// <summary>
        /// How long a preset, standby or turning off takes.
        /// </summary>
        public static readonly TimeSpan TransitionTime = TimeSpan.FromSeconds(1);

        private readonly HttpListener Listener = new HttpListener();
        private readonly object StateLock = new object();
        private readonly List<Preset> Presets = new List<Preset>
        {
            new Preset { Notes = "OPA preset", RaOutputPowerSetpointInW = 5, PulseRepetitionRateInKhz = 100, PpDivider = 1, AttenuatorPercentage = 100 },
            new Preset { Notes = "OPA preset #2", RaOutputPowerSetpointInW = 10, PulseRepetitionRateInKhz = 100, PpDivider = 2, AttenuatorPercentage = 50 }
        };

        private string StateName = "StandingBy";
        private bool IsOutputEnabled;
        private int SelectedPresetIndex, ActualPpDivider = 1, TargetPpDivider = 1;
        private double ActualAttenuatorPercentage = 100, TargetAttenuatorPercentage = 100;
        /// <summary>
        /// Power (W) and repetition rate (kHz) of the amplifier (before the pulse picker) for the applied
        /// preset; zero when standing by.
        /// </summary>
        private double RaPower, RaRateKhz;
        private readonly Dictionary<string, object> ExternalControl = new Dictionary<string, object>
        {
            { "PpTriggerSource", "Internal" }, { "RaSyncSource", "Internal" }, { "PpVoltageControlSource", "Internal" },
            { "FecControlSource", "Internal" }, { "TargetExternalRaFrequency", 0.0 }, { "ActualExternalRaFrequency", 0.0 }
        };

        public bool IsShutterUsedToControlOutput { get; private set; }

        /// <summary>
        /// Starts serving http://127.0.0.1:port/v{apiVersion}/ (user app: 20020, v1; PH2: 20022, v0).
        /// </summary>
        public PharosLaserStandIn(int port, int apiVersion)
        {
            Listener.Prefixes.Add($"http://127.0.0.1:{port}/v{apiVersion}/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var route = context.Request.HttpMethod + " " + string.Join("", context.Request.Url.Segments, 2, context.Request.Url.Segments.Length - 2);
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                try
                {
                    object reply;
                    lock (StateLock)
                        reply = Handle(route, body);
                    Respond(context, 200, reply == null ? "" : JsonConvert.SerializeObject(reply));
                }
                catch (ArgumentException ex)
                {
                    Respond(context, 400, JsonConvert.SerializeObject(ex.Message));
                }
                catch (KeyNotFoundException)
                {
                    Respond(context, 404, "");
                }
            }
        }

        private object Handle(string route, string body)
        {
            switch (route)
            {
                case "GET Basic":
                    // This stub works out its readings from the applied preset rather than
                    // measuring them. With preset #2 (10 W, 100 kHz, divider 2, attenuator 50%),
                    // the frequency is 100 × 1000 / 2 = 50,000 Hz. The power is 10 / 2 × 50 / 100
                    // = 2.5 W, and the energy is 2.5 / 50,000 × 1e6 = 50 µJ.
                    var frequencyHz = RaRateKhz * 1000 / ActualPpDivider;
                    var power = RaPower / ActualPpDivider * ActualAttenuatorPercentage / 100;
                    return new
                    {
                        ActualOutputPower = power, ActualRaPower = RaPower, ActualPpDivider, TargetPpDivider, ActualAttenuatorPercentage, TargetAttenuatorPercentage,
                        ActualOutputEnergy = frequencyHz > 0 ? power / frequencyHz * 1e6 : 0, ActualOutputFrequency = frequencyHz, ActualRaFrequency = RaRateKhz * 1000,
                        GeneralStatus = "", ActualStateName = StateName, ActualStateName2 = StateName, IsOutputEnabled, SelectedPresetIndex
                    };
                case "GET Advanced/Presets":
                    return Presets;
                case "GET ExternalControl":
                    ExternalControl["ActualExternalRaFrequency"] = (string)ExternalControl["RaSyncSource"] == "External" ? ExternalControl["TargetExternalRaFrequency"] : 0.0;
                    return ExternalControl;
                case "PUT Basic/SelectedPresetIndex":
                    var index = JsonConvert.DeserializeObject<int>(body);
                    if (index < 0 || index >= Presets.Count)
                        throw new ArgumentException("No preset with index " + index);
                    SelectedPresetIndex = index;
                    return null;
                case "POST Basic/ApplySelectedPreset":
                    var preset = Presets[SelectedPresetIndex];
                    Transition("Housekeeping", "Operational", () =>
                    {
                        ActualPpDivider = TargetPpDivider = preset.PpDivider;
                        ActualAttenuatorPercentage = TargetAttenuatorPercentage = preset.AttenuatorPercentage;
                        RaPower = preset.RaOutputPowerSetpointInW;
                        RaRateKhz = preset.PulseRepetitionRateInKhz;
                        IsOutputEnabled = false;
                    });
                    return null;
                case "POST Basic/GoToStandby":
                    Transition("GoingToStandby", "StandingBy", () => RaPower = RaRateKhz = 0);
                    return null;
                case "POST Basic/TurnOff":
                    Transition("ShuttingDown", "Off", () => RaPower = RaRateKhz = 0);
                    return null;
                case "POST Basic/EnableOutput":
                    IsOutputEnabled = true;
                    return null;
                case "POST Basic/CloseOutput":
                    IsOutputEnabled = false;
                    return null;
                case "PUT Basic/TargetPpDivider":
                    var divider = JsonConvert.DeserializeObject<int>(body);
                    if (divider < 1)
                        throw new ArgumentException("The PP divider must be 1 or more");
                    TargetPpDivider = divider;
                    Later(TimeSpan.FromMilliseconds(300), () => ActualPpDivider = divider);
                    return null;
                case "PUT Basic/TargetAttenuatorPercentage":
                    var percentage = JsonConvert.DeserializeObject<double>(body);
                    TargetAttenuatorPercentage = percentage;
                    Later(TimeSpan.FromMilliseconds(500), () => ActualAttenuatorPercentage = percentage);
                    return null;
                case "PUT Advanced/IsShutterUsedToControlOutput":
                    IsShutterUsedToControlOutput = JsonConvert.DeserializeObject<bool>(body);
                    return null;
                case "PUT ExternalControl/PpTriggerSource":
                case "PUT ExternalControl/RaSyncSource":
                case "PUT ExternalControl/PpVoltageControlSource":
                case "PUT ExternalControl/FecControlSource":
                    ExternalControl[route.Substring("PUT ExternalControl/".Length)] = JsonConvert.DeserializeObject<string>(body);
                    return null;
                case "PUT ExternalControl/TargetExternalRaFrequency":
                    ExternalControl["TargetExternalRaFrequency"] = JsonConvert.DeserializeObject<double>(body);
                    return null;
                default:
                    throw new KeyNotFoundException(route);
            }
        }

        /// <summary>
        /// Shows busyState at once and finalState after TransitionTime, with done applied then.
        /// </summary>
        private void Transition(string busyState, string finalState, Action done)
        {
            StateName = busyState;
            Later(TransitionTime, () =>
            {
                done();
                StateName = finalState;
            });
        }

        private void Later(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ =>
            {
                lock (StateLock)
                    action();
            });
        }

        private static void Respond(HttpListenerContext context, int status, string json)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            Listener.Close();
        }

        private class Preset
        {
            public string Notes { get; set; }

            public double RaOutputPowerSetpointInW { get; set; }

            public double PulseRepetitionRateInKhz { get; set; }

            public int PpDivider { get; set; }

            public double AttenuatorPercentage { get; set; }
        }
    }
}
