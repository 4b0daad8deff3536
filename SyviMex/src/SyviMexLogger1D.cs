/*
 * Writes one timestamped scalar reading per line through the inherited writer, under the shared
 * write lock, returning 0 on success and -1 with HasWriteFailed set on any exception.
 */
using System;
using Utils;

namespace SyviMex
{
    public class SyviMexLogger : SyviMexLoggerAny
    {
        public SyviMexLogger(string fileRoot, string device, string dataType)
            : base(fileRoot, device, dataType)
        {
        }

        public int logMeasurement1D(DateTime timestamp, double value)
        {
            lock (WriteLock)
            {
                try
                {
                    if (this.ShouldReInitDataWriter(timestamp))
                    {
                        // Runs before the write so the line goes to whatever writer this call
                        // prepares for the new timestamp.
                        this.handleNewDate(timestamp, 0);
                    }

                    lastWrite = timestamp;
                    dataDumper.WriteLine(this.measurementToString1D(timestamp, value));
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
    }
}
