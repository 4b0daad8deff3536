/*
 * Exercises the SyviMex loggers end to end in one folder: a 1D handler, a 2D handler, a 4D logger
 * and a PNG logger each write for device "Device1" at one shared timestamp. Every file under the
 * folder is then printed, text logs line by line and .lz4 files decoded back into a Measurement4D.
 * Next, three past-month folders are planted and OldLogsCleaner runs, first as a dry run and then
 * for real. The exit code depends on how many entries the cleanup deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MessagePack;
using SyviMex;

namespace Examples
{
    /// <summary>
    /// Writes 1D, 2D, 4D and PNG logs into a folder (argument 1, default a temp folder removed at the end), prints
    /// the files and lines written, then runs the old-log cleaner on past-month folders made there.
    /// </summary>
    internal static class SyviMexExample
    {
        public static int Run(string[] args)
        {
            // The "N" format gives 32 hex digits without hyphens, so each run without an argument
            // gets its own fresh folder.
            string root = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "SyviMexExample_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Console.WriteLine("logs root: " + root);
            DateTime now = DateTime.Now;

            var handler = new SylosLogHandler(root, "Device1");
            handler.LogMeasurementMaybeNewDataType("Temperature", now, 23.45);
            handler.LogMeasurementMaybeNewDataType("Temperature", now.AddSeconds(1), 23.5);
            handler.LogMeasurementReferencePointMaybeNewDataType("Temperature", now, 20);
            handler.Dispose();

            var handler2D = new SylosLogHandler2D(root, "Device1", new[] { "Spectrum" });
            handler2D.logMeasurement("Spectrum", now, new[] { 800.0, 801.5 }, new[] { 0.1, 0.25 });
            handler2D.Dispose();

            var measurement = new Measurement4D(now) { Data = new double[,] { { 1, 2, 3 }, { 4, 5, 6 } }, XStep = 0.5 };
            new SyviMexLogger4D(root, "Device1", "Beam").LogMeasurement(measurement);

            string png = Path.Combine(root, "snapshot.png");
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
            new SyviMexLoggerPNG(root, "Device1", "Camera").LogMeasurementPNG(now, png);
            // The source snapshot is removed after logging, so the listing below shows only what
            // the PNG logger wrote.
            File.Delete(png);

            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f))
            {
                // Drops the root and its separator, so paths print relative to the logs folder.
                Console.WriteLine(file.Substring(root.Length + 1));
                if (file.EndsWith(".txt") || file.EndsWith(".txt2D"))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        Console.WriteLine("    " + line);
                    }
                }
                else if (file.EndsWith(".lz4"))
                {
                    // Reads the 4D log back with MessagePack's LZ4 serializer, showing that the
                    // array shape and XStep survive the round trip.
                    var read = LZ4MessagePackSerializer.Deserialize<Measurement4D>(File.ReadAllBytes(file));
                    Console.WriteLine("    4D data {0}x{1}, XStep {2}, valid {3}", read.Data.GetLength(0), read.Data.GetLength(1), read.XStep, read.IsValid);
                }
            }

            // Past months to clean: the cleaner must take the oldest first and keep this month.
            foreach (string month in new[] { "2021-05", "2020-11", "2022-01" })
            {
                Directory.CreateDirectory(Path.Combine(root, "Device1", month, "01"));
                // Each planted folder gets one small file, so the cleaner has content to size and
                // delete.
                File.WriteAllText(Path.Combine(root, "Device1", month, "01", "Temperature.txt"), "old log");
            }
            var cleaner = new OldLogsCleaner(root);
            foreach (var f in cleaner.MakeDryRun(1e9, CancellationToken.None))
            {
                // The size is printed in exponent form because a few bytes expressed in GB would
                // round to zero.
                Console.WriteLine("dry run would delete {0} ({1:yyyy-MM}, {2:E3} GB)", f.Path.Substring(root.Length + 1), f.Date, f.SizeInGB);
            }
            var deleted = cleaner.RunCleanup(1e9, CancellationToken.None);
            foreach (var f in deleted)
            {
                Console.WriteLine("deleted {0}", f.Path.Substring(root.Length + 1));
            }
            Console.WriteLine("left: " + string.Join(", ", Directory.GetDirectories(Path.Combine(root, "Device1")).Select(Path.GetFileName).OrderBy(n => n)));
            // Only the generated temp folder is deleted; a folder passed as an argument is kept
            // for inspection.
            if (args.Length == 0)
            {
                Directory.Delete(root, true);
            }
            // Success means exactly three deletions, matching the three month folders planted
            // above.
            return deleted.Count == 3 ? 0 : 1;
        }
    }
}
