/*
 * Runs three round trips in one folder and returns 0 only when the checks at the end all pass.
 * Step 1 builds two interactions, saves them as JSON and TSV, and reads both back. The copy read
 * back from JSON, not the original, is what the PNG step stores and what the spec step looks up.
 * Step 2 plots four reflectance curves into a PNG and stores the reflectance data and the power
 * data in it. Step 3 writes a spec file, loads it without a download and finds a spec curve for
 * each interaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GnuplotHelpers.PlotterLib;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using PowerScanner.GnuPlot;
using PowerScanner.src;
using PowerScanner.src.MeasurementData;
using PowerScanner.src.spec;

namespace Examples
{
    /// <summary>
    /// Measurement data of two interactions written and read back as JSON and TSV, a wavelength separator's
    /// reflectance plotted by gnuplot into a PNG that then keeps both data sets in chunks, and spec curves from a
    /// local Spec.json matched to the measured interactions. Argument: the folder (default: a new temp folder).
    /// </summary>
    internal static class PowerScannerExample
    {
        public static int Run(string[] args)
        {
            // Without an argument a fresh folder is made under the temp path. The GUID in "N" form
            // has no hyphens, and each run gets its own folder.
            var folder = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "PowerScannerExample_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Console.WriteLine("folder: " + folder);

            // 1. Two interactions measured by one power meter at 2 W, 100 kHz.
            var data = new AllInteractionsPowerData { DeviceSN = "DEMO-1", SpecificationsModelName = "DEMO" };
            // The three pump values agree: 2 W at 100 kHz is 2 / 100000 J, or 20 µJ per pulse.
            data.PumpData = new PumpData { PumpPowerW = 2, RepetitionRateKHz = 100, PumpEnergyUj = 20 };
            foreach (var name in new[] { "SIG", "IDL" })
            {
                var interaction = new OneInteractionData(new BasicInteractionInfo { Type = name });
                interaction.AddPoints(name == "SIG" ? new[] { 1300.0, 1400, 1500 } : new[] { 1900.0, 2100 });
                foreach (var point in interaction.Points)
                {
                    // A triangle that peaks at 300 mW at the centre: SIG at 1300 nm gets 300 - 100
                    // / 2 = 250 mW, and IDL at 1900 nm gets 300 - 50 = 250 mW.
                    point.Power = 300 - Math.Abs(point.Wavelength - (name == "SIG" ? 1400 : 2000)) / 2;
                    point.BackgroundPower = 1.5;
                }
                interaction.PowerDevices.Add(new PowerDeviceWrapper("PM-7") { MeasurementPoints = interaction.Points });
                data.Interactions.Add(interaction);
            }

            var json = Path.Combine(folder, data.DefaultSerializationFileName);
            File.WriteAllText(json, JsonConvert.SerializeObject(data, Formatting.Indented));
            // The PNG and spec steps use this read-back copy, so a field lost in the JSON round
            // trip shows up there.
            var back = JsonConvert.DeserializeObject<AllInteractionsPowerData>(File.ReadAllText(json));
            foreach (var interaction in back.Interactions)
            {
                Console.WriteLine("JSON {0}: {1}", interaction.GivenName, string.Join(", ", interaction.Points.Select(p => p.Wavelength + " nm " + p.PowerMinusBackground + " mW")));
            }

            var tsv = Path.Combine(folder, "DEMO-1_powerMeasurements.tsv");
            File.WriteAllText(tsv, TSVHelper.AllInteractionsDataToTsv(data));
            // The lines are kept for the row count checked at the end.
            var rows = File.ReadAllLines(tsv);
            rows.ToList().ForEach(line => Console.WriteLine("TSV | " + line.Replace("\t", " | ")));

            // 2. A wavelength separator's reflectance (measured and theoretical P and S) plotted by gnuplot.
            var ws = new SingleWSMeasurementData();
            // 21 points from 1.0 to 2.0 µm in steps of 0.05.
            var microns = Enumerable.Range(0, 21).Select(i => 1.0 + i * 0.05).ToArray();
            // Four curves (measured and theoretical P and S) in the order the plotter draws them.
            // Each is a parabola with its top at 1.5 µm: for 92 that is 92 at 1.5 µm and 92 - 120
            // × 0.25 = 62 at 1.0 and 2.0 µm.
            foreach (var top in new[] { 92.0, 85, 96, 90 })
            {
                // All four curves share the same wavelength array.
                ws.Wavelengths.Add(microns);
                ws.Reflectances.Add(microns.Select(x => top - 120 * (x - 1.5) * (x - 1.5)).ToArray());
            }
            var png = Path.Combine(folder, "DEMO-1_WS.png");
            new GnuPlotter(() => true).PlotWSReflectance(ws.Wavelengths, ws.Reflectances, new Gnuplot.PlotOptions { OutputFile = png, Width = 800, Height = 500 }, 1.2, 1.8);
            var chunks = new DataInPNGChunkHelper();
            chunks.AddWSDataToPNGFile(png, ws);
            chunks.AddPowerDataDataToPNGFile(png, back);
            var fromPng = chunks.TryReadPowerDataDataFromPNGFile(png);
            Console.WriteLine("PNG {0} ({1} bytes): power data of {2} ({3}), {4} reflectance curves", Path.GetFileName(png), new FileInfo(png).Length,
                fromPng.DeviceSN, string.Join(", ", fromPng.Interactions.Select(i => i.GivenName)), chunks.TryReadWSReflectanceDtaFromPNGFile(png).Reflectances.Count);

            // 3. Spec curves of the model from a local Spec.json (no download), matched to each measured interaction
            //    by its given name: IDL comes first in the spec, and its names map only to an empty given name.
            var spec = new TuningSpecifications();
            // These ranges hold the demo pump of 2 W and 100 kHz, and the model name matches DEMO
            // regardless of case. Otherwise _GetSpecCurves finds no device and returns no curves.
            spec.Devices.Add(new DeviceTuningSpecification { FriendlyModelName = "DEMO", PumpPowerRange = new Range { Min = 1, Max = 10 }, PumpRepRateRange = new Range { Min = 1, Max = 200 } });
            spec.Devices[0].Interactions.Add(new InteractionSpecification { Name = "IDL", Wavelengths = new List<double> { 1900, 2100 }, PartsOfPump = new List<double> { 0.12, 0.1 } });
            // Only SIG is given a power spec; IDL keeps the default PowerSpecInfo.
            spec.Devices[0].Interactions.Add(new InteractionSpecification { Name = "SIG", Wavelengths = new List<double> { 1300, 1400, 1500 }, PartsOfPump = new List<double> { 0.12, 0.15, 0.12 },
                PowerSpec = new PowerSpecInfo { SpecType = PowerSpecInfo.TypeEnum.Peak, PartOfPump = 0.1 } });
            var specFile = Path.Combine(folder, "Spec.json");
            // The file is written before LocalSpecFile is set, because the setter reads it at once
            // and a missing file would leave the local spec empty.
            File.WriteAllText(specFile, JsonConvert.SerializeObject(spec, Formatting.Indented));
            // An empty SpecUrl skips the download, so only this file is used.
            var curves = new SpecificationCurves { SpecUrl = "", LocalSpecFile = specFile };
            // _GetSpecCurves makes each spec point the part of pump times pump power in mW. SIG at
            // 1400 nm gets 0.15 × 2 × 1000 = 300 mW, and IDL at 2100 nm gets 0.1 × 2 × 1000 = 200
            // mW.
            var specData = curves.GetSpecCurves(back.SpecificationsModelName, back.PumpData.PumpPowerW, back.PumpData.RepetitionRateKHz);
            var found = 0;
            foreach (var interaction in back.Interactions)
            {
                var match = curves.FindMatchingInteractionSpec(interaction.Info.Type, interaction.GivenName, specData);
                // An interaction counts as found only when the matched spec curve carries its own
                // given name.
                found += match.Item1.GivenName == interaction.GivenName ? 1 : 0;
                Console.WriteLine("spec {0} -> {1}: {2}; lower bound {3}", interaction.GivenName, match.Item1.GivenName, string.Join(", ", match.Item1.Points.Select(p => p.Wavelength + " nm " + p.Power + " mW")),
                    match.Item2.Points.Count == 0 ? "none" : string.Join(", ", match.Item2.Points.Select(p => p.Power + " mW")));
            }
            // Exit code 0 needs two interactions back from JSON and from the PNG, seven TSV lines,
            // and both interactions matched.
            return back.Interactions.Count == 2 && rows.Length == 7 && fromPng.Interactions.Count == 2 && found == 2 ? 0 : 1;
        }
    }
}
