/*
 * Archives an existing PNG by copying it into the directory GetLogFileName returns for the
 * timestamp, the device and the data type suffixed "_PNG", under the shared write lock. A null or
 * missing source path throws before the try, while directory or copy errors return -1 and set
 * HasWriteFailed. Success returns 0 and clears the flag.
 */
using System;
using System.IO;

namespace SyviMex
{
    public class SyviMexLoggerPNG : SyviMexLoggerAny
    {
        public SyviMexLoggerPNG(string fileRoot, string device, string dataType)
            : base(fileRoot, device, dataType)
        {
        }

        /// <summary>
        /// Empty because each image is copied to its own file, so there is no shared writer to
        /// reopen.
        /// </summary>
        protected override void handleNewDate(DateTime timestamp, int howManyDimensions)
        {
            // no need to reinit Pack or anything else
        }

        public int LogMeasurementPNG(DateTime timestamp, string currentFilePath)
        {
            lock (WriteLock)
            {
                if (currentFilePath == null)
                {
                    throw new ArgumentNullException("currentFilePath is null");
                }
                if (!File.Exists(currentFilePath))
                {
                    throw new FileNotFoundException(currentFilePath);
                }
                try
                {
                    string newFileLocation = this.GetLogFileName(timestamp, device, dataType + "_PNG");
                    Directory.CreateDirectory(newFileLocation);
                    string newFileName = timestamp.Hour.ToString("00") + "-" + timestamp.Minute.ToString("00") + "-" + timestamp.Second.ToString("00") + ".png";
                    string filePath = Path.Combine(newFileLocation, newFileName);

                    lastWrite = timestamp;
                    // Overwrite is true, so a second image logged within the same second replaces
                    // the earlier copy.
                    File.Copy(currentFilePath, filePath, true);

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
