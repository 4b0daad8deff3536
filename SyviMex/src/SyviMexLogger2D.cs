/*
 * Logs paired x/y arrays as one text line through the inherited writer, with calls serialised by
 * the shared write lock. Argument checks sit outside the try, so null or mismatched arrays throw
 * to the caller. Any failure during the write itself is swallowed into a -1 return with
 * HasWriteFailed set, while success returns 0 and clears the flag.
 */
using System;
using System.Globalization;
using System.Text;
using Utils;

namespace SyviMex
{
    public class SyviMexLogger2D : SyviMexLoggerAny
    {
        public SyviMexLogger2D(string fileRoot, string device, string dataType)
            : base(fileRoot, device, dataType)
        {
        }

        public int logMeasurement2D(DateTime timestamp, double[] x, double[] y)
        {
            lock (WriteLock)
            {
                if (x == null || y == null)
                {
                    throw new ArgumentNullException("x or y or both is null");
                }
                if (x.Length != y.Length)
                {
                    throw new ArgumentException("x and y arrays length should match");
                }
                try
                {
                    if (this.ShouldReInitDataWriter(timestamp))
                    {
                        this.handleNewDate(timestamp, 2);
                    }

                    lastWrite = timestamp;
                    dataDumper.WriteLine(this.measurementToString(timestamp, x, y));
                    dataDumper.Flush();
                    HasWriteFailed = false;
                    return 0;
                }
                catch (Exception)
                {
                    HasWriteFailed = true;
                    return -1;
                }
            }
        }

        /// <summary>
        /// For x = {1, 2} and y = {3.5, 4} this gives the timestamp, then ",2D,(1;3.5),(2;4)".
        /// Semicolons split coordinates because commas already split pairs, and the invariant
        /// culture keeps the decimal separator a dot. Empty arrays leave only the timestamp and
        /// ",2D,".
        /// </summary>
        private string measurementToString(DateTime timestamp, double[] x, double[] y)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(timestamp.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + ",2D,");
            for (int i = 0; i < x.Length; i++)
            {
                sb.Append("(");
                sb.Append(x[i].ToString(CultureInfo.InvariantCulture));
                sb.Append(";");
                sb.Append(y[i].ToString(CultureInfo.InvariantCulture));
                sb.Append(")");
                if (i != (x.Length - 1))
                {
                    sb.Append(",");
                }
            }
            return sb.ToString();
        }
    }
}
