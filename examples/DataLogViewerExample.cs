/*
 * Exercises the DataLogViewer pieces end to end in one folder. A tab-separated .dat file written
 * by hand is read with DataReader, and seven single-value transformers are each fed the same four
 * samples. An AveragingDataLogger then writes its own file from nine samples, which is read back.
 * DataLogJoinerViewModel joins that file with the hand-made one. The exit code is 0 only when the
 * joined first series has one point more than the two logs' first series together, otherwise 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DataLogViewer;

namespace Examples
{
    /// <summary>
    /// Writes a .dat log by hand and reads it with DataReader, runs the data transformers, lets an
    /// AveragingDataLogger write a second log, reads it back and joins both logs. Argument: the
    /// working folder (default: a new temporary folder).
    /// </summary>
    internal static class DataLogViewerExample
    {
        public static int Run(string[] args)
        {
            // A folder argument is used as is, otherwise a new, uniquely named temporary folder is
            // created; nothing is deleted afterwards.
            var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "DataLogViewerExample_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            // Start time in Unix milliseconds, the base of each row's UnixTimeMs column; start is
            // UTC, so no zone offset enters the difference.
            long startMs = (long)(start - new DateTime(1970, 1, 1)).TotalMilliseconds;

            // 1. A log made by hand, read by DataReader.
            var handMade = Path.Combine(folder, "handMade.dat");
            // Rows hold local time, Unix ms, seconds since start and the two values; row b carries
            // '#' text in place of values, and the two '#' lines stand alone, to fill the header,
            // loose and timed comments printed below.
            File.WriteAllLines(handMade, new[]
            {
                "LocalTime\tUnixTimeMs\tSecondsSinceFileStart\tPower\tTemperature",
                "#device: example",
                "a\t" + startMs + "\t0\t1.5\t20",
                "b\t" + (startMs + 1000) + "\t1\t#laser on",
                "c\t" + (startMs + 2000) + "\t2\t2.5\t21",
                "#loose comment",
                "d\t" + (startMs + 3000) + "\t3\t3.5\t22",
            });
            var read = new DataReader().readWholeFile(handMade);
            Console.WriteLine("Read " + handMade + ": format ok " + read.FileFormatOk + ", " + read.MinDateTime.ToString("o") + " .. " + read.MaxDateTime.ToString("o"));
            foreach (var series in read.Values)
            {
                Console.WriteLine("  " + series.SeriesName + ": " + string.Join(", ", series.YValues.Select(x => x.ToString(CultureInfo.InvariantCulture))));
            }
            Console.WriteLine("  header: " + string.Join("|", read.AdditionalHeaderLines) + "; loose: " + string.Join("|", read.LooseComments)
                + "; timed: " + string.Join("|", read.TimedComments.Select(x => x.Item1.ToString("HH:mm:ss") + " " + x.Item2)));

            // 2. Transformers over 1, 2, 3, 4 at one-second steps.
            var transformers = new List<Tuple<string, ISingleValueDataTransfomer>>
            {
                Tuple.Create("average", (ISingleValueDataTransfomer)new SingleValueAveragingDataTransformer()),
                Tuple.Create("std-dev", (ISingleValueDataTransfomer)new SingleValueStandardDeviationDataTransformer()),
                Tuple.Create("last value", (ISingleValueDataTransfomer)new SingleValueLastValueDataTransformer()),
                Tuple.Create("average of last 2", (ISingleValueDataTransfomer)new SingleValueAverageFixedSizeBufferDataTransformer(2)),
                Tuple.Create("std-dev of last 2", (ISingleValueDataTransfomer)new SingleValueStandardDeviationFixedSizeBufferDataTransformer(2)),
                Tuple.Create("average over 2 s", (ISingleValueDataTransfomer)new SingleValueAverageTimeWindowDataTransformer(TimeSpan.FromSeconds(2))),
                Tuple.Create("std-dev over 2 s", (ISingleValueDataTransfomer)new SingleValueStandardDeviationTimeWindowDataTransformer(TimeSpan.FromSeconds(2))),
            };
            foreach (var t in transformers)
            {
                // Each transformer is its own instance, so it sees only its own four samples:
                // values 1 to 4 stamped start + 1 s to start + 4 s.
                for (int i = 1; i <= 4; i++)
                {
                    t.Item2.PutData(start.AddSeconds(i), i);
                }
                Console.WriteLine("Transformer " + t.Item1 + " of 1,2,3,4: " + t.Item2.GetData().ToString(CultureInfo.InvariantCulture));
            }

            // 3. An averaging logger (2 s windows) fed every 500 ms, read back.
            var logger = new AveragingDataLogger(folder, "Example", "A1", TimeSpan.FromSeconds(2), new List<string> { "Power", "Temperature" });
            // Prints e.value each time the logger raises outputFileChanged.
            logger.outputFileChanged += (s, e) => Console.WriteLine("Logger writes " + e.value);
            // Ten minutes after the hand-made rows, so the logger's times all come after them.
            var loggerStart = start.AddMinutes(10);
            // Nine samples, i = 0 to 8, 500 ms apart and spanning 4 s; Power gets i and
            // Temperature 30 + i, in the column order given to the logger.
            for (int i = 0; i <= 8; i++)
            {
                logger.newDataArrived(loggerStart.AddMilliseconds(500 * i), new double[] { i, 30 + i });
            }
            // Reads the file the logger is writing now, without closing the logger first.
            var logged = new DataReader().readWholeFile(logger.CurrentFile);
            // Pairs the Power and Temperature series by index, taking the point count from the
            // first series.
            Console.WriteLine("Averaging log read back: " + string.Join("; ", Enumerable.Range(0, logged.Values[0].Count).Select(i =>
                logged.Values[0].XValues[i].ToString("HH:mm:ss.fff") + " " + logged.Values[0].YValues[i].ToString(CultureInfo.InvariantCulture) + " " + logged.Values[1].YValues[i].ToString(CultureInfo.InvariantCulture))));

            // 4. Join the two logs (the later one first in the list).
            var joiner = new DataLogJoinerViewModel();
            joiner.AddFile(logger.CurrentFile);
            joiner.AddFile(handMade);
            var joined = Path.Combine(folder, "joined.dat");
            // The hand-made log is added after the logger's file, although its rows are earlier.
            joiner.JoinFiles(joined);
            var joinedRead = new DataReader().readWholeFile(joined);
            Console.WriteLine("Joined " + joined + ": " + string.Join(", ", joinedRead.Values[0].YValues.Select(x => x.ToString(CultureInfo.InvariantCulture))));
            // Expects the joined count to be the sum of both first series plus exactly one point;
            // any other count gives 1.
            return joinedRead.Values[0].Count == read.Values[0].Count + 1 + logged.Values[0].Count ? 0 : 1;
        }
    }
}
