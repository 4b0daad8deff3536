/*
 * Parses tab-separated log files whose first line is a header: its first three columns are fixed
 * and the rest name the value series. After the header, lines starting with '#' are comments, and
 * data lines carry a Unix millisecond timestamp in column 1 and values from column 3 on.
 * readWholeFile builds one series per header name and sorts comments into header lines, loose
 * comments and timed comments. It also thins very large files by reading only every Nth line,
 * based on a size estimate. ReadFileLineByLine instead streams one value column lazily.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using SciChart.Charting.Model.ChartData;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;

namespace DataLogViewer
{

	public class DataReaderFileReadResult
	{
		/// <summary>
		/// FileExists and FileFormatOk start true and are cleared on failure; IsFileEmpty stays
		/// true until at least one line, even just the header, is read.
		/// </summary>
		public bool FileExists { get; set; } = true;
		public bool FileFormatOk { get; set; } = true;
		public bool IsFileEmpty { get; set; } = true;
		/// <summary>
		/// MaxDateTime also serves as the last accepted timestamp: data lines that are not strictly
		/// later are dropped.
		/// </summary>
		public DateTime MinDateTime { get; set; }
		public DateTime MaxDateTime { get; set; }
		public List<XyDataSeries<DateTime, double>> Values { get; set; } = new List<XyDataSeries<DateTime, double>>();
		public List<string> AdditionalHeaderLines { get; set; } = new List<string>();
		public List<string> LooseComments { get; set; } = new List<string>();
		public List<Tuple<DateTime, string>> TimedComments { get; set; } = new List<Tuple<DateTime, string>>();
	}

	public class DataReader
	{
		/// <summary>
		/// Number of columns before the first value column in every line.
		/// </summary>
		private int numberOfHeaderColumns => 3;
		public DataReaderFileReadResult readWholeFile(string fullFilePath)
		{
			var result = new DataReaderFileReadResult();
			result.FileExists = File.Exists(fullFilePath);
			if (result.FileExists)
			{
				readFileInner(fullFilePath, result);
			}

			return result;
		}

		/// <summary>
		/// use this when only interested in one of the values and when values are not to be plotted
		/// </summary>
		/// <param name="dataIndex">index of value to return, counted from the first value column. Check header to know how many values there are in file and at which column the value you want is stored at</param>
		public IEnumerable<Tuple<DateTime, double>> ReadFileLineByLine(string fullFilePath, int dataIndex)
		{
			int line = 0;
			// FileShare.ReadWrite lets the file be read while the logger still has it open for
			// writing; the file stays open until enumeration ends or the enumerator is disposed.
			using (FileStream fs = File.Open(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader sr = new StreamReader(fs))
				{
					while (!sr.EndOfStream)
					{
						string row = "";
						do
						{
							row = sr.ReadLine();
							line++;
							if (row == null)
								yield break;
						} while (line == 1 || row.StartsWith("#"));

						Tuple<DateTime, double> result;
						try
						{
							result = parseSingleLineSingleValueFast(row, dataIndex);
						}
						catch (Exception ex)
						{
							//cannot parse line! skip it!
							Trace.WriteLine("exception swallow while reading file: " + fullFilePath + "; line number: " + line + "\n" + ex.Message);
							// A line that throws is logged and skipped, and enumeration continues
							// with the next line.
							continue;
						}
						yield return result;
					}
				}
			}
		}
		/// <summary>
		/// Threshold in measurements (lines times value columns); above it, whole-file reads are
		/// thinned.
		/// </summary>
		public double MaxNumberOfMeasurementsToReadBeforeSkipingEvertyNth { get; set; } = ((int)15E6);
		private int readEveryNthLineFindN(int numberOfItemsGuess)
		{
			int ret = 1;
			// E.g. 40,000,000 estimated items give ceil(40e6 / 15e6) = 3, so every third line is
			// kept.
			if (numberOfItemsGuess > MaxNumberOfMeasurementsToReadBeforeSkipingEvertyNth)
				ret = (int)Math.Ceiling(numberOfItemsGuess / MaxNumberOfMeasurementsToReadBeforeSkipingEvertyNth);

			return ret;
		}

		private int guessFileNumberOfMeasurements(string file)
		{
			var fileInfo = new FileInfo(file);
			if (fileInfo.Length == 0) //in case the file was not created yet
				return 0;
			string firstDataLine;
			using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader sr = new StreamReader(fs))
				{
					sr.ReadLine(); //header
					string row = "";
					do
					{
						if (sr.EndOfStream)
							return 0;
						row = sr.ReadLine();
					} while (row.StartsWith("#"));
					firstDataLine = row;
				}
			}
			var lineFirstLength = firstDataLine.Length;
			if (lineFirstLength == 0)
				return 0;
			// File length divided by the first data line's length estimates the line count, which
			// is multiplied by the number of value columns. A length of 1,000,000 with a
			// 50-character first line of 5 columns gives 20,000 lines × 2 = 40,000. An estimate of
			// 0 means no thinning.
			var lines = fileInfo.Length / lineFirstLength;
			var separators = firstDataLine.Split('\t').Count() - numberOfHeaderColumns;
			var items = lines * separators;
			return (int)items;
		}

		private int readEveryNthLineFindN(string file)
		{
			int estimatedLength = guessFileNumberOfMeasurements(file);
			return readEveryNthLineFindN(estimatedLength);

		}

		private List<string> FindValusNames(string headerLine)
		{
			var splt = headerLine.Split('\t').ToList();
			// A header with fewer than three columns yields no series.
			if (splt.Count < numberOfHeaderColumns)
				return new List<string>();
			return splt.Skip(numberOfHeaderColumns).ToList();
		}

		/// <summary>
		/// Timestamps are milliseconds after this epoch.
		/// </summary>
		static DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
		private void parseSingleLine(string line, DataReaderFileReadResult result, bool skipDataLine)
		{
			var splt = line.Split('\t');
			// Lines with no value column are ignored.
			if (splt.Length < numberOfHeaderColumns + 1)
				return;
			var time = unixStart.AddMilliseconds(long.Parse(splt[1]));
			// A '#' in the first value column marks a timed comment; the rest of the line, minus
			// the '#', is stored even for lines that thinning would skip and regardless of time
			// order.
			if (splt[numberOfHeaderColumns].StartsWith("#"))
			{
				result.TimedComments.Add(Tuple.Create(time, String.Join("\t", splt.Skip(numberOfHeaderColumns)).Substring(1)));
				return;
			}
			// Keeps each series strictly increasing in time; skipped lines do not advance
			// MaxDateTime.
			if (time.Ticks <= result.MaxDateTime.Ticks)
				return;
			if (skipDataLine)
				return;
			for (int i = 0; i < splt.Length - numberOfHeaderColumns; i++)
			{
				// Values parse with the invariant culture, so '.' is the decimal separator; a
				// parse error or more value columns than header names throws up to readFileInner.
				var val = double.Parse(splt[i + numberOfHeaderColumns], CultureInfo.InvariantCulture);
				result.Values[i].Append(time, val);
			}
			// MinDateTime is set from the first accepted data line.
			if (result.MinDateTime == DateTime.MinValue)
				result.MinDateTime = time;
			result.MaxDateTime = time;
		}

		private Tuple<DateTime, double> parseSingleLineSingleValueFast(string line, int index)
		{
			var splt = line.Split('\t');
			// Too few columns for the requested index gives (MinValue, NaN) instead of throwing.
			if (splt.Length < numberOfHeaderColumns + 1 + index)
				return new Tuple<DateTime, double>(DateTime.MinValue, double.NaN);

			var val = double.Parse(splt[numberOfHeaderColumns + index], CultureInfo.InvariantCulture);
			var timestamp = unixStart.AddMilliseconds(long.Parse(splt[1]));
			return new Tuple<DateTime, double>(timestamp, val);
		}

		private void setupDataSeries(string headerLine, DataReaderFileReadResult result)
		{
			var valuesName = FindValusNames(headerLine);

			foreach (var item in valuesName)
			{
				result.Values.Add(new XyDataSeries<DateTime, double>() { SeriesName = item });
			}
		}

		private void readFileInner(string file, DataReaderFileReadResult result, int line = 0)
		{
			int linecount = 0;

			// Decided once per read from the estimate; 1 means every line is parsed.
			int readEveryNth = readEveryNthLineFindN(file);

			try
			{
				using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (var sr = new StreamReader(fs))
					{
						// Turns true at the first data line: '#' lines before it become header
						// lines, and those after it become loose comments.
						bool fileIsHeader = false;
						while (!sr.EndOfStream)
						{
							result.IsFileEmpty = false;
							linecount++;
							if (linecount == 1)
							{
								//this is header!
								setupDataSeries(sr.ReadLine(), result);
							}
							else
							{
								var row = sr.ReadLine();
								if (row.StartsWith("#"))
								{
									if (fileIsHeader) //loose comment
										result.LooseComments.Add(row.Substring(1));
									else
										result.AdditionalHeaderLines.Add(row.Substring(1));
								}
								else
								{
									//this is data
									fileIsHeader = true;
									parseSingleLine(row, result, readEveryNth != 1 && (linecount % readEveryNth != 0));
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception stops the read. Values parsed so far remain in result, but with
				// FileFormatOk false the view model reports FileDataOk false.
				result.FileFormatOk = false;
				Trace.WriteLine("exception swallow while reading file: " + file + "; line number: " + linecount + "\n" + ex.Message);
			}


		}
	}
}
