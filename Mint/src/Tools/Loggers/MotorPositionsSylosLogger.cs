/*
 * Periodically records the current position of every usable motor into a SylosLogHandler log named
 * by the serial number or alias. The constructor sets up nothing when logging is disabled or the
 * root directory is missing. Otherwise it creates the log handler and a System.Threading.Timer
 * whose callback runs Log. Log and Dispose share _Lock, so a timer tick never writes to a handler
 * that Dispose has closed.
 */
using Newtonsoft.Json;
using SyviMex;
using System;
using System.IO;
using Utils;

namespace Mint.Tools.Loggers
{ 
    internal class MotorPositionsSylosLogger : IDisposable
    {
        private IFullMotorsAccess Motors { get;  }
        private SylosLogHandler Logger1D { get; set; }
        
        private System.Threading.Timer Log1DTimer { get; }

        private Mint.Configuration.MotorsPositionLogConfig Config { get;  }

        private string SerialNumberOrAlias { get;  }

        private object _Lock { get; } = new object();
        
        /// <summary>
        /// An empty or whitespace name throws even when logging is disabled. When config is
        /// disabled, or RootDirectory is blank or does not exist, Logger1D and Log1DTimer stay null
        /// and the instance only holds its arguments.
        /// </summary>
        public MotorPositionsSylosLogger(
            IFullMotorsAccess motors, 
            Mint.Configuration.MotorsPositionLogConfig config,
            string serialNumberOrAlias)
        {
            if (string.IsNullOrWhiteSpace(serialNumberOrAlias))
            {
                throw new ArgumentException("serialNumber should not be whitespace or null");
            }

            Motors = motors;
            Config = config;
            SerialNumberOrAlias = serialNumberOrAlias;

            if ((config.IsEnabled == false) ||
                string.IsNullOrWhiteSpace(config.RootDirectory) ||
                !Directory.Exists(config.RootDirectory))
                return;

            Logger1D = new SylosLogHandler(Config.RootDirectory, SerialNumberOrAlias);

            // The first tick comes after Log1DEveryMs and the next ones every Log1DEveryMs after
            // that, on thread-pool threads.
            Log1DTimer = new System.Threading.Timer(
                callback: Log1DTimerCallback, 
                state: null, 
                dueTime: config.Log1DEveryMs,
                period: config.Log1DEveryMs);
        }

        private void Log1DTimerCallback(object dummyState)
        {
            Log();
        }

        /// <summary>
        /// All motors share one timestamp per tick, and motors that are unavailable or homing are
        /// skipped. Each enabled flag adds one series per motor, named by the motor title plus
        /// Steps, Units or SuperUnits, so two motors with all three flags give six entries.
        /// </summary>
        private void Log()
        {
            lock (_Lock)
            {
                // Null after Dispose, or when the constructor skipped setup.
                if (Logger1D == null)
                    return;

                var now = DateTime.Now;
                foreach (var nameAndEntry in Motors.Motors)
                {
                    var motor = nameAndEntry.Value;

                    if (!motor.IsAvailable || motor.IsHoming)
                        continue;

                    if (Config.LogSteps)
                    {
                        Logger1D.LogMeasurementMaybeNewDataType(
                           dataType: motor.Title + " Steps",
                           timestamp: now,
                           data: motor.ActualPosition);
                    }
                    if (Config.LogUnits)
                    {
                        Logger1D.LogMeasurementMaybeNewDataType(
                            dataType: motor.Title + " Units",
                            timestamp: now,
                            data: motor.ActualPositionInUnits);
                    }

                    if (Config.LogSuperUnits)
                    {
                        Logger1D.LogMeasurementMaybeNewDataType(
                            dataType: motor.Title + " SuperUnits",
                            timestamp: now,
                            data: motor.ActualPositionInSuperUnits);
                    }
                }
            }

        }


        #region IDisposable Support
        private bool disposedValue = false; 

        /// <summary>
        /// The timer is disposed first, but a callback already running can still enter Log. The
        /// handler is therefore closed and cleared under the same lock, so Log then sees null and
        /// returns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Log1DTimer?.Dispose();
                    lock (_Lock)
                    {
                        Logger1D?.Dispose();
                        Logger1D = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
