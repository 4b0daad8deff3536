/*
 * Exercises the EvmeViaSoftware helpers in one pass and prints the results. It writes XML
 * configuration parameters, saves them, clears the in-memory list and reloads it from the file. It
 * logs through three loggers and round-trips a model with SaveService. It then runs numeric,
 * statistics, boolean-parser and CRC helpers on small fixed inputs. AppConfiguration is static, so
 * the company and app names must be set before InitializeApplicationFolders, and every later step
 * depends on the folders that call sets up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeVia.Software;

namespace Examples
{
    /// <summary>
    /// 010 EvmeViaSoftware helpers: XML app configuration, loggers, save service, numeric and statistics
    /// tools, boolean parser and CRC. Argument: a folder for the company data (default: a new temp folder).
    /// </summary>
    internal static class SoftwareExample
    {
        /// <summary>
        /// Only members marked SavedParameter are meant to be stored by SaveService.
        /// </summary>
        public class LaserSettings
        {
            [SavedParameter] public double Power { get; set; }
            [SavedParameter] public List<string> Presets { get; set; }
        }

        public class DeviceModel
        {
            [SavedParameter] public int Divider { get; set; }
            [SavedParameter] public DayOfWeek ServiceDay { get; set; }
            [SavedParameter] public List<double> Wavelengths { get; set; }
            /// <summary>
            /// Laser itself has no attribute; its own members carry SavedParameter, and loading is
            /// checked by printing Power and Presets.
            /// </summary>
            public LaserSettings Laser { get; set; } = new LaserSettings();
        }

        public static int Run(string[] args)
        {
            // CommonDocuments is "" under Mono; an absolute company folder keeps all files in one place.
            AppConfiguration.CompanyName = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "SoftwareExample-" + Guid.NewGuid().ToString("N"));
            AppConfiguration.AppName = "SoftwareExample";
            AppConfiguration.InitializeApplicationFolders();

            AppConfiguration.SetParameterAsDouble("Laser", "Wavelength", 800.5);
            AppConfiguration.SetParameterAsInt("Laser", "Divider", 4);
            AppConfiguration.SetParameterAsBool("Shutter", "OpenOnStart", true);
            // The last argument lists the allowed values; it shows up as "from Auto/Manual" in the
            // listing below.
            AppConfiguration.SetParameterAsString("Shutter", "Mode", "Auto", new[] { "Auto", "Manual" });
            AppConfiguration.SaveCurrentConfigurationToFile();
            // Clearing the in-memory list before InitializeConfigFile means the entries listed
            // next are whatever that call fills in.
            AppConfiguration.CurrentConfigurationAsList.Clear();
            AppConfiguration.InitializeConfigFile();
            Console.WriteLine($"config file: {AppConfiguration.DefaultConfigFile} (initialized: {AppConfiguration.IsConfigFileInitialized})");
            foreach (var e in AppConfiguration.CurrentConfigurationAsList)
            {
                Console.WriteLine($"  [{e.Section}] {e.Parameter} = {e.Value} ({e.Type}{(e.ChooseFrom == null ? "" : ", from " + string.Join("/", e.ChooseFrom))})");
            }
            // Missing parameters fall back to the given default, so the last value prints -1.
            Console.WriteLine($"wavelength {AppConfiguration.GetParameterAsDoubleOrDefault("Laser", "Wavelength", 0)}, divider {AppConfiguration.GetParameterAsIntOrDefault("Laser", "Divider", 0)}, open {AppConfiguration.GetParameterAsBoolOrDefault("Shutter", "OpenOnStart", false)}, missing -> {AppConfiguration.GetParameterAsDoubleOrDefault("Laser", "Missing", -1)}");

            new InstanceLogger().LogEvent("example event");
            string localLog = Path.Combine(AppConfiguration.ApplicationDataFolder, "local.log");
            new LocalLogger(localLog).LogEvent("local event");
            new ConsoleLogger("console> ").LogEvent("console event");
            // The event log is read twice, once to count its lines and once for its last line.
            Console.WriteLine($"event log {Path.GetFileName(AppConfiguration.ApplicationEventLogFile)}: {File.ReadAllLines(AppConfiguration.ApplicationEventLogFile).Length} lines, last: {File.ReadAllLines(AppConfiguration.ApplicationEventLogFile).Last()}");
            Console.WriteLine($"local log: {File.ReadAllText(localLog).Trim()}");

            var model = new DeviceModel { Divider = 7, ServiceDay = DayOfWeek.Friday, Wavelengths = new List<double> { 515, 1030 } };
            model.Laser.Power = 2.5;
            model.Laser.Presets = new List<string> { "Low", "High" };
            var saver = new SaveService(model, typeof(DeviceModel), "device.txt", new InstanceLogger(), "Device");
            saver.Save();
            var loaded = new DeviceModel();
            // A second SaveService loads into a fresh model; ok is Load's result, and the printout
            // shows which values came back.
            bool ok = new SaveService(loaded, typeof(DeviceModel), "device.txt", new InstanceLogger(), "Device").Load();
            Console.WriteLine($"save service {saver.FilePath}: loaded {ok}, divider {loaded.Divider}, day {loaded.ServiceDay}, wavelengths {string.Join(",", loaded.Wavelengths)}, power {loaded.Laser.Power}, presets {string.Join(",", loaded.Laser.Presets)}");

            double[] x = NumericTools.GenerateLinearSpace(0m, 0.5m, 3m);
            NumericTools.GenerateUniformHistogram(new[] { 0.2, 0.7, 1.1, 1.4, 2.9 }, x, out int[] hist);
            // Over the interior windows, median filtering [1, 9, 2, 3, 4] with width 3 gives 2, 3
            // and 3; the 9 is removed.
            NumericTools.MedianFilter(new double[] { 1, 9, 2, 3, 4 }, out double[] median, 3);
            NumericTools.RuningAverageFilter(new double[] { 1, 2, 3, 4 }, out double[] average, 2);
            Console.WriteLine($"linear space {string.Join(",", x)}; histogram {string.Join(",", hist)}; median {string.Join(",", median)}; running average {string.Join(",", average)}");
            // Expected values: interpolation at 1.5 between (1, 10) and (2, 40) gives 25; a
            // normalized Gauss at 1 σ is about 0.242; 1 + 2·2 + 3·4 = 17.
            Console.WriteLine($"interpolate(1.5) {NumericTools.InterpolateLinear(new double[] { 0, 1, 2 }, new double[] { 0, 10, 40 }, 1.5)}, gauss(1;0,1) {NumericTools.Gauss(1, 0, 1):F3}, polynomial 1+2x+3x^2 at 2 = {NumericTools.GetPolynomialValue(new double[] { 1, 2, 3 }, 2)}");

            double[] data = { 5, 1, 4, 1, 3, 9, 2, 6, 5, 3 };
            // NRMSD with MeanFirst: the RMSD of the differences (2, -2) is 2, and dividing by the
            // mean of the first array (50) gives 0.04.
            Console.WriteLine($"percentiles 10/50/90%: {string.Join(",", StatisticsTools.GetPercentiles(new[] { 0.1, 0.5, 0.9 }, data))}; NRMSD(mean) {StatisticsTools.GetNRMSD(new double[] { 50, 50 }, new double[] { 48, 52 }, StatisticsTools.NRMSDNormalizationMode.MeanFirst)}");
            // quickSort sorts the array in place, giving 1,1,2,3,3,4,5,5,6,9.
            StatisticsTools.quickSort(data, 0, data.Length - 1);
            Console.WriteLine($"quickSort: {string.Join(",", data)}");

            var parser = new StringBooleanParser();
            // The first two should parse to True under either precedence; "MAYBE" is not a known
            // token and "(TRUE" is unbalanced, so those two are expected to be rejected.
            foreach (var expression in new[] { "NOT FALSE AND (TRUE OR FALSE)", "TRUE AND FALSE OR TRUE", "TRUE AND MAYBE", "(TRUE" })
            {
                Console.WriteLine($"parse \"{expression}\": {(parser.TryParse(expression, out bool result) ? result.ToString() : "rejected")}");
            }

            byte[] frame = { 0x06, 0x01, 0x00, 0x00, 0x11, 0x22, 0x33, 0x44 };
            // The frame is changed in place; the printout after this call shows the added CRC.
            BinaryTools.PrepareCyvotraCanFrame(frame);
            Console.WriteLine($"CAN frame with CRC: {BitConverter.ToString(frame)}; CRC-8/0x31 of BE-EF 0x{Converters.GetCrc8(new byte[] { 0xBE, 0xEF }, 2):X2}; bytes 01-02 as int {Converters.BytesArrayToInt(new byte[] { 1, 2 })}");
            return 0;
        }
    }
}
