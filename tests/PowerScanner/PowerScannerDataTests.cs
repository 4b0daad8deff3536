/*
 * Tests how power scanner measurement data moves between formats. A one-interaction measurement is
 * round-tripped through JSON, exported as TSV tables, and stored in a PNG chunk next to
 * reflectance data. A last test checks that reflectance curves plot into a PNG through gnuplot.
 * xUnit creates a new instance for each test, so each test gets its own temp folder from the
 * constructor, and Dispose removes it.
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
using Xunit;

namespace Mint.Tests.PowerScanner
{
    public class PowerScannerDataTests : IDisposable
    {
        /// <summary>
        /// A 1x1 pixel PNG image.
        /// </summary>
        private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so parallel runs never share a
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mint-tests-" + Guid.NewGuid().ToString("N"));

        public PowerScannerDataTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The delete is recursive because the tests leave files in the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds the shared fixture: one SIG interaction with two wavelengths, only one of which
        /// gets a power and background. Its device wrapper shares the same Points list.
        /// </summary>
        private static AllInteractionsPowerData Measured()
        {
            var data = new AllInteractionsPowerData { DeviceSN = "DEMO-1" };
            var signal = new OneInteractionData(new BasicInteractionInfo { Type = "SIG" });
            // The wavelengths go in descending order, yet the assertions expect Points[0] to be
            // the 1200 point, so the list ends up ascending.
            signal.AddPoints(new[] { 1300.0, 1200.0 });
            signal.Points[0].Power = 100.123;
            signal.Points[0].BackgroundPower = 0.5;
            // MeasurementPoints is the same list as signal.Points, so the PM-7 device columns show
            // exactly these points.
            signal.PowerDevices.Add(new PowerDeviceWrapper("PM-7") { MeasurementPoints = signal.Points });
            data.Interactions.Add(signal);
            return data;
        }

        [Fact]
        public void MeasurementDataRoundTripsThroughJsonAndExportsAsTsv()
        {
            var data = Measured();

            var back = JsonConvert.DeserializeObject<AllInteractionsPowerData>(JsonConvert.SerializeObject(data));
            var tsv = TSVHelper.InteractionDataToTsv(data.Interactions[0]);

            // The default file name is built from DeviceSN plus a fixed suffix.
            Assert.Equal("DEMO-1_powerMeasurements.json", back.DefaultSerializationFileName);
            Assert.Equal(new[] { 1200.0, 1300.0 }, back.Interactions.Single().Points.Select(x => x.Wavelength));
            Assert.Equal(100.123, back.Interactions[0].Points[0].Power);
            // Each data row holds the wavelength, then the power rounded to two decimals (100.123
            // becomes 100.12), then the background, then the net value 100.12 - 0.5 = 99.62. The
            // 1300 point has no power, so its power and net cells are blank and its background
            // shows 0.
            Assert.Equal(new[] { "\tSIG\tSIG\tSIG", "PM-7\t\t\t", "1200\t100.12\t0.5\t99.62", "1300\t\t0\t" }, tsv.Skip(2));
        }

        [Fact]
        public void TwoInteractionsShareOneTsvTableInAlignedColumns()
        {
            var data = Measured();
            var idler = new OneInteractionData(new BasicInteractionInfo { Type = "IDL" });
            idler.AddPoints(new[] { 2000.0 });
            idler.Points[0].Power = 50;
            idler.PowerDevices.Add(new PowerDeviceWrapper("PM-8") { MeasurementPoints = idler.Points });
            // Inserting at index 0 puts the idler block first, in columns 1 to 4.
            data.Interactions.Insert(0, idler);

            // The output is split on Environment.NewLine, so the export uses the platform line
            // ending, and every row ends in a trailing tab.
            var rows = TSVHelper.AllInteractionsDataToTsv(data).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // The shorter idler block is padded with its four columns, so the signal stays in columns 5 to 8.
            Assert.Equal(new[] { "PM-8\t\t\t\tPM-7\t\t\t\t", "2000\t50\t0\t50\t1200\t100.12\t0.5\t99.62\t", "\t\t\t\t1300\t\t0\t\t" }, rows.Skip(3));
        }

        [Fact]
        public void PowerDataIsKeptInAChunkOfThePngBesideTheReflectanceAndReplacedOnSave()
        {
            var file = Path.Combine(folder, "plot.png");
            // Any valid PNG will do as the container for the data chunks.
            File.WriteAllBytes(file, Convert.FromBase64String(OnePixelPng));
            var helper = new DataInPNGChunkHelper();
            Assert.Null(helper.TryReadPowerDataDataFromPNGFile(file));
            // Reflectance data is written first so the last assertion can show that later power
            // writes leave it intact.
            helper.AddWSDataToPNGFile(file, new SingleWSMeasurementData { Reflectances = { new[] { 90.0 } } });

            helper.AddPowerDataDataToPNGFile(file, new AllInteractionsPowerData { DeviceSN = "OLD" });
            helper.AddPowerDataDataToPNGFile(file, Measured());
            // The length is recorded after one write of Measured(). A second identical write keeps
            // the same length, which shows the old power chunk is replaced rather than appended.
            // Reading back then gives DEMO-1, not OLD.
            var length = new FileInfo(file).Length;
            helper.AddPowerDataDataToPNGFile(file, Measured());

            Assert.Equal("DEMO-1", helper.TryReadPowerDataDataFromPNGFile(file).DeviceSN);
            Assert.Equal(length, new FileInfo(file).Length);
            Assert.Equal(90.0, helper.TryReadWSReflectanceDtaFromPNGFile(file).Reflectances[0][0]);
        }

        [Fact]
        public void ReflectanceIsPlottedByGnuplotIntoAPng()
        {
            var file = Path.Combine(folder, "ws.png");
            // There are four identical wavelength arrays, one for each reflectance curve, and the
            // second curve has a NaN gap.
            var wavelengths = Enumerable.Repeat(new[] { 1.0, 1.5, 2.0 }, 4).ToList();
            var reflectances = new List<double[]> { new[] { 90.0, 95, 90 }, new[] { 80.0, double.NaN, 85 }, new[] { 92.0, 96, 92 }, new[] { 82.0, 88, 86 } };

            new GnuPlotter(() => true).PlotWSReflectance(wavelengths, reflectances, new Gnuplot.PlotOptions { OutputFile = file, Width = 400, Height = 300 }, 1.2, 1.8);

            // Only the start of the PNG signature is checked, not the image content.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(file).Take(4));
        }
    }
}
