/*
 * ILogger implementations that write one timestamped line per message, either to the console or
 * appended to a log file, plus a helper for unique ids. The file loggers open, append to and close
 * the file on every message, and drop the message on IOException. Logger's explicit ILogger member
 * and InstanceLogger both forward to the static Logger.LogEvent, so every route reaches the
 * application event log file.
 */
using EvmeVia.Abstractions;
using System;
using System.IO;

namespace EvmeVia.Software
{
    // Simple Console Logger
    public class ConsoleLogger : ILogger
    {
        private string myPreffix = "";
        public ConsoleLogger() { }
        public ConsoleLogger(string preffix)
        {
            myPreffix = preffix;
        }
        public void LogEvent(string message)
        {
            // The prefix goes before the timestamp; the parameterless constructor leaves it empty.
            Console.WriteLine(myPreffix + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + message);
        }
    }
    // Simple Tools for SpellScriptor implementation
    public class OtherTools
    {
        public static string GenerateUid()
        {
            // Format "N" gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Simply logger. 
    /// </summary>
    public class Logger : ILogger
    {
        void ILogger.LogEvent(string message)
        {
            LogEvent(message);
        }
        public static void LogEvent(string message)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(AppConfiguration.ApplicationEventLogFile, true))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + message);
                }
            }
            catch (IOException)
            {
            }
        }
    }
    public class LocalLogger : ILogger
    {
        /// <summary>
        /// A relative name resolves against the process's current working directory.
        /// </summary>
        private string FileName { get; set; } = "app.log";
        public LocalLogger() { }
        public LocalLogger(string file) 
        {
            FileName = file;
        }
        public void LogEvent(string message)
        {
            try
            {
                using (StreamWriter w = new StreamWriter(FileName, true))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + message);
                }
            }
            catch (IOException)
            { }
        }
    }
    public class InstanceLogger : ILogger
    {
        public InstanceLogger() { }
        public void LogEvent(string message)
        {
            Logger.LogEvent(message);
        }
    }
}
