/*
 * Tests reading, reducing, writing and joining tab-separated data logs, each test in a fresh temp
 * folder. WriteLog and Row build files in the log format: a header of three fixed columns plus the
 * series names, and rows whose second column holds milliseconds since the Unix epoch. Files
 * written by AveragingDataLogger and DataLogJoinerViewModel are checked by reading them back with
 * DataReader, so the reader's own rules, such as keeping only the first point of a time, shape the
 * expected values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLogViewer;
using Xunit;

namespace Mint.Tests.DataLogViewer
{
    public class DataLogViewerTests : IDisposable
    {
        /// <summary>
        /// Reference time; every row is placed at a whole-second offset from it.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0);
        /// <summary>
        /// xUnit creates one instance per test, so the constructor and Dispose create and delete a
        /// separate folder around each test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DataLogViewerTests_" + Guid.NewGuid().ToString("N"));

        public DataLogViewerTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteLog(string name, string header, params string[] rows)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllLines(path, new[] { "T\tMs\tS\t" + header }.Concat(rows));
            return path;
        }

        private static string Row(int seconds, string values)
        {
            // A row reads "x", the epoch milliseconds, "0" and then the values; for example Row(1,
            // "2") lies 1000 ms after Row(0, ...).
            return "x\t" + (long)(Start.AddSeconds(seconds) - new DateTime(1970, 1, 1)).TotalMilliseconds + "\t0\t" + values;
        }

        [Fact]
        public void DataReader_ReadsValuesCommentsAndStopsAtBadRow()
        {
            // In order: "#head" before any data becomes a header line, "#on" in a timed row a
            // timed comment, "#loose" a loose comment; "9\t9" repeats time 1 s and is dropped, and
            // "bad" ends reading, so "4\t4" is never reached.
            var path = WriteLog("a.dat", "P\tQ", "#head", Row(0, "1.5\t2"), Row(1, "#on"), Row(1, "2.5\t3"), "#loose", Row(1, "9\t9"), Row(2, "bad\t1"), Row(3, "4\t4"));

            var result = new DataReader().readWholeFile(path);

            Assert.Equal(new[] { "P", "Q" }, result.Values.Select(x => x.SeriesName));
            Assert.Equal(new[] { 1.5, 2.5 }, result.Values[0].YValues);
            // MaxDateTime is 1 s because reading stopped before the rows at 2 s and 3 s.
            Assert.Equal(Start.AddSeconds(1), result.MaxDateTime);
            Assert.Equal(new[] { "head" }, result.AdditionalHeaderLines);
            Assert.Equal(new[] { "loose" }, result.LooseComments);
            Assert.Equal(Tuple.Create(Start.AddSeconds(1), "on"), result.TimedComments.Single());
            Assert.False(result.FileFormatOk);
            Assert.False(new DataReader().readWholeFile(Path.Combine(folder, "none.dat")).FileExists);
            // Line by line, unparsable rows are skipped and reading goes on to the last line.
            Assert.Equal(new[] { 1.5, 2.5, 9, 4 }, new DataReader().ReadFileLineByLine(path, 0).Select(x => x.Item2));
        }

        [Fact]
        public void Transformers_ReduceValues()
        {
            var averaging = new AveragingDataTransformer { TransformationTimeWindow = TimeSpan.FromSeconds(2) };
            // The first sample comes back at once, the one at 1 s gives nothing, and at 2 s the
            // window closes with the average of 2 and 4, which is 3.
            Assert.Equal(new[] { 1.0 }, averaging.PutDataAndGetIfReady(Start, new[] { 1.0 }));
            Assert.Null(averaging.PutDataAndGetIfReady(Start.AddSeconds(1), new[] { 2.0 }));
            Assert.Equal(new[] { 3.0 }, averaging.PutDataAndGetIfReady(Start.AddSeconds(2), new[] { 4.0 }));

            var std = new SingleValueStandardDeviationDataTransformer();
            var last = new SingleValueLastValueDataTransformer();
            var stdWindow = new SingleValueStandardDeviationTimeWindowDataTransformer(TimeSpan.FromSeconds(1));
            var avgBuffer = new SingleValueAverageFixedSizeBufferDataTransformer(2);
            foreach (var value in new[] { 2.0, 4.0, 6.0 })
            {
                foreach (var t in new ISingleValueDataTransfomer[] { std, last, stdWindow, avgBuffer })
                {
                    t.PutData(Start.AddSeconds(value), value);
                }
            }
            // Population deviation of 2, 4 and 6: mean 4, variance (4 + 0 + 4) / 3 = 8/3; a second
            // read gives NaN, so reading consumes the collected values.
            Assert.Equal(Math.Sqrt(8.0 / 3), std.GetData(), 9);
            Assert.True(double.IsNaN(std.GetData()));
            Assert.Equal(6.0, last.GetData());
            Assert.True(double.IsNaN(last.GetData()));
            // Samples carry times 2, 4 and 6 s, so the 1 s window holds only the last one and its
            // deviation is 0; the size-2 buffer averages 4 and 6 to 5.
            Assert.Equal(0.0, stdWindow.GetData());
            Assert.Equal(5.0, avgBuffer.GetData());
        }

        [Fact]
        public void AveragingDataLogger_WritesLogThatDataReaderReadsBack()
        {
            var logger = new AveragingDataLogger(folder, "Temp", "A1", TimeSpan.FromSeconds(1), new List<string> { "P", "Q" });
            string reported = null;
            logger.outputFileChanged += (s, e) => reported = e.value;
            for (int i = 0; i <= 4; i++)
            {
                // Five samples 500 ms apart over 2 s, with values i for P and 0.25 - i for Q.
                logger.newDataArrived(Start.AddMilliseconds(500 * i), new[] { i, -i + 0.25 });
            }

            var result = new DataReader().readWholeFile(reported);

            Assert.Matches(@"Temp\(A1\)_\d{4}-\d\d-\d\d-\d\d-\d\d\.dat$", reported);
            Assert.Equal(new[] { "P", "Q" }, result.Values.Select(x => x.SeriesName));
            Assert.Equal(new[] { Start, Start.AddSeconds(1), Start.AddSeconds(2) }, result.Values[0].XValues);
            // The first row is the lone sample at 0 s; each later second averages two samples,
            // e.g. (1 + 2) / 2 = 1.5 and (3 + 4) / 2 = 3.5, and for Q (-0.75 - 1.75) / 2 = -1.25.
            Assert.Equal(new[] { 0, 1.5, 3.5 }, result.Values[0].YValues);
            Assert.Equal(new[] { 0.25, -1.25, -3.25 }, result.Values[1].YValues);
        }

        [Fact]
        public void JoinFiles_SortsByStartAndMarksOrRemovesGaps()
        {
            var late = WriteLog("late.dat", "P", Row(100, "3"), Row(101, "4"));
            var early = WriteLog("early.dat", "P", Row(0, "1"), Row(1, "2"));
            var joiner = new DataLogJoinerViewModel();
            joiner.AddFile(late);
            // The late file is added first, so the join has to order the files by their start
            // times.
            joiner.AddFile(early);
            var output = Path.Combine(folder, "out.dat");

            joiner.JoinFiles(output);
            var joined = new DataReader().readWholeFile(output).Values[0];
            // A NaN row marks the gap, placed 1 ms after the early file's last point at 1 s.
            Assert.Equal(new[] { 1, 2, double.NaN, 3, 4 }, joined.YValues);
            Assert.Equal(Start.AddSeconds(1.001), joined.XValues[2]);

            // Without gaps the late file starts on the early file's last time, and the reader
            // keeps only the first point of a time.
            joiner.RemoveGapsInXAxis = true;
            joiner.JoinFiles(output);
            Assert.Equal(new[] { 0.0, 1, 2 }, new DataReader().readWholeFile(output).Values[0].XValues.Select(x => (x - Start).TotalSeconds));
        }

        [Fact]
        public void JoinFiles_RejectsTooFewFilesAndMismatchedHeaders()
        {
            var joiner = new DataLogJoinerViewModel();
            joiner.AddFile(WriteLog("p.dat", "P", Row(0, "1")));
            joiner.AddFile(Path.Combine(folder, "missing.dat"));
            // One readable file plus a missing one leaves too few files to join; adding q.dat
            // fixes the count, but its series Q does not match P.
            Assert.Throws<ArgumentException>(() => joiner.JoinFiles(Path.Combine(folder, "out.dat")));
            joiner.AddFile(WriteLog("q.dat", "Q", Row(5, "1")));
            Assert.Throws<ArgumentException>(() => joiner.JoinFiles(Path.Combine(folder, "out.dat")));
        }
    }
}
