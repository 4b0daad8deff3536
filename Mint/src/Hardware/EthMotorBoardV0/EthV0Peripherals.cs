/*
 * Periodically logs temperature and humidity from every board that reports SHT support. Connect
 * fetches the boards through the supplied delegate and builds the logged data names. It starts a
 * timer only when logging is enabled and a root directory is set. Each timer tick reads each
 * board, backing off after repeated empty reads, and writes the non-zero values to the logger.
 * Dispose stops further ticks from doing work, then releases the timer and the logger.
 */
using Mint.Configuration;
using Mint.Hardware.Peripherals;
using SyviMex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Mint.Hardware.EthMotorBoardV0
{
    [Obsolete("has been replaced by purposed build configurable temperature and humidity services AmbientSensorsService")]
    internal class EthV0Peripherals : IPeripheralService, IDisposable
    {
        bool ignoreTimer = false;

        Dictionary<int, EthTopasBoard> Boards { get; set; }

        Func<Dictionary<int, EthTopasBoard>> GetBoard { get; }
        Timer UpdateStateTimer { get; set; }
        PeripheralsLogConfig LogConfig { get; }
        SylosLogHandler SylosLogger { get; set; }
        string DeviceNameOrAlias { get; }

        /// <summary>
        /// Boards are not fetched here; the delegate is only called in Connect.
        /// </summary>
        public EthV0Peripherals(Func<Dictionary<int, EthTopasBoard>> board, PeripheralsLogConfig config, string deviceNameOrAlias)
        {
            GetBoard = board;
            LogConfig = config;
            DeviceNameOrAlias = deviceNameOrAlias;
        }

        public EthV0Peripherals()
        {
        }

        public void Connect()
        {
            Boards = GetBoard();

            List<string> names = new List<string>() { "Temperature", "Humidity" };
            List<string> indexes = new List<string>() { "1", "2" };

            // With zero or one board there is no prefix, giving Temperature1, Temperature2,
            // Humidity1 and Humidity2. With boards keyed 1 and 2, each of those four names is
            // prefixed by "B1 " or "B2 ", giving eight names in board order.
            List<string> dataNames = (Boards == null || Boards.Count <= 1 ? new List<string> { "" }.AsEnumerable() : Boards.Select(d => "B" + d.Key.ToString() + " ")).
                SelectMany(boardIndex => names.SelectMany(name => indexes.Select(index => boardIndex + name + index))).ToList();

            if (Boards != null)
            {
                if (LogConfig.IsEnabled.HasValue)
                {
                    if (LogConfig.IsEnabled.Value && !string.IsNullOrWhiteSpace(LogConfig.RootDirectory))
                    {
                        SylosLogger = new SylosLogHandler(LogConfig.RootDirectory, DeviceNameOrAlias, dataNames.ToArray());
                        // Fires at once, then every Log1DEveryMs milliseconds.
                        UpdateStateTimer = new Timer(UpdateStateTimerCallback, null, 0, LogConfig.Log1DEveryMs);
                    }
                }
            }
        }

        ulong NotConnectedReads { get; set; }
        DateTime LastTemperatureAndHumidityReadUTC { get; set; }

        /// <summary>
        /// Per-board counts of consecutive reads that found no sensor, and the time of each board's
        /// last read attempt.
        /// </summary>
        readonly Dictionary<int, ulong> notConnectedReadsPerBoard = new Dictionary<int, ulong>();
        readonly Dictionary<int, DateTime> lastReadUTCPerBoard = new Dictionary<int, DateTime>();

        bool _IsInTimerCallback = false;
        void UpdateStateTimerCallback(object state)
        {
            // Skips a tick while the previous tick is still running, and skips any tick after
            // disposal.
            if (_IsInTimerCallback)
                return;

            if (ignoreTimer)
                return;

            _IsInTimerCallback = true;

            DateTime dt = DateTime.Now;
            int boardIndex = 0;
            foreach (KeyValuePair<int, EthTopasBoard> board in Boards)
            {
                try
                {
                    EthTopasBoard b = board.Value;

                    if (b.GetIsSHTTemperaturePresentAndSupported())
                    {
                        EthTopasBoardSHT11Reposnse sht11Reads = null;

                        ulong boardNotConnectedReads;
                        // For a board not seen before, the count is 0 and the time is
                        // DateTime.MinValue, so the first read always happens.
                        notConnectedReadsPerBoard.TryGetValue(board.Key, out boardNotConnectedReads);
                        DateTime boardLastReadUTC;
                        lastReadUTCPerBoard.TryGetValue(board.Key, out boardLastReadUTC);

                        // After three consecutive empty reads, the board is read at most once
                        // every ten seconds until a sensor answers again.
                        if (boardNotConnectedReads < 3 || (DateTime.UtcNow - boardLastReadUTC).TotalSeconds > 10)
                        {
                            LastTemperatureAndHumidityReadUTC = DateTime.UtcNow;
                            lastReadUTCPerBoard[board.Key] = LastTemperatureAndHumidityReadUTC;

                            sht11Reads = b.GetTemperatureAndHumidity();

                            // A null response or no connected sensor extends the streak; any
                            // successful read resets it to 0.
                            NotConnectedReads = (sht11Reads == null || !sht11Reads.AnySensorConnected) ? boardNotConnectedReads + 1 : 0;
                            notConnectedReadsPerBoard[board.Key] = NotConnectedReads;
                        }

                        if (!String.IsNullOrWhiteSpace(SylosLogger.dataFolderRoot) && sht11Reads != null && sht11Reads.AnySensorConnected)
                        {
                            // The four response values go to four consecutive data names for this
                            // board, and zero values are skipped.
                            for (int i = 0; i < 4; i++)
                            {
                                double d = sht11Reads.Temp01Hum01[i];
                                if (d != 0)
                                    SylosLogger.logMeasurement(SylosLogger.dataTypes[(SylosLogger.dataTypes.Count / Boards.Count) * boardIndex + i], dt, d);
                            }
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    // This runs in finally so that an exception on one board still advances the
                    // offset for the boards after it.
                    boardIndex++;
                }
            }

            _IsInTimerCallback = false;
        }

        #region IDisposable Support
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Set before disposing the timer so that any callback still queued returns
                    // without reading.
                    ignoreTimer = true;

                    UpdateStateTimer?.Dispose();
                    ((SylosLogHandlerAny)SylosLogger)?.Dispose();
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
