/*
 * Builds expected power-versus-wavelength curves for a device model from specification JSON and
 * matches them to measured interactions by name. GetSpecCurves derives pulse energy and passes a
 * downloaded or locally held spec string to _GetSpecCurves. The toolbox path downloads a curves
 * file and a spec file, picks one curve set by pulse energy, scales it to the actual power and
 * appends derived lower-bound curves whose names carry the LowBoundHack suffix.
 * FindMatchingInteractionSpec later pulls a regular and a lower-bound curve out of that combined
 * list. Downloaded text is cached in properties, with one attempt per source per instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RestSharp;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerScanner.src.MeasurementData;

namespace PowerScanner.src.spec
{
    public partial class SpecificationCurves
    {
        /// <summary>
        /// Lower-bound curves live in the same Interactions list as regular ones; this suffix is
        /// the only thing that tells them apart, and matching strips it before comparing names.
        /// </summary>
        private static string LowBoundHack => " (LOW_BOUND_HACK)";

        /// <summary>
        /// Item1 is the regular curve and Item2 the lower bound; neither is null, since a missing
        /// match yields an empty OneInteractionData.
        /// </summary>
        public Tuple<OneInteractionData, OneInteractionData> FindMatchingInteractionSpec(string interaction, string givenName, AllInteractionsPowerData data)
        {
            var regular = FindMatch(interaction, givenName, data, false);
            var lowBound = FindMatch(interaction, givenName, data, true);

            return Tuple.Create(regular, lowBound);
        }

        private OneInteractionData FindMatch(string interaction, string givenName, AllInteractionsPowerData data, bool lowerBound)
        {
            // The first matching entry in list order wins.
            var match = data.Interactions.FirstOrDefault(d => CheckInteractionMatches(interaction, givenName, d.GivenName, lowerBound));
            return match ?? new OneInteractionData();
        }

        private bool CheckInteractionMatches(string interaction, string givenName, string specName, bool needLowBound)
        {
            // XOR rejects an entry whose suffix presence differs from the requested kind: asking
            // for a lower bound skips "SHS" but accepts "SHS (LOW_BOUND_HACK)".
            if (specName.EndsWith(LowBoundHack) ^ needLowBound)
            {
                return false;
            }

            // Upper-casing and trimming both sides makes case and surrounding spaces irrelevant;
            // the suffix is already upper case, so Replace still finds it after ToUpperInvariant.
            string givenUpper = interaction.ToUpperInvariant().Trim();
            string givenNameUpper = givenName.ToUpperInvariant().Trim();
            string specUpper = specName.ToUpperInvariant().Replace(LowBoundHack, "").Trim();

            //  first, try directly:
            if (givenUpper == specUpper || givenNameUpper == specUpper)
            {
                return true;
            }

            //  now try to find something in map:
            if (InteractionNamesMap.ContainsKey(specUpper))
            {
                var includes = InteractionNamesMap[specUpper];
                if (includes.Contains(givenUpper) || includes.Contains(givenNameUpper))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keys are specification names and values are measured names that also count as a match.
        /// The lookup uses the default case-sensitive comparer against the upper-cased spec name,
        /// so only upper-case keys can be hit, and values are compared with upper-cased inputs.
        /// </summary>
        private Dictionary<string, List<string>> InteractionNamesMap { get; } = new Dictionary<string, List<string>>
        {
            {"1st stage" , new List<string>{ "" } },
            {"DFG1" , new List<string>{ "DFP-IDL" } },
            {"DFG2" , new List<string>{ "DFM-DFP-IDL" } },
            {"DUV" , new List<string>{ "" } },
            {"FHI" , new List<string>{ "SH-SH-IDL", "SH-SH-CMP-IDL" } },
            {"IDL" , new List<string>{ "" } },
            {"IDL (CMP)" , new List<string>{ "CMP-IDL" } },
            {"IDL (LONG)" , new List<string>{ "IDL LONG" } },
            {"S+I" , new List<string>{ "SIG+IDL" } },
            {"S+I (LONG)" , new List<string>{ "SIG+IDL (LONG)" } },
            {"SHI" , new List<string>{ "SH-IDL", "SH-CMP-IDL" } },
            {"SHI (LONG)" , new List<string>{ "SH-IDL LONG" } },
            {"SHS" , new List<string>{ "SH-SIG", "SH-CMP-SIG" } },
            {"SHS (LONG)" , new List<string>{ "SH-SIG LONG" } },
            {"SIG" , new List<string>{ "SIG" } },
            {"SIG (CMP)" , new List<string>{ "CMP-SIG" } },
            {"SIG (LONG)" , new List<string>{ "SIG LONG" } },
            {"THS" , new List<string>{ "TH-SIG" } },
            {"THI" , new List<string>{ "TH-IDL" } }
        };

#pragma warning disable 618
        [Obsolete]
        private bool ToolboxTried { get; set; }
#pragma warning restore 618
        /// <summary>
        /// Set before downloading, so an empty or failed result is not retried by later
        /// availability checks on the same instance.
        /// </summary>
        private bool AzureTried { get; set; }
        private bool LocalAzureTried { get; set; }

#pragma warning disable 618
        [Obsolete]
        private bool LocalToolboxTried { get; set; }
#pragma warning restore 618

#pragma warning disable 618
        [Obsolete]
        private string ToolboxCurves { get; set; }
#pragma warning restore 618

        /// <summary>
        /// Raw spec text fetched from SpecUrl; an empty string after a failed attempt.
        /// </summary>
        private string AzureSpec { get; set; }

#pragma warning disable 618
        [Obsolete]
        private string ToolboxSpec { get; set; }
#pragma warning restore 618

#pragma warning disable 618
        [Obsolete]
        private string LocalCurves { get; set; }
#pragma warning restore 618

#pragma warning disable 618
        [Obsolete]
        private string LocalSpec { get; set; }
#pragma warning restore 618

        /// <summary>
        /// Used by GetSpecCurves only when AzureSpec is still empty after its single download
        /// attempt.
        /// </summary>
        private string LocalAzureSpec { get; set; }

		//------------------------------------------------------------------------------------------------------------------

        public AllInteractionsPowerData GetSpecCurves(string model, double powerWatts, double repetitionRateKhz)
        {
            // Watts divided by kilohertz gives millijoules, times 1000 gives microjoules: 10 W at
            // 100 kHz is 0.1 mJ, i.e. 100 µJ. A zero rate gives infinity for doubles rather than
            // an exception.
            double pulseEnergyUj = powerWatts / repetitionRateKhz * 1000;

            // Reading this property performs the first download as a side effect.
            if (IsAzureAvailable)
            {
                return _GetSpecCurves(AzureSpec, model, pulseEnergyUj, powerWatts);
            }

            if (IsLocalAzureAvailable)
            {
                return _GetSpecCurves(LocalAzureSpec, model, pulseEnergyUj, powerWatts);
            }

            // Neither source has text, so callers get a result with no interactions.
            return new AllInteractionsPowerData();
        }

        //------------------------------------------------------------------------------------------------------------------

#pragma warning disable 618
        [Obsolete]
        public AllInteractionsPowerData GetSpecCurvesFromToolboxOld(bool fallbackToLocal, string model, double powerWatts, double repetitionRateKhz)
        {
            double pulseEnergyUj = powerWatts / repetitionRateKhz * 1000;

            if (IsToolboxAvailable)
            {
                return _GetSpecCurvesToolBox(ToolboxSpec, ToolboxCurves, model, pulseEnergyUj, powerWatts);
            }

            // The local pair is consulted only when the caller asks for it, and it is never
            // downloaded.
            if (fallbackToLocal && IsLocalToolboxAvailable)
            {
                return _GetSpecCurvesToolBox(LocalSpec, LocalCurves, model, pulseEnergyUj, powerWatts);
            }

            return new AllInteractionsPowerData();
        }
#pragma warning restore 618
        
        private bool IsToolboxAvailable
        {
            get
            {
                // The getter may issue two HTTP requests the first time it is read.
                ReadToolboxIfEmpty();
                return !string.IsNullOrWhiteSpace(ToolboxCurves) && !string.IsNullOrWhiteSpace(ToolboxSpec);
            }
        }

        private bool IsAzureAvailable
        {
            get
            {
                ReadAzureSpecIfEmpty();
                return !string.IsNullOrWhiteSpace(AzureSpec);
            }
        }

        private bool IsLocalToolboxAvailable
        {
            get
            {
                return !string.IsNullOrWhiteSpace(LocalCurves) && !string.IsNullOrWhiteSpace(LocalSpec);
            }
        }

        private bool IsLocalAzureAvailable
        {
            get
            {
                return !string.IsNullOrWhiteSpace(LocalAzureSpec);
            }
        }

        private void ReadToolboxIfEmpty()
        {
            // Skipped once attempted, or when both strings are already present.
            if (!ToolboxTried && (string.IsNullOrWhiteSpace(ToolboxCurves) || string.IsNullOrWhiteSpace(ToolboxSpec)))
            {
                ToolboxTried = true;

                string raw1 = TryGetHTTPContent("http://toolbox.vendor.example/static/tuningcurves/tuning_curves.json");
                string raw2 = "";
                // The spec file is requested only if the curves file came back non-empty.
                if (!string.IsNullOrWhiteSpace(raw1))
                {
                    raw2 = TryGetHTTPContent("http://toolbox.vendor.example/static/tuningcurves/product_specifications.json");
                }

                // Both strings are stored or both are cleared, so IsToolboxAvailable never sees
                // only half of the pair.
                if (!string.IsNullOrWhiteSpace(raw1) && !string.IsNullOrWhiteSpace(raw2))
                {
                    ToolboxCurves = raw1;
                    ToolboxSpec = raw2;
                }
                else
                {
                    ToolboxCurves = "";
                    ToolboxSpec = "";
                }
            }
        }

        private void ReadAzureSpecIfEmpty()
        {
            if (!AzureTried && string.IsNullOrWhiteSpace(AzureSpec))
            {
                AzureTried = true;

                // An empty SpecUrl skips the network and leaves AzureSpec empty.
                string raw = string.IsNullOrWhiteSpace(SpecUrl) ? "" : TryGetHTTPContent(SpecUrl);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    AzureSpec = raw;
                }
                else
                {
                    AzureSpec = "";
                }
            }
        }

        private string TryGetHTTPContent(string url)
        {
            var client = new RestClient();
            try
            {
                // The response body is taken as raw bytes and decoded as UTF-8.
                byte[] content = client.DownloadData(new RestRequest(url, Method.GET, DataFormat.None));
                return Encoding.UTF8.GetString(content);
            }
            catch (Exception)
            {
                // Any failure collapses to an empty string, which every availability check treats
                // as no data.
                return "";
            }
        }

        //------------------------------------------------------------------------------------------------------------------
#pragma warning disable 618
        [Obsolete]
        private AllInteractionsPowerData _GetSpecCurvesToolBox(string specRaw, string curvesRaw, string model, double energyUj, double powerWatts)
        {
            var result = new AllInteractionsPowerData();

            var specification = ParseModelsFromSpecJson(specRaw);
            // The curves JSON is an object whose keys are ignored; its values are filtered by
            // case-insensitive model name. This is a deferred query over the parsed list, so Count
            // and each OrderBy below re-run the filter without re-parsing.
            var allCurves = JsonConvert.DeserializeObject<Dictionary<string, ModelPowerDataRaw>>(curvesRaw)
                .Select(p => p.Value)
                .ToList()
                .Where(p => p.Name.ToUpperInvariant() == model.ToUpperInvariant());

            if (allCurves.Count() == 0)
            {
                return result;
            }

            // The spec entry must match both the model name and the pulse-energy window, so a
            // model with several windows resolves to the one covering energyUj.
            var matchingSpec = specification.FirstOrDefault(d => d.ModelName.ToUpperInvariant() == model.ToUpperInvariant() && d.Meta.IsApplicable(energyUj));
            if (matchingSpec == null)
            {
                return result;
            }

            // Takes the lowest-energy curve at or above the pulse energy, falling back to the
            // highest: with curves at 50, 100 and 200 µJ, 120 µJ selects 200, and 250 µJ also
            // selects 200.
            var matchingCurve = allCurves.OrderBy(p => p.Energy).FirstOrDefault(p => p.Energy >= energyUj);
            if (matchingCurve == null) //  get the last one:
            {
                matchingCurve = allCurves.OrderBy(p => p.Energy).Last();
            }

            foreach (var element in matchingCurve.Interactions)
            {
                // Scales the stored curve to the requested power: a curve stored at 8 W and a
                // request for 4 W gives 0.5 for every point.
                double multiplier = powerWatts / matchingCurve.Power;

                OneInteractionData interaction = new OneInteractionData
                {
                    GivenName = element.GivenName,
                    Info = new BasicInteractionInfo()
                };

                //  check if this interaction is present in specification. If not, skip it:

                var matching = matchingSpec.Interactions.FirstOrDefault(d => d.Type.ToUpperInvariant() == interaction.GivenName.ToUpperInvariant());
                // Only interactions named in the spec entry are kept, so GetLowerBoundRatio can
                // find a spec for every upper curve.
                if (matching == null)
                {
                    continue;
                }

                for (int i = 0; i < element.Wavelength.Count; i++)
                {
                    interaction.AddPoint(element.Wavelength[i]);
                    // The point just added is looked up by exact wavelength to set its scaled
                    // power.
                    interaction.Points.FirstOrDefault(d => d.Wavelength == element.Wavelength[i]).Power = element.Power[i] * multiplier;
                }

                result.Interactions.Add(interaction);
            }

            // Lower-bound curves are collected separately and appended after the loop, so
            // result.Interactions is not changed while it is being enumerated.
            List<OneInteractionData> lowBoundInteractions = new List<OneInteractionData>();
            foreach (var upperBoundInteraction in result.Interactions)
            {
                // The pump power is passed in milliwatts: 4 W becomes 4000.
                double ratioToUse = GetLowerBoundRatio(result, upperBoundInteraction, matchingSpec, powerWatts * 1000);
                // NaN means no usable lower-bound rule, so that interaction gets no lower-bound
                // curve.
                if (double.IsNaN(ratioToUse))
                {
                    continue;
                }

                OneInteractionData lowerBoundInteraction = new OneInteractionData
                {
                    GivenName = upperBoundInteraction.GivenName + LowBoundHack,
                    Info = upperBoundInteraction.Info
                };

                foreach (var point in upperBoundInteraction.Points)
                {
                    lowerBoundInteraction.AddPoint(point.Wavelength);
                    // The lower bound is the background-subtracted upper curve multiplied by one
                    // constant ratio, so it keeps the upper curve's shape.
                    lowerBoundInteraction.Points.FirstOrDefault(d => d.Wavelength == point.Wavelength).Power = point.PowerMinusBackground * ratioToUse;
                }

                lowBoundInteractions.Add(lowerBoundInteraction);
            }
            // Lower-bound curves end up after all regular ones in result.Interactions.
            lowBoundInteractions.ForEach(d => result.Interactions.Add(d));

            return result;
        }
#pragma warning restore 618

        /// <summary>
        /// Returns the factor that maps an upper curve to its lower bound, or NaN when the spec
        /// gives no usable rule.
        /// </summary>
        private double GetLowerBoundRatio(AllInteractionsPowerData data, OneInteractionData upperBoundInteraction, ModelInfo matchingSpec, double pumpPowerMilliWatts)
        {
            var specInteraction = matchingSpec.Interactions.FirstOrDefault(d => d.Type.ToUpperInvariant() == upperBoundInteraction.GivenName.ToUpperInvariant());
            if (specInteraction == null)
            {
                return double.NaN;
            }

            switch (specInteraction.PowerSpec.SpecType)
            {
                case PowerSpecInfo.TypeEnum.FollowInteraction:
                    {
                        // Only regular curves are in data at this point, and InteractionToFollow
                        // was upper-cased at parse time, so this is a case-insensitive name match.
                        var upperOriginal = data.Interactions.FirstOrDefault(d => d.GivenName.ToUpperInvariant() == specInteraction.PowerSpec.InteractionToFollow);
                        if (upperOriginal == null)
                        {
                            return double.NaN;
                        }
                        // The followed interaction's rule and points produce the ratio, which the
                        // caller then applies to this interaction's own points.
                        return GetLowerBoundRatio(data, upperOriginal, matchingSpec, pumpPowerMilliWatts);
                    }
                case PowerSpecInfo.TypeEnum.Peak:
                    {
                        // Pump 4000 mW with PartOfPump 0.05 gives 200; a peak of 400 gives a ratio
                        // of 0.5.
                        var maxPower = upperBoundInteraction.Points.Max(d => d.PowerMinusBackground);
                        return pumpPowerMilliWatts * specInteraction.PowerSpec.PartOfPump / maxPower;
                    }
                case PowerSpecInfo.TypeEnum.Wavelength:
                    {
                        // Exact double equality is required, and First throws
                        // InvalidOperationException when no point sits exactly at FixedWavelength;
                        // this branch divides using Power rather than PowerMinusBackground.
                        var actualPower = upperBoundInteraction.Points.First(d => d.Wavelength == specInteraction.PowerSpec.FixedWavelength).Power;
                        return pumpPowerMilliWatts * specInteraction.PowerSpec.PartOfPump / actualPower;
                    }
                // Covers interactions whose "spec, wavelength, nm" value was missing or
                // unrecognized.
                case PowerSpecInfo.TypeEnum.Undefined:
                default:
                    return double.NaN;
            }
        }

        private List<ModelInfo> ParseModelsFromSpecJson(string specJson)
        {
            // Expected shape: an object keyed by model name, each value an array of objects; the
            // casts below throw if a value is not an array of objects.
            var parsed = JObject.Parse(specJson);

            List<ModelInfo> result = new List<ModelInfo>();
            foreach (JToken child in parsed.Children())
            {
                JProperty prop = (JProperty)child;
                // Each array element becomes its own ModelInfo with the same ModelName.
                foreach (JObject rawInteractionAndInfo in (JArray)prop.Value) //  rawInteractionAndInfo == { "UVPE" = {...}, "info" = {...} }
                {
                    ModelInfo modelInfo = new ModelInfo
                    {
                        ModelName = prop.Name
                    };

                    foreach (JProperty rawInteraction in rawInteractionAndInfo.Properties()) // rawInteraction == "UVPE" = [{...}]
                    {
                        // The key "info" is matched case-sensitively; every other key in the
                        // element is read as an interaction.
                        if (rawInteraction.Name == "info")
                        {
                            modelInfo.Meta = ExtractModelMetaData(rawInteraction);
                        }
                        else
                        {
                            InteractionInfo interactionInfo = ExtractInteractionInfo(rawInteraction);
                            modelInfo.Interactions.Add(interactionInfo);
                        }
                    }
                    result.Add(modelInfo);
                }
            }

            return result;
        }

        private static InteractionInfo ExtractInteractionInfo(JProperty rawInteraction)
        {
            InteractionInfo interactionInfo = new InteractionInfo
            {
                Type = rawInteraction.Name
            };

            JToken tokens = rawInteraction.Value;

            // True only for the string "yes" in any case; absent or any other value gives false.
            interactionInfo.HideFromToolBox = tokens["hide from toolbox"]?.Value<string>()?.ToLowerInvariant() == "yes";

            // An unparsable or missing value leaves PartOfPump at 0.
            string partOfPumpRaw = tokens["spec, %"]?.Value<string>()?.ToLowerInvariant();
            if (partOfPumpRaw != null)
            {
                if (double.TryParse(partOfPumpRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out var partOfPumpParsed))
                {
                    interactionInfo.PowerSpec.PartOfPump = partOfPumpParsed;
                }
            }

            string rangeToken = tokens["range, nm"]?.Value<string>()?.ToLowerInvariant();
            // Requires exactly one hyphen: "400-700" sets 400 and 700, while a value containing a
            // negative number splits into more parts and is ignored.
            if (rangeToken != null && rangeToken.Split('-').Count() == 2)
            {
                bool parsedLeft = double.TryParse(rangeToken.Split('-')[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rangeLeft);
                bool parsedRight = double.TryParse(rangeToken.Split('-')[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rangeRight);

                if (parsedLeft && parsedRight)
                {
                    interactionInfo.MinSpecificationRange = rangeLeft;
                    interactionInfo.MaxSpecificationRange = rangeRight;
                }
            }

            string wavelengthToken = tokens["spec, wavelength, nm"]?.Value<string>()?.ToLowerInvariant().Trim();
            if (wavelengthToken != null)
            {
                // "peak" selects the maximum-power rule, a plain number selects a fixed
                // wavelength, and "follow X" borrows another interaction's rule.
                if (wavelengthToken == "peak")
                {
                    interactionInfo.PowerSpec.SpecType = PowerSpecInfo.TypeEnum.Peak;
                }
                else if (double.TryParse(wavelengthToken, NumberStyles.Any, CultureInfo.InvariantCulture, out var fixedWavelength))
                {
                    interactionInfo.PowerSpec.SpecType = PowerSpecInfo.TypeEnum.Wavelength;
                    interactionInfo.PowerSpec.FixedWavelength = fixedWavelength;
                }
                else
                {
                    // The target must be a single word after "follow"; for example "follow shs"
                    // stores "SHS".
                    var tokens2 = wavelengthToken.Split(' ').ToList();
                    if (tokens2.Count == 2 && tokens2[0] == "follow")
                    {
                        interactionInfo.PowerSpec.SpecType = PowerSpecInfo.TypeEnum.FollowInteraction;
                        interactionInfo.PowerSpec.InteractionToFollow = tokens2[1].ToUpperInvariant();
                    }
                }
            }

            return interactionInfo;
        }

        private static ModelInfoMeta ExtractModelMetaData(JProperty rawInfo)
        {
            // Round-trips the token through JSON text to reuse the key mapping on
            // SpecModelInfoRaw; a missing range, or one with fewer than two elements, throws on
            // the index access below.
            var raw = JsonConvert.DeserializeObject<SpecModelInfoRaw>(JsonConvert.SerializeObject(rawInfo.Value));
            return new ModelInfoMeta
            {
                MinPulseEnergyUj = raw.Energyrange[0],
                MaxPulseEnergyUj = raw.Energyrange[1],
                MinPowerW = raw.Powerrange[0],
                MaxPowerW = raw.Powerrange[1],
                SignalCoefficient = raw.Signalcoefficient
            };
        }
    }
}
