using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;

namespace DataLogViewer
{
    /// <summary>
    /// Writes measurements to a tab-separated .dat file in the layout DataReader reads: a header
    /// line "LocalTime, UnixTimeMs, SecondsSinceFileStart, names...", then one row per result of
    /// the data transformer. Each row is appended and the file closed again, so the file can be
    /// read or copied at any time.
    /// </summary>
    public class dataLogger : IOutputFileNotifier
    {
        private static readonly DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        private readonly object fileLock = new object();
        private readonly List<string> names;
        private DateTime fileStart;

        public event stringEventHandler outputFileChanged;

        public IFileNameGenerator FileNameGenerator { get; }

        public IDataTransformer DataTransformer { get; }

        /// <summary>
        /// The file rows go to; null until the first file is started.
        /// </summary>
        public string CurrentFile { get; private set; }

        public dataLogger(IFileNameGenerator fileNameGenerator, IDataTransformer dataTransformer, List<string> namesOfParametersToLog)
        {
            FileNameGenerator = fileNameGenerator;
            DataTransformer = dataTransformer;
            names = namesOfParametersToLog;
        }

        /// <summary>
        /// Moves on to the file the generator names, as a continuation of the current one unless
        /// clearAll is set; clearAll also drops the values the transformer holds. An existing file
        /// is appended to, a new one gets the header. outputFileChanged then reports the path.
        /// </summary>
        public void startNewFile(bool clearAll)
        {
            string file;
            lock (fileLock)
            {
                if (clearAll)
                {
                    DataTransformer.ResetData();
                }
                file = FileNameGenerator.GenerateFileName(CurrentFile != null, CurrentFile != null && !clearAll, CurrentFile);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                if (!File.Exists(file) || new FileInfo(file).Length == 0)
                {
                    File.WriteAllText(file, string.Join("\t", new[] { "LocalTime", "UnixTimeMs", "SecondsSinceFileStart" }.Concat(names)) + Environment.NewLine);
                }
                CurrentFile = file;
                fileStart = DateTime.MinValue;
            }
            Log.Information("Data log file {File}", file);
            outputFileChanged?.Invoke(this, new stringEventArgs(file));
        }

        /// <summary>
        /// Hands the values to the transformer and writes a row when it returns a result, stamped
        /// with this time stamp. Starts the first file if none is open. Local times are stored as
        /// UTC; other times are stored as given, so rows read back by DataReader keep their time.
        /// </summary>
        public void newDataArrived(DateTime timestamp, double[] data)
        {
            if (CurrentFile == null)
            {
                startNewFile(false);
            }
            lock (fileLock)
            {
                var values = DataTransformer.PutDataAndGetIfReady(timestamp, data);
                if (values == null)
                {
                    return;
                }
                var time = timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp;
                if (fileStart == DateTime.MinValue)
                {
                    fileStart = time;
                }
                var row = new[]
                {
                    time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    ((time.Ticks - unixStart.Ticks) / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture),
                    (time - fileStart).TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                }.Concat(values.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
                File.AppendAllText(CurrentFile, string.Join("\t", row) + Environment.NewLine);
            }
        }
    }
}
