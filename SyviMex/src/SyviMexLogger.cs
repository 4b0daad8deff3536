/*
 * Frees disk space by deleting old month log folders, and writes timestamped measurements to
 * per-day text files. OldLogsCleaner finds the drive that holds LogsRoot and works out how far its
 * free space falls short of a required amount. It then deletes month folders named year-month
 * under each device folder, oldest first, until that shortfall is covered; a dry run only measures
 * them. SyviMexLoggerAny builds paths of the form root/device/year-month/day/file and opens or
 * reopens its writer when the calendar day changes or a write has failed. The handler classes keep
 * two lists of loggers in step by index, one for measurements and one for reference points, and
 * route each value by data type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace SyviMex
{
    /// <summary>
    /// Picks month folders for deletion by age and stops as soon as enough space would be freed;
    /// the only state it keeps is the root path.
    /// </summary>
    public class OldLogsCleaner
    {
        public OldLogsCleaner(string logsRoot)
        {
            this.LogsRoot = logsRoot;
        }

        public string LogsRoot { get; }

        /// <summary>
        /// Deletes folders for real; each returned entry's SizeInGB is the space that was actually
        /// freed from it.
        /// </summary>
        public List<FolderInfo> RunCleanup(double minDriveFreeSpaceRequiredGB, System.Threading.CancellationToken cancel)
        {   
            return this._RunCleanup(minDriveFreeSpaceRequiredGB, false, cancel);
        }

        /// <summary>
        /// Deletes nothing; each returned entry carries the folder's full measured size, so the
        /// list shows what RunCleanup would remove.
        /// </summary>
        public List<FolderInfo> MakeDryRun(double minDriveFreeSpaceRequiredGB, System.Threading.CancellationToken cancel)
        {   
            return this._RunCleanup(minDriveFreeSpaceRequiredGB, true, cancel);
        }

        /// <summary>
        /// Example: required 10 GB with 7 GB free gives a shortfall of 3 GB; folders of 1.5, 1 and
        /// 2 GB sum to 4.5 GB after the third, and the loop stops there. If free space already
        /// exceeds the requirement, the disk is never touched.
        /// </summary>
        private List<FolderInfo> _RunCleanup(double minDriveFreeSpaceRequiredGB, bool dryRun, System.Threading.CancellationToken cancel)
        {
            var drives = DriveDumper.GetFixedandRemovableDrives();

            // The drive is matched by a case-sensitive string prefix of its root directory, and
            // the first matching drive in enumeration order wins.
            var drive = drives.FirstOrDefault(d => this.LogsRoot.StartsWith(d.RootDirectory));
            List<FolderInfo> dirsToRemove = new List<FolderInfo>();
            // if drive not found; return empty list
            if (drive == null) return dirsToRemove;

            // Both values are in GB, so the shortfall is in GB too.
            var need_space = minDriveFreeSpaceRequiredGB - drive.AvailableFreeSpaceGB;

            if (need_space < 0) return dirsToRemove;

            double freed_space = 0; 
            // Oldest month first; when several device folders share a month, sorting by path keeps
            // the order the same on every run.
            foreach (var d in this.EnumerateMonthFolders(cancel).OrderBy(d => d.Date).ThenBy(d => d.Path))
            {
                cancel.ThrowIfCancellationRequested();
                // Size is measured before deletion because the folder is gone afterwards.
                var size = this.GetDirSizeInGB(d.Path, cancel);

                double removed_size = 0;

                if (dryRun)
                {
                    removed_size = size;
                }
                else
                {
                    Utils.FileSystemHelpers.DeleteDirectoryIncludingReadOnlyFiles(d.Path);
                    // Check if dir still exists
                    removed_size = Directory.Exists(d.Path) ? size - this.GetDirSizeInGB(d.Path, cancel) : size;
                }

                d.SizeInGB = removed_size;
                dirsToRemove.Add(d);

                freed_space += removed_size;

                // Freed space accumulates across folders, so a single large old folder can end the
                // loop early.
                if (freed_space >= need_space) break;
            }

            return dirsToRemove;
        }

        /// <summary>
        /// Sums every file under the folder, recursively, each length divided by 1024³. An empty
        /// folder gives 0. GetFiles reads the whole list first, so cancellation is only checked
        /// between files.
        /// </summary>
        private double GetDirSizeInGB(string path, System.Threading.CancellationToken cancel)
        {
            double size = 0;
            DirectoryInfo di = new DirectoryInfo(path);
            foreach(var fi in di.GetFiles("*.*", SearchOption.AllDirectories))
            {
                cancel.ThrowIfCancellationRequested();
                size += (fi.Length / Math.Pow(1024, 3));
            }

            return size;
        }

        /// <summary>
        /// Expects LogsRoot/device/year-month. The name must split on '-' into exactly two parts:
        /// "2011-03" gives 1 March 2011, and "2011-3" is accepted too. Names like "2011-03-x" are
        /// skipped.
        /// </summary>
        private List<FolderInfo> EnumerateMonthFolders(System.Threading.CancellationToken cancel)
        {
            var deviceFolders = Directory.GetDirectories(this.LogsRoot);

            // Local time decides which month counts as current.
            DateTime now = DateTime.Now;

            List<FolderInfo> results = new List<FolderInfo>();
            foreach (var df in deviceFolders)
            {
                cancel.ThrowIfCancellationRequested();
                var monthFolders = Directory.GetDirectories(df);
                foreach (var mf in monthFolders)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Only errors while reading one folder's name are swallowed. A failure listing
                    // a device folder stops the whole enumeration.
                    try
                    {
                        var parts = Path.GetFileName(mf).Split('-');
                        if (parts.Length == 2)
                        {
                            int year = int.Parse(parts[0]), month = int.Parse(parts[1]);
                            // Years 2001 to 2099 and months 1 to 12 only; anything else is skipped
                            // without error.
                            if (year > 2000 && year < 2100 && month > 0 && month < 13)
                            {
                                // Folders for the current local month are never candidates,
                                // whatever the shortfall.
                                if (year != now.Year || month != now.Month)
                                {
                                    results.Add(new FolderInfo() { Path = mf,
                                                                   Date = new DateTime(year, month, 1) });
                                }
                            }
                        }
                    } catch (Exception)
                    { 
                        // Ignore, bad folder
                    }

                }
            }

            return results;
        }

        /// <summary>
        /// Path and Date come from enumeration; SizeInGB is filled in by _RunCleanup with the freed
        /// amount.
        /// </summary>
        public class FolderInfo
        {
            public string Path { get; set; }
            public DateTime Date { get; set; }
            public double SizeInGB { get; set; }
        }

        private static class DriveDumper
        {

            public class DriveDump
            {
                public double AvailableFreeSpaceGB { get; set; }
                public double TotalFreeSpaceGB { get; set; }
                public double TotalSpaceGB { get; set; }
                public string Name { get; set; }
                public string RootDirectory { get; set; }
            }

            /// <summary>
            /// Only drives that report ready and are fixed or removable are listed; network and
            /// optical drives never match LogsRoot.
            /// </summary>
            public static List<DriveDump> GetFixedandRemovableDrives()
            {
                var allDrives = DriveInfo.GetDrives();

                // 1024*1024*1024 fits in an int before becoming a double, so dividing byte counts
                // by it gives GB with a fraction.
                const double div = 1024 * 1024 * 1024;

                return allDrives.Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
                                .Select(d => new DriveDump()
                                {
                                    AvailableFreeSpaceGB = d.AvailableFreeSpace / div,
                                    TotalFreeSpaceGB = d.TotalFreeSpace / div,
                                    TotalSpaceGB = d.TotalSize / div,
                                    Name = d.Name,
                                    RootDirectory = d.RootDirectory.FullName
                                })
                                .ToList();
            }
        }
    }

	/// <summary>
	/// Logging data to files and all that. Not a good place to think about threading, because the lock is outside.
	/// </summary>
	public abstract class SyviMexLoggerAny
	{
		//////////////////////
		//  object members  //
		//////////////////////
		/// the device we are measuring at 
		public string device { get; protected set; }

		/// the datatype that are being measured. E.g. wc_dew_temperature
		public string dataType { get; protected set; }
		/// root folder where files are saved for the device, metadata and measurement folders etc.
		public string fileRoot { get; protected set; }
		/// filepath format with placeholders for year month day etc. examples:
		///     Root_folder/logs/Device/2011-03/09/20110309
		///     Root_folder/$device$/$year$-$month$/$day$/$file$
		public string FilePathFormat
		{
			// Example: fileRoot "D:/data", device "dev1", 9 March 2011, file "temp.txt1D" gives
			// D:/data/dev1/2011-03/09/temp.txt1D.
			get { return this.fileRoot + "" + "/$device$/$year$-$month$/$day$/$file$"; }
		}
		/// <summary>
		/// format of dates and time that come in and out in measurements.
		/// This is strict, an exact format is required!
		/// </summary>
		public string DateTimeFormat
		{
			// Milliseconds are always written as three digits; measurementToString1D formats with
			// the invariant culture.
			get { return "yyyy-MM-dd HH:mm:ss.fff"; }
		}

		/// <summary>
		/// This property turns to true if write to disk fails
		/// </summary>
		public bool HasWriteFailed { get; protected set; }

		// write to file
		protected StreamWriter dataDumper;
		/// <summary>
		/// The stream under dataDumper, kept so Dispose can close it.
		/// </summary>
		protected FileStream dataDumperFileStream;
		/// <summary>
		/// Compared by calendar date only in ShouldReInitDataWriter.
		/// </summary>
		protected DateTime lastWrite;

		/// <summary>
		/// Indicates if the dataDumper should be reinitialized for the current timestamp.
		/// </summary>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		protected bool ShouldReInitDataWriter(DateTime timestamp)
		{
			// Returns true when there is no writer yet, when the date differs from lastWrite, or
			// when a write has failed. Time of day is ignored: 23:59 and 00:01 the next day force
			// a reopen.
			if ((this.dataDumper != null) && this.lastWrite.Date.Ticks == timestamp.Date.Ticks)
			{
				return this.HasWriteFailed;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// this has to be called once every day. generates folders and files.
		/// </summary>
		/// <param name="timestamp"></param>
		/// <param name="howManyDimensions"></param>
		protected virtual void handleNewDate(DateTime timestamp, int howManyDimensions)
		{
			// 1 gives ".txt1D", 2 gives ".txt2D", and any other count gives plain ".txt"; data
			// type "temp" with 1 becomes "temp.txt1D".
			string dims = ".txt";
			if ( howManyDimensions == 1 ) dims += "1D";
			if ( howManyDimensions == 2 ) dims += "2D";

			// derive filename and filepath
			string filepath = GetLogFileName(timestamp, this.device, this.dataType + dims);
			// make sure base folder exists
			Directory.CreateDirectory(Path.GetDirectoryName(filepath));


			// take down old dumper, open a new one.
			this.Dispose();
			// Dispose runs first so the previous day's handles close before new ones open.
			// OpenOrCreate keeps existing content, and the position is then moved to the end so
			// writes append. FileShare.ReadWrite lets other processes open the file meanwhile.
			this.dataDumperFileStream = File.Open(filepath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
			this.dataDumper = new StreamWriter(dataDumperFileStream);

			// Seek to the end of the file
			this.dataDumper.BaseStream.Position = this.dataDumper.BaseStream.Length;
		}
		//////////////////////
		//  general helpers //
		//////////////////////

		protected readonly object WriteLock = new object();

		// Constructor
		public SyviMexLoggerAny(string fileRoot, string device, string dataType)
		{

			// Nothing is opened here; the first file is opened by handleNewDate.
			this.device = device;
			this.dataType = dataType;
			this.fileRoot = fileRoot;

		}
		//////////////////////
		//   Filename utils //
		//////////////////////

		// get path for a logfile given the epoch time
		protected string GetLogFileName(DateTime time, string device, string file)
		{
			if (this.FilePathFormat == null) return null;

			// Zero-padded so folder names sort by date: year to four digits, month and day to two.
			string year = time.Year.ToString("0000");
			string month = time.Month.ToString("00");
			string day = time.Day.ToString("00");

			return this.FilePathFormat.Replace("$year$", year).Replace("$month$", month).Replace("$day$", day).Replace("$device$", device).Replace("$file$", file);
		}

		// To string
		protected string measurementToString1D(DateTime timestamp, double value)
		{
			// Example: 14:05:07.123 on 9 March 2011 with value 21.5 gives "2011-03-09
			// 14:05:07.123,0D,2.150000000000E+001".
			return timestamp.ToString(this.DateTimeFormat, CultureInfo.InvariantCulture) + ",0D," + value.ToString("E12", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Closes writer and stream but leaves both fields set, so the references stay non-null
		/// afterwards.
		/// </summary>
		public void Dispose()
		{
			if (this.dataDumper != null)				this.dataDumper.Close();
			if (this.dataDumper != null)				this.dataDumper.Dispose();
			if (this.dataDumperFileStream != null)		this.dataDumperFileStream.Close();
			if (this.dataDumperFileStream != null)		this.dataDumperFileStream.Dispose();
		}

	}


	/// <summary>
	/// loggers[i] and ReferenceLoggers[i] always belong to the same data type, because both are
	/// added together; reference lookups rely on this.
	/// </summary>
	public abstract class SylosLogHandlerAny
	{
		////////////////////
		// Object members //
		////////////////////


		// ID of the device
		public string deviceName { get; private set; }

		// ID of the different measurements
		public List<string> dataTypes { get; private set; }

		// root folder for Logs etc.
		public string dataFolderRoot { get; private set; }


		protected readonly List<SyviMexLoggerAny> loggers = new List<SyviMexLoggerAny>();

		/// <summary>
		/// Appended to the data type to name the reference logger, e.g. "temp" becomes
		/// "temp__Reference".
		/// </summary>
		public static string ReferenceFileNameEnd { get { return "__Reference"; } }

		protected readonly List<SyviMexLoggerAny> ReferenceLoggers = new List<SyviMexLoggerAny>();

		public SylosLogHandlerAny(string dataFolderRoot, string deviceName, string[] dataTypes)
		{
			this.dataFolderRoot = dataFolderRoot;
			this.deviceName = deviceName;

			// transform inputs into members
			this.dataTypes = new List<string>();
			// A copy of the caller's array, so later additions here do not touch it.
			this.dataTypes.AddRange(dataTypes);
		}

		/// <summary>
		/// Closes files of every logger in both lists.
		/// </summary>
		public void Dispose()
		{
			foreach (var l in this.loggers)
				l.Dispose();

			foreach (var l in this.ReferenceLoggers)
				l.Dispose();
		}

	}

	/// <summary>
	/// Handles 1D values; each logger is cast to SyviMexLogger when used.
	/// </summary>
	public class SylosLogHandler : SylosLogHandlerAny
	{
		public SylosLogHandler(string dataFolderRoot, string deviceName, string[] dataTypes)
			: base(dataFolderRoot, deviceName, dataTypes)
		{
			foreach (string Name in this.dataTypes)
			{
				AddLoggers(Name);
			}
		}

		/// <summary>
		/// Starts with no data types; they are added as LogMeasurementMaybeNewDataType meets them.
		/// </summary>
		public SylosLogHandler(string dataFolderRoot, string deviceName)
			: this(dataFolderRoot, deviceName, new string[0])
		{
		}

		/// <summary>
		/// Adds one entry to each list, keeping the two lists the same length and aligned by index.
		/// </summary>
		private void AddLoggers(string name)
		{
			loggers.Add(new SyviMexLogger(dataFolderRoot, deviceName, name));
			ReferenceLoggers.Add(new SyviMexLogger(dataFolderRoot, deviceName, name + ReferenceFileNameEnd));
		}

		/// <summary>
		/// Log 1D measurements
		/// </summary>
		/// <param name="timestamp"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		public int logMeasurements(DateTime timestamp, double[] data)
		{
			// data[i] goes to the logger at index i, in order of creation; a shorter array logs
			// only the first types.
			if (data.Length > this.loggers.Count)
			{
				throw new ArgumentOutOfRangeException(
					"SylosLogHandler.logMeasurement data array length must be the same or smaller than the number of loggers!");
			}

			int MeasurementsLogged = 0;

			for (int i = 0; i < data.Length; i++)
			{
				// NaN values are skipped and add nothing to the count.
				if ( !double.IsNaN(data[i]) )
					MeasurementsLogged += ((SyviMexLogger)this.loggers[i]).logMeasurement1D(timestamp, data[i]);
			}

			return MeasurementsLogged;
		}

		public int logMeasurementReferencePoint(string dataType, DateTime timestamp, double data)
		{
			return this._logMeasurementReferencePoint(dataType, timestamp, data, false);
		}

		public int logMeasurement(string dataType, DateTime timestamp, double data)
		{
			return this._logMeasurement(dataType, timestamp, data, false);
		}

		public int LogMeasurementReferencePointMaybeNewDataType(string dataType, DateTime timestamp, double data)
		{
			return this._logMeasurementReferencePoint(dataType, timestamp, data, true);
		}

		public int LogMeasurementMaybeNewDataType(string dataType, DateTime timestamp, double data)
		{
			return this._logMeasurement(dataType, timestamp, data, true);
		}

		private int _logMeasurementReferencePoint(string dataType, DateTime timestamp, double data, bool allowNewDataType)
		{
			// The index is found in loggers and then used in ReferenceLoggers. After a new type is
			// added, the recursive call passes false, so it recurses at most one level.
			int logIndexToUse = loggers.FindIndex(x => x.dataType == dataType);
			if (logIndexToUse == -1)
			{
				if (allowNewDataType)
				{
					this.AddLoggers(dataType);
					return this._logMeasurementReferencePoint(dataType, timestamp, data, false);
				}
				else
				{
					throw new ArgumentOutOfRangeException("such logger not found: " + dataType);
				}
			}

			if (!double.IsNaN(data))
			{
				return ((SyviMexLogger)this.ReferenceLoggers[logIndexToUse]).logMeasurement1D(timestamp, data);
			}

			return 0;
		}

		private int _logMeasurement(string dataType, DateTime timestamp, double data, bool allowNewDataType)
		{
			// ToString on a string returns it unchanged; a null dataType throws here.
			int logIndexToUse = loggers.FindIndex(x => x.dataType.ToString() == dataType.ToString());
			if (logIndexToUse == -1)
			{
				if (allowNewDataType)
				{
					this.AddLoggers(dataType);
					return this._logMeasurement(dataType, timestamp, data, false);
				}
				else
				{
					throw new ArgumentOutOfRangeException("such logger not found: " + dataType);
				}
			}


			// NaN returns 0 and writes nothing.
			if (!double.IsNaN(data))
			{
				return ((SyviMexLogger)this.loggers[logIndexToUse]).logMeasurement1D(timestamp, data);
			}

			return 0;
		}

	}

	/// <summary>
	/// Handles 2D values as x and y arrays; every logger is cast to SyviMexLogger2D when used.
	/// </summary>
	public class SylosLogHandler2D : SylosLogHandlerAny
	{
		public SylosLogHandler2D(string dataFolderRoot, string deviceName, string[] dataTypes)
			: base(dataFolderRoot, deviceName, dataTypes)
		{
			foreach (string Name in this.dataTypes)
			{
				AddLoggers(Name);
			}
		}

		private void AddLoggers(string name)
		{
			loggers.Add(new SyviMexLogger2D(dataFolderRoot, deviceName, name));
			ReferenceLoggers.Add(new SyviMexLogger2D(dataFolderRoot, deviceName, name + ReferenceFileNameEnd));
		}

		/// <summary>
		/// log multiple 2D measurements.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public int logMeasurements(singleMeasurement[] data)
		{
			// Unlike the 1D handler, there is no NaN filter; every element is passed on.
			if (data.Length > this.loggers.Count)
			{
				throw new ArgumentOutOfRangeException(
					"SylosLogHandler.logMeasurement data array length must be the same or smaller than the number of loggers!");
			}

			int MeasurementsLogged = 0;

			for (int i = 0; i < data.Length; i++)
			{
				MeasurementsLogged += ((SyviMexLogger2D)this.loggers[i]).logMeasurement2D(data[i].timestamp, data[i].x, data[i].y);
			}

			return MeasurementsLogged;
		}

		/// <summary>
		/// log single 2d measurement. If not yet initialized, Nan is logged instead.
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="timestamp"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int logMeasurement(string dataType, DateTime timestamp, double[] x, double[] y)
		{
			// Throws for an unknown type instead of creating one.
			int logIndexToUse = loggers.FindIndex(s => s.dataType == dataType);
			if (logIndexToUse == -1) throw new ArgumentOutOfRangeException("such logger not found: " + dataType);

			return ((SyviMexLogger2D) this.loggers[logIndexToUse]).logMeasurement2D(timestamp, x, y);
		}

		/// <summary>
		/// log a reference sample into the logfile where winding corrections are stored.
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="timestamp"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int logMeasurementReferencePoint(string dataType, DateTime timestamp, double[] x, double[] y)
		{
			// Index from loggers, used in ReferenceLoggers; same alignment rule.
			int logIndexToUse = loggers.FindIndex(s => s.dataType == dataType);
			if (logIndexToUse == -1) throw new ArgumentOutOfRangeException("such logger not found: " + dataType);

			return ((SyviMexLogger2D) this.ReferenceLoggers[logIndexToUse]).logMeasurement2D(timestamp, x, y);
		}

		/// <summary>
		/// Log a single 2D measurement, creates new logger if none exists yet.
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="timestamp"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int logMeasurementMaybeNewType(string dataType, DateTime timestamp, double[] x, double[] y)
		{
			// After AddLoggers, logMeasurement finds the new pair by name. Both branches end in
			// the same call, so only the lookup decides whether loggers are added.
			int logIndexToUse = loggers.FindIndex(s => s.dataType == dataType);
			if (logIndexToUse == -1)
			{
				this.AddLoggers(dataType);
				return this.logMeasurement(dataType, timestamp, x, y);
			}

			return this.logMeasurement(dataType, timestamp, x, y);
		}

		public int logMeasurementReferencePointMaybeNewType(string dataType, DateTime timestamp, double[] x, double[] y)
		{
			// Same pattern as logMeasurementMaybeNewType, writing to the reference list.
			int logIndexToUse = loggers.FindIndex(s => s.dataType == dataType);
			if (logIndexToUse == -1)
			{
				this.AddLoggers(dataType);
				return this.logMeasurementReferencePoint(dataType, timestamp, x, y);
			}

			return this.logMeasurementReferencePoint(dataType, timestamp, x, y);
		}


		/// <summary>
		/// a single 2D measurement, with its timestamp.
		/// </summary>
		public class singleMeasurement
		{
			/// <summary>
			/// The fields hold the caller's array references, not copies; changing the arrays
			/// afterwards changes what gets logged.
			/// </summary>
			public DateTime timestamp;
			public double[] x;
			public double[] y;

			public singleMeasurement(DateTime time, double[] x, double[] y)
			{
				this.timestamp = time;
				this.x = x;
				this.y = y;
			}
		}

	}

}
