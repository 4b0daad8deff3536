/*
 * Samples temperature and humidity sensors wired to Ethernet motor boards, smooths each reading
 * and exposes the latest values as a snapshot, logs them and closes the shutter when flagged
 * sensors stay above their limits. Connect picks the boards that the configuration references and
 * starts three timers: a 300 ms reader, an optional logger and a 5 s interlock check. The reader
 * writes filtered values into LastMeasuredValues, keyed by sensor index; digital humidity channels
 * use that index plus 10000. GetState turns that dictionary into AmbientSensorsData, which the
 * logger and interlock check consume; CheckValidValues reuses the cached snapshot when it is under
 * 5 s old.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.ServiceModel;
using Mint.Configuration;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Services;
using Newtonsoft.Json;
using Serilog;
using SyviMex;
using Utils;
using ambSens = Mint.Sensing.AmbientSensorType;
using moreLinq = MoreLinq.Extensions;

namespace Mint.Sensing
{
    /// <summary>
    /// Reading analog sensors
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class AmbientSensorsService : IDisposable, IAmbientSensorsService
    {
        /// <summary>
        /// Number of consecutive interlock checks that found any sensor out of range; the warning
        /// is logged only when it reaches exactly 3, so it appears once per run of bad checks.
        /// </summary>
        private int OutOfRangeCount = 0;
        /// <summary>
        /// Number of consecutive checks in which a sensor flagged CloseShuttersIfExceedsMax was out
        /// of range; the shutter closes when this reaches exactly 3 and is released when it drops
        /// back to 0.
        /// </summary>
        private int ShouldCloseCount = 0;
        /// <summary>
        /// Set on the first ADC read failure and never cleared, so the warning appears once for the
        /// lifetime of the service.
        /// </summary>
        private bool WasFailureLogged = false;

        /// <summary>
        /// Gets a list of reused DTO objects, one for each ambientSensor. Use get state to set their values
        /// </summary>
        private ConcurrentDictionary<int, SensorState> LastMeasuredValues { get; set; } = new ConcurrentDictionary<int, SensorState>();

        /// <summary>
        /// Boards that serve at least one configured ambient sensor, keyed by motor board index;
        /// starts empty and is filled by Connect.
        /// </summary>
        private Dictionary<int, EthTopasBoard> EthTopasBoards { get; set; } = new Dictionary<int, EthTopasBoard>();

        /// <summary>
        /// Supplies the sensor configuration and the motor board instances.
        /// </summary>
        private IAmbientSensorsServiceInjection Injected { get; }


        /// <summary>
        /// Timer for reading measurements from ethernet boards
        /// </summary>
        private UpdateStateHelper EthTopasBoardReader { get; set; }

        /// <summary>
        /// Timer for logging values
        /// </summary>
        private UpdateStateHelper LoggerLooper { get; set; }

        /// <summary>
        /// Timer for checking that the values are within allowed range
        /// </summary>
        private UpdateStateHelper InterlockLooper { get; set; }

        /// <summary>
        /// Decides whether the logging timer runs and how often.
        /// </summary>
        private AmbientLogsConfig LogsConfig { get; }
        /// <summary>
        /// Device serial number or alias, also passed to the log handler.
        /// </summary>
        private string DeviceSerialNumberOrAlias { get; }
        /// <summary>
        /// Receives close and release requests from CheckValidValues.
        /// </summary>
        private ShutterInterlockController ShutterInterlockController { get; }
        /// <summary>
        /// UTC time at which CachedState was last assigned; DateTime.MinValue means no snapshot
        /// exists yet, so the first interlock check always calls GetState.
        /// </summary>
        private DateTime LastCacheDate = DateTime.MinValue;

        public AmbientSensorsService(IAmbientSensorsServiceInjection injected, ShutterInterlockController shutterInterlock,
            AmbientLogsConfig logsConfig, string serialNumberOrAlias)
        {
            Injected = injected;
            LogsConfig = logsConfig;
            DeviceSerialNumberOrAlias = serialNumberOrAlias;
            ShutterInterlockController = shutterInterlock;
            // The log handler is created with the logs root directory, the device name and an
            // empty string array.
            SylosLogger = new SylosLogHandler(logsConfig.RootDirectory, serialNumberOrAlias, new string[0]);
        }

        /// <summary>
        /// Writes measurement series for LogValues; each series is named by sensor name and type.
        /// </summary>
        private SylosLogHandler SylosLogger { get; }

        /// <summary>
        /// Connect to ethernet devices
        /// </summary>
        public void Connect()
        {
            // Drops readings from any earlier session so stale sensors do not reappear in
            // GetState.
            LastMeasuredValues.Clear();
            List<AmbientSensorConfiguration> ethBoardMetersConf = Injected.Configuration.AmbientSensors.ToList().Where(d => d.IsEthMotorBoard).ToList();
            // With no Ethernet motor board sensors configured, no timers start and GetState
            // returns an empty sensor list.
            if (ethBoardMetersConf.Any())
            {
                Dictionary<int, EthTopasBoard> boards = Injected.EthMotorBoards;
                if (boards != null)
                {
                    EthTopasBoardReader = new UpdateStateHelper(TimeSpan.FromMilliseconds(300), ReadEthTopasBoards);
                    // Logging starts only when IsEnabled has a value and that value is true; null
                    // counts as disabled.
                    if (LogsConfig.IsEnabled != null)
                    {
                        if (LogsConfig.IsEnabled.Value)
                        {
                            LoggerLooper = new UpdateStateHelper(TimeSpan.FromMilliseconds(LogsConfig.Log1DEveryMs), LogValues);
                        }
                    }
                    // The interlock check runs every 5 s, so three consecutive bad checks span
                    // about 15 s before the shutter closes.
                    InterlockLooper = new UpdateStateHelper(TimeSpan.FromSeconds(5), CheckValidValues);
                    // Keeps only the boards whose key matches the MotorBoardIndex of a configured
                    // Ethernet board sensor.
                    EthTopasBoards =
                        boards.Where(board => ethBoardMetersConf.Where(d => d.IsEthMotorBoard).Select(d => d.MotorBoardIndex).Contains(board.Key)).ToDictionary(d => d.Key, d => d.Value);
                }
            }
        }

        /// <summary>
        /// Counts consecutive out-of-range results and turns them into a warning and, for flagged
        /// sensors, a shutter close or release.
        /// </summary>
        private void CheckValidValues()
        {
            AmbientSensorsData state;
            // A snapshot older than 5 s is rebuilt through GetState, which also refreshes the
            // cache; a newer one, for example one left by LogValues, is reused.
            if (DateTime.UtcNow - TimeSpan.FromSeconds(5) > LastCacheDate)
            {
                state = (this as IAmbientSensorsService).GetState();
            }
            else
            {
                state = CachedState;

            }
            // A NaN measured value fails the strict less-than test in the parse methods, so it
            // also counts as out of range here.
            List<AmbientSensorData> outOfRangeSensors = state.Sensors.Where(d => !d.IsWithinAllowedRange).ToList();
            List<AmbientSensorData> shutterCausingOutOfRange = outOfRangeSensors.Where(d => d.CloseShuttersIfExceedsMax).ToList();

            if (outOfRangeSensors.Any())
            {
                OutOfRangeCount++;
                if (OutOfRangeCount == 3)
                {
                    Log.Warning("Ambient sensor values are out of range: {0}", string.Join(", ", outOfRangeSensors.Select(d => d.Name).Distinct()));
                }
            }
            else
            {
                OutOfRangeCount = 0;
            }

            if (shutterCausingOutOfRange.Any())
            {
                ShouldCloseCount++;
                if (ShouldCloseCount == 3)
                {
                    // Only the first flagged out-of-range sensor is named in the close request and
                    // the error log.
                    ShutterInterlockController.CloseShutterUntilNotice("Ambient sensor value is out of range",
                        CloseShutterReason.AmbientSensorOutOfRange, shutterCausingOutOfRange[0].Index, true);
                    Log.Error("Ambient sensor values are out of range: {0}", shutterCausingOutOfRange[0].Name);
                }
            }
            else
            {
                // The release is sent only after at least one bad check, so healthy checks in a
                // row send nothing.
                if (ShouldCloseCount != 0)
                {
                    ShutterInterlockController.EndCloseShutterUntilNotice("Ambient sensor value is out of range");
                }
                ShouldCloseCount = 0;
            }
        }

        /// <summary>
        /// Writes every active sensor that has a number; stale sensors and NaN values are skipped.
        /// </summary>
        private void LogValues()
        {
            // just one possible approach
            // log everything to 1 file
            foreach (AmbientSensorData state in (this as IAmbientSensorsService).GetState().Sensors)
            {
                if (state.IsCurrentlyActive && !double.IsNaN(state.MeasuredValue))
                {
                    string type = state.Type.ToString();
                    // The series key is the sensor name plus its type, so a digital sensor's
                    // temperature and humidity, which share a name, land in separate series.
                    SylosLogger.LogMeasurementMaybeNewDataType(state.Name + " " + type, DateTime.Now, state.MeasuredValue);
                }
            }
        }

        /// <summary>
        /// Backing store for CachedState; assign through CachedState so LastCacheDate stays in
        /// step.
        /// </summary>
        private AmbientSensorsData _CachedState { get; set; }
        /// <summary>
        /// Last snapshot built by GetState; its setter stamps LastCacheDate in UTC.
        /// </summary>
        private AmbientSensorsData CachedState
        {
            get
            {
                return _CachedState;
            }
            set
            {
                _CachedState = value;
                LastCacheDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Builds a new snapshot on each call from the filtered values. Keys with no configuration
        /// of that index, such as humidity keys (index plus 10000), are skipped here unless a
        /// configuration carries that index; digital humidity is added through
        /// ParseDigitalSensorsData instead.
        /// </summary>
        AmbientSensorsData IAmbientSensorsService.GetState()
        {
            AmbientSensorsData state = new AmbientSensorsData();
            foreach (KeyValuePair<int, SensorState> item in LastMeasuredValues)
            {
                AmbientSensorConfiguration config = Injected.Configuration.AmbientSensors.FirstOrDefault(d => d.Index == item.Key);
                if (config != null)
                {
                    if (config.IsEthMotorBoardDigital)
                    {
                        state.Sensors.AddRange(ParseDigitalSensorsData(item.Value, config));
                    }
                    else
                    {
                        state.Sensors.Add(ParseAnalogSensorData(item.Value, config));

                    }
                }
            }
            // Every call replaces the cache, so the interlock check can reuse snapshots built for
            // logging or for callers.
            CachedState = state;

            return state;
        }

        /// <summary>
        /// A sensor is active if its last reading is under 6 s old; the reader runs every 300 ms,
        /// so roughly 20 missed reads make it inactive.
        /// </summary>
        private AmbientSensorData ParseAnalogSensorData(SensorState item, AmbientSensorConfiguration config)
        {
            DateTime now = DateTime.Now;
            return new AmbientSensorData
            {
                Index = config.Index,
                Name = config.Name,
                IsCurrentlyActive = (now - item.LastValueTimeStamp).TotalSeconds < 6,
                MeasuredValue = item.LastValue,
                RequiredAccessLevel = config.RequiredAccessLevel,
                Type = config.Type,
                IsWithinAllowedRange = config.Type == ambSens.Temperature ? item.LastValue < config.MaxTemperature : item.LastValue < config.MaxHumidity,
                CloseShuttersIfExceedsMax = config.CloseShuttersIfExceedsMax
            };
        }

        /// <summary>
        /// Returns one temperature entry and, once a humidity reading exists at index plus the
        /// offset, a humidity entry that carries the same name and the offset index.
        /// </summary>
        private List<AmbientSensorData> ParseDigitalSensorsData(SensorState item, AmbientSensorConfiguration config)
        {
            List<AmbientSensorData> data = new List<AmbientSensorData>();
            DateTime now = DateTime.Now;
            data.Add(new AmbientSensorData
            {
                Index = config.Index,
                Name = config.Name,
                IsCurrentlyActive = (now - item.LastValueTimeStamp).TotalSeconds < 6,
                MeasuredValue = item.LastValue,
                RequiredAccessLevel = config.RequiredAccessLevel,
                Type = ambSens.Temperature,
                IsWithinAllowedRange = item.LastValue < config.MaxTemperature,
                CloseShuttersIfExceedsMax = config.CloseShuttersIfExceedsMax
            });
            
            // Example: a digital sensor with Index 4 keeps its humidity under key 10004, and the
            // entry reported here gets Index 10004.
            if (LastMeasuredValues.ContainsKey(config.Index + HumidityIndexOffsetForDigitalSensor))
            {
                KeyValuePair<int, SensorState> hum = LastMeasuredValues.FirstOrDefault(d => d.Key == config.Index + HumidityIndexOffsetForDigitalSensor);
                data.Add(new AmbientSensorData
                {
                    Index = config.Index + HumidityIndexOffsetForDigitalSensor,
                    Name = config.Name,
                    IsCurrentlyActive = (now - hum.Value.LastValueTimeStamp).TotalSeconds < 6,
                    MeasuredValue = hum.Value.LastValue,
                    RequiredAccessLevel = config.RequiredAccessLevel,
                    Type = ambSens.Humidity,
                    IsWithinAllowedRange = hum.Value.LastValue < config.MaxHumidity,
                    CloseShuttersIfExceedsMax = config.CloseShuttersIfExceedsMax
                });

            }
            return data;
        }
 
        /// <summary>
        /// Gives each expected board eight NaN channels so that a failed read still flows through
        /// the normal conversion path.
        /// </summary>
        private List<Tuple<int, EthTopasBoardAdcResponse>> GenerateFailedAdcResult(List<KeyValuePair<int, EthTopasBoard>> expectedBoards)
        {
            return expectedBoards.Select(d => Tuple.Create(d.Key,
                new EthTopasBoardAdcResponse { Adc0 = double.NaN, Adc1 = double.NaN, Adc2 = double.NaN, Adc3 = double.NaN, Adc4 = double.NaN, Adc5 = double.NaN, Adc6 = double.NaN, Adc7 = double.NaN })).ToList();
        }

        private void ReadAnalog(DateTime now)
        {
            // Only boards that host at least one configured ADC sensor are queried.
            List<KeyValuePair<int, EthTopasBoard>> expectedBoards =
                        EthTopasBoards.Where(d => Injected.Configuration.AmbientSensors.Where(s => s.IsEthMotorBoardADC).Select(s => s.MotorBoardIndex).Contains(d.Key)).ToList();
            List<Tuple<int, EthTopasBoardAdcResponse>> adcResults;
            try
            {
                adcResults = expectedBoards.Select(d => Tuple.Create(d.Key, d.Value.GetAdcs())).ToList();

                if (adcResults.Any(d => d == null))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                if (!WasFailureLogged)
                {
                    Log.Warning("Failed reading analog ambient sensors.");
                    Log.Debug(e, "ADC readout failed.");
                    WasFailureLogged = true;
                }
                // After an exception, every expected board gets NaN values instead of keeping its
                // previous reading.
                adcResults = GenerateFailedAdcResult(expectedBoards);
            }

            foreach (Tuple<int, EthTopasBoardAdcResponse> item in adcResults)
            {
                // Each board reports eight ADC channels; channel i maps to the thermistor sensor
                // whose board index matches and whose EthAnalogSocket converts to i.
                for (int i = 0; i < 8; i++)
                {
                    int board = item.Item1;
                    AmbientSensorConfiguration sensor = Injected.Configuration.
                        AmbientSensors.
                        Where(d => d.HardwareType == AbmientSensorHardwareType.EthMotorBoardADCThermistor10k_V0).
                        FirstOrDefault(d => d.MotorBoardIndex == board && (int)d.EthAnalogSocket == i);
                    if (sensor != null)
                    {
                        // Raw ADC values are converted according to the sensor configuration
                        // before filtering.
                        double calculatedValue = ConversionHelper.CalculateMeasuredValueFromADC(sensor, item.Item2.Values[i]);
                        AddMeasuredValue(now, calculatedValue, sensor.Index);
                    }
                }
            }
        }

        /// <summary>
        /// Each board returns four values: slots 0 and 1 are the temperatures of digital sockets 0
        /// and 1, and slots 2 and 3 are their humidities.
        /// </summary>
        private void ReadDigital(DateTime now)
        {
            List<Tuple<int, EthTopasBoardSHT11Reposnse>> tempHumidity;
            try
            {
                tempHumidity = EthTopasBoards.Where(d => Injected.Configuration.AmbientSensors.Where(s => s.IsEthMotorBoardDigital).Select(s => s.MotorBoardIndex).Contains(d.Key)).
                    Select(d => Tuple.Create(d.Key, d.Value.GetTemperatureAndHumidity())).
                    ToList();
                if (tempHumidity.Any(d => d == null))
                {
                    return;
                }
            }
            catch (Exception)
            {
                // On failure nothing is updated, so existing readings age out and become inactive
                // after 6 s.
                return;
            }
            foreach (Tuple<int, EthTopasBoardSHT11Reposnse> item in tempHumidity)
            {
                EthTopasBoardSHT11Reposnse response = item.Item2;
                for (int i = 0; i < 2; i++)
                {
                    int board = item.Item1;
                    AmbientSensorConfiguration sensor =
                        Injected.Configuration.AmbientSensors.
                        Where(d => d.HardwareType == AbmientSensorHardwareType.EthMotorBoardDigital).
                        FirstOrDefault(d => d.MotorBoardIndex == board && (int)d.EthDigitalSocket == i);

                    if (sensor != null)
                    {
                        UseDigitalSingleValue(now, sensor, response.Temp01Hum01[i], false);
                        // Example: socket 1 takes its temperature from slot 1 and its humidity
                        // from slot 3.
                        UseDigitalSingleValue(now, sensor, response.Temp01Hum01[i + 2], true);
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback that reads analog and digital boards in turn, skipping each kind when no
        /// sensor of that kind is configured.
        /// </summary>
        private void ReadEthTopasBoards()
        {
            // Stops a timer tick that arrives after Dispose from touching the boards.
            if (disposedValue || EthTopasBoards == null)
            {
                return;
            }

            // One timestamp is shared by every reading in this pass, so all sensors updated
            // together carry the same time.
            DateTime now = DateTime.Now;

            bool anyAnalog = Injected.Configuration.AmbientSensors.Any(d => d.IsEthMotorBoardADC);
            bool anyDigital = Injected.Configuration.AmbientSensors.Any(d => d.IsEthMotorBoardDigital);

            if (anyAnalog)
            {
                ReadAnalog(now);
            }

            if (anyDigital)
            {
                ReadDigital(now);
            }
        }

        /// <summary>
        /// Offset that separates a digital sensor's humidity key from its temperature key, which is
        /// the sensor index itself.
        /// </summary>
        private int HumidityIndexOffsetForDigitalSensor => 10000;

        private void UseDigitalSingleValue(DateTime now, AmbientSensorConfiguration sensor, double calculatedValue,
            bool isHumidity)
        {
            // Example: Index 7 stores temperature under 7 and humidity under 10007.
            int index = sensor.Index + (isHumidity ? HumidityIndexOffsetForDigitalSensor : 0);
            
            AddMeasuredValue(now, calculatedValue, index);
        }

        /// <summary>
        /// Creates the state for an index on its first reading, feeds the filter and stores the
        /// filter's estimate, not the raw value, as LastValue.
        /// </summary>
        private void AddMeasuredValue(DateTime now, double calculatedValue, int index)
        {
            if (!LastMeasuredValues.ContainsKey(index))
            {
                // Each index gets its own alpha-beta filter with alpha 0.2 and beta 0.1, so a
                // single spike moves the estimate only partly.
                LastMeasuredValues[index] = new SensorState { Filter = new AlphaBetaFilter { Alpha = 0.2, Beta = 0.1 } };
            }

            SensorState metadata = LastMeasuredValues[index];
            metadata.Filter.OnNewData(now, calculatedValue);
            metadata.LastValue = metadata.Filter.LastEstimate;
            metadata.LastValueTimeStamp = now;
        }

        #region IDisposable Support
        /// <summary>
        /// Also checked by ReadEthTopasBoards so reads stop once the service is disposed.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Disposes the three timers once; further calls do nothing because disposedValue is
        /// already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    EthTopasBoardReader?.Dispose();
                    LoggerLooper?.Dispose();
                    InterlockLooper?.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // No finalizer is defined in this class, so this only affects derived types that add
            // one.
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Sets nothing: Injected, LogsConfig, ShutterInterlockController and SylosLogger stay
        /// null.
        /// </summary>
        public AmbientSensorsService()
        {
        }
    }
}
