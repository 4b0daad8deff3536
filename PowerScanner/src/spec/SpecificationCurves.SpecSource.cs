using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using PowerScanner.src.MeasurementData;

namespace PowerScanner.src.spec
{
    public partial class SpecificationCurves
    {
        private string _localSpecFile;

        /// <summary>
        /// Reads the local copy of the spec from Spec.json beside the executable.
        /// </summary>
        public SpecificationCurves()
        {
            LocalSpecFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Spec.json");
        }

        /// <summary>
        /// Where the spec (a <see cref="TuningSpecifications"/> JSON) is downloaded from; empty
        /// skips the download, so only the local copy is used.
        /// </summary>
        public string SpecUrl { get; set; } = "https://updater.vendor.example/opatester/take00/curves/Spec.json";

        /// <summary>
        /// Local copy of the same spec file; setting it reads the file, a missing file leaves the
        /// local spec empty.
        /// </summary>
        public string LocalSpecFile
        {
            get => _localSpecFile;
            set
            {
                _localSpecFile = value;
                LocalAzureTried = true;
                LocalAzureSpec = File.Exists(value) ? File.ReadAllText(value) : "";
            }
        }

        /// <summary>
        /// Curves of the first device entry of the model whose pump power and repetition rate
        /// ranges hold the given pump; each point is the spec part of pump times pump power in mW,
        /// and interactions with a power spec get a lower-bound curve too.
        /// </summary>
        private AllInteractionsPowerData _GetSpecCurves(string specRaw, string model, double energyUj, double powerWatts)
        {
            var result = new AllInteractionsPowerData();

            double repetitionRateKhz = powerWatts / energyUj * 1000;
            var device = JsonConvert.DeserializeObject<TuningSpecifications>(specRaw).Devices
                .FirstOrDefault(d => string.Equals(d.FriendlyModelName, model, StringComparison.OrdinalIgnoreCase)
                    && d.PumpPowerRange.Contains(powerWatts) && d.PumpRepRateRange.Contains(repetitionRateKhz));
            if (device == null)
            {
                return result;
            }

            var modelInfo = new ModelInfo { ModelName = device.FriendlyModelName };
            foreach (var element in device.Interactions)
            {
                var interaction = new OneInteractionData
                {
                    GivenName = element.Name,
                    Info = new BasicInteractionInfo()
                };

                for (int i = 0; i < element.Wavelengths.Count; i++)
                {
                    interaction.AddPoint(element.Wavelengths[i]).Power = element.PartsOfPump[i] * powerWatts * 1000;
                }

                result.Interactions.Add(interaction);
                modelInfo.Interactions.Add(new InteractionInfo { Type = element.Name, PowerSpec = element.PowerSpec });
            }

            List<OneInteractionData> lowBoundInteractions = new List<OneInteractionData>();
            foreach (var upperBoundInteraction in result.Interactions)
            {
                double ratioToUse = GetLowerBoundRatio(result, upperBoundInteraction, modelInfo, powerWatts * 1000);
                if (double.IsNaN(ratioToUse))
                {
                    continue;
                }

                var lowerBoundInteraction = new OneInteractionData
                {
                    GivenName = upperBoundInteraction.GivenName + LowBoundHack,
                    Info = upperBoundInteraction.Info
                };

                foreach (var point in upperBoundInteraction.Points)
                {
                    lowerBoundInteraction.AddPoint(point.Wavelength).Power = point.PowerMinusBackground * ratioToUse;
                }

                lowBoundInteractions.Add(lowerBoundInteraction);
            }
            lowBoundInteractions.ForEach(d => result.Interactions.Add(d));

            return result;
        }
    }
}
