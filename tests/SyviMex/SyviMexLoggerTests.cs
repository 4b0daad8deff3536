/*
 * Tests the SyviMex loggers and the old log cleaner, all writing under a unique temp root. The
 * text loggers write one file per data type and day for scalar and 2D values. The 4D and PNG
 * loggers write one file per second into their own subfolders. Every logger places files under
 * root/device/yyyy-MM/dd, which DayFolder rebuilds. Dispose deletes the root only if it exists,
 * because some tests never create it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MessagePack;
using SyviMex;
using Xunit;

namespace Mint.Tests.SyviMexLoggers
{
    public class SyviMexLoggerTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "SyviMexTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The 9 ms part makes the millisecond field show as ".009" in the expected lines.
        /// </summary>
        private readonly DateTime time = new DateTime(2023, 4, 5, 6, 7, 8, 9);

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private string DayFolder(DateTime day)
        {
            return Path.Combine(root, "Dev", day.ToString("yyyy-MM"), day.ToString("dd"));
        }

        [Fact]
        public void HandlerWritesOneFilePerTypeAndDayInTheLineFormat()
        {
            var handler = new SylosLogHandler(root, "Dev");
            // Logging a type not seen before returns 0 and registers it. The value 12.345 is
            // written in scientific form with 12 decimals and a three-digit exponent, as
            // 1.234500000000E+001.
            Assert.Equal(0, handler.LogMeasurementMaybeNewDataType("Temp", time, 12.345));
            // Reference points go to a separate Temp__Reference.txt file.
            handler.LogMeasurementReferencePointMaybeNewDataType("Temp", time, -1);
            // A value one day later lands in the next day's folder, which is why that file has a
            // single line.
            handler.logMeasurement("Temp", time.AddDays(1), 2);
            // The NaN value is not written, since Temp.txt holds only two lines.
            handler.logMeasurement("Temp", time, double.NaN);
            // logMeasurements takes values without type names. The single value ends up in
            // Temp.txt, the only type registered so far.
            handler.logMeasurements(time.AddSeconds(1), new[] { 3.0 });
            // The handler is disposed before the files are read.
            handler.Dispose();

            Assert.Equal(new[] { "2023-04-05 06:07:08.009,0D,1.234500000000E+001", "2023-04-05 06:07:09.009,0D,3.000000000000E+000" },
                File.ReadAllLines(Path.Combine(DayFolder(time), "Temp.txt")));
            Assert.Equal(new[] { "2023-04-05 06:07:08.009,0D,-1.000000000000E+000" }, File.ReadAllLines(Path.Combine(DayFolder(time), "Temp__Reference.txt")));
            Assert.Single(File.ReadAllLines(Path.Combine(DayFolder(time.AddDays(1)), "Temp.txt")));
        }

        [Fact]
        public void UnknownTypesAndTooManyValuesAreRejected()
        {
            // Passing the type list fixes the allowed types to "A". An unknown name then throws,
            // and so does an array longer than the one registered type.
            var handler = new SylosLogHandler(root, "Dev", new[] { "A" });
            Assert.Throws<ArgumentOutOfRangeException>(() => handler.logMeasurement("B", time, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => handler.logMeasurementReferencePoint("B", time, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => handler.logMeasurements(time, new[] { 1.0, 2.0 }));
            handler.Dispose();
        }

        [Fact]
        public void Logger2DWritesPairsAndRejectsUnequalArrays()
        {
            var handler = new SylosLogHandler2D(root, "Dev", new[] { "Spec" });
            // Each x/y pair is written as "(x;y)" in short number form, unlike the scientific form
            // of 0D lines.
            handler.logMeasurement("Spec", time, new[] { 1.5, 3 }, new[] { 2.0, 4 });
            // X and Y arrays of unequal length throw an ArgumentException instead of writing a
            // line.
            Assert.Throws<ArgumentException>(() => handler.logMeasurement("Spec", time, new[] { 1.0 }, new double[0]));
            handler.Dispose();

            Assert.Equal(new[] { "2023-04-05 06:07:08.009,2D,(1.5;2),(3;4)" }, File.ReadAllLines(Path.Combine(DayFolder(time), "Spec.txt2D")));
        }

        [Fact]
        public void Logger4DWritesLz4MessagePackPerSecond()
        {
            // A 3x2 data grid plus a YStep makes up the content the 4D file must preserve.
            var measurement = new Measurement4D(time) { Data = new double[,] { { 1, 2 }, { 3, 4 }, { 5, 6 } }, YStep = 0.25 };

            Assert.Equal(0, new SyviMexLogger4D(root, "Dev", "Beam").LogMeasurement(measurement));

            // The file name is the time as HH-mm-ss inside a Beam_4D folder, so there is one file
            // per second. It is read back with the LZ4 MessagePack serializer.
            var read = LZ4MessagePackSerializer.Deserialize<Measurement4D>(File.ReadAllBytes(Path.Combine(DayFolder(time), "Beam_4D", "06-07-08.lz4")));
            Assert.Equal(measurement.Data, read.Data);
            Assert.Equal(0.25, read.YStep);
            Assert.True(read.IsValid);
        }

        [Fact]
        public void LoggerPngCopiesTheSnapshotAndRejectsMissingFiles()
        {
            Directory.CreateDirectory(root);
            string source = Path.Combine(root, "shot.png");
            // Only four signature bytes are written, which is enough because the logger copies the
            // bytes unchanged.
            File.WriteAllBytes(source, new byte[] { 137, 80, 78, 71 });
            var logger = new SyviMexLoggerPNG(root, "Dev", "Cam");

            Assert.Equal(0, logger.LogMeasurementPNG(time, source));

            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(DayFolder(time), "Cam_PNG", "06-07-08.png")));
            // A missing source throws FileNotFoundException rather than returning a status code.
            Assert.Throws<FileNotFoundException>(() => logger.LogMeasurementPNG(time, Path.Combine(root, "none.png")));
        }

        [Fact]
        public void CleanerListsPastMonthsOldestFirstAndDeletesOnlyWhatIsNeeded()
        {
            // A folder for the current month must never be offered for cleanup.
            string thisMonth = DateTime.Now.ToString("yyyy-MM");
            // Besides past months under A and B, the set includes the current month, an impossible
            // month 13 and a non-date folder, and none of these three may be listed.
            foreach (string folder in new[] { "A/2022-03", "B/2021-07", "A/2021-09", "A/" + thisMonth, "A/2023-13", "B/misc" })
            {
                Directory.CreateDirectory(Path.Combine(root, folder));
                // A sparse file: counted as 1 GiB by the cleaner without taking disk space.
                using (var f = File.Create(Path.Combine(root, folder, "log.txt")))
                {
                    f.SetLength(1L << 30);
                }
            }
            var cleaner = new OldLogsCleaner(root);

            // A threshold of 1e12 GB lists every candidate, oldest first across devices, without
            // deleting anything, as the Directory.Exists check confirms.
            var dry = cleaner.MakeDryRun(1e12, CancellationToken.None);
            Assert.Equal(new[] { "B/2021-07", "A/2021-09", "A/2022-03" }, dry.Select(d => d.Path.Substring(root.Length + 1).Replace('\\', '/')));
            Assert.True(dry.All(d => Math.Abs(d.SizeInGB - 1) < 1e-9 && Directory.Exists(d.Path)));

            // Half a GiB short of the minimum: the oldest month alone covers it.
            DriveInfo drive = DriveInfo.GetDrives().First(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable) && root.StartsWith(d.RootDirectory.FullName));
            // The test files are sparse, so deleting one frees almost no real space. Stopping
            // after one folder therefore shows that the cleaner counts each folder's measured 1
            // GiB toward the shortfall.
            var deleted = cleaner.RunCleanup(drive.AvailableFreeSpace / Math.Pow(1024, 3) + 0.5, CancellationToken.None);

            Assert.Equal(Path.Combine(root, "B", "2021-07"), deleted.Single().Path);
            Assert.False(Directory.Exists(Path.Combine(root, "B", "2021-07")));
            // The next-oldest month survives, so deletion stops as soon as the shortfall is
            // covered.
            Assert.True(Directory.Exists(Path.Combine(root, "A", "2021-09")));
        }
    }
}
