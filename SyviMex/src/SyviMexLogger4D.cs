/*
 * Stores each 4D measurement as its own LZ4-compressed MessagePack file instead of appending to a
 * shared writer, so the inherited handleNewDate is overridden to do nothing. Files go into the
 * directory GetLogFileName returns for the measurement time, the device and the data type suffixed
 * "_4D", all under the write lock.
 */
using System;
using System.IO;
using Utils;

namespace SyviMex
{
    public class SyviMexLogger4D : SyviMexLoggerAny
    {
        public SyviMexLogger4D(string fileRoot, string device, string dataType)
            : base(fileRoot, device, dataType)
        {
        }

        protected override void handleNewDate(DateTime timestamp, int howManyDimensions)
        {
            // no need to reinit Pack or anything else
        }

        public int LogMeasurement(Measurement4D measurement)
        {
            lock (WriteLock)
            {
                try
                {
                    string newFileLocation = this.GetLogFileName(measurement.Time, device, dataType + "_4D");
                    DateTime timestamp = measurement.Time;
                    Directory.CreateDirectory(newFileLocation);
                    // The name holds only hour, minute and second, e.g. 09:05:07 gives
                    // "09-05-07.lz4", so two measurements in the same second and directory map to
                    // the same path.
                    string newFileName = timestamp.Hour.ToString("00") + "-" + timestamp.Minute.ToString("00") + "-" + timestamp.Second.ToString("00") + ".lz4";
                    string filePath = Path.Combine(newFileLocation, newFileName);               
                    lastWrite = timestamp;

                    var serialized = MessagePack.LZ4MessagePackSerializer.Serialize<Measurement4D>(measurement);
                    FileSystemHelpers.AtomicWriteAllBytes(filePath, serialized);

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
