/*
 * Collects power readings from several kinds of meter hardware: ADC channels on Ethernet motor
 * boards, USB meters, diode meters, demo meters and one reference-only meter. Each reading is
 * routed into the PowerMeter wrapper whose configuration Index matches, and a snapshot of it is
 * pushed to NewPowerMeasured subscribers. The service also keeps reference power data loaded from
 * JSON files under the measurements folder, picked by the active optical configuration name and
 * reloaded once file changes settle. The constructor loads the references, starts the folder
 * watcher, builds the wrappers and sets up optional logging; Connect must then open the hardware
 * and start the polling loops, and Dispose tears all of it down.
 */
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Services;
using Newtonsoft.Json;
using PowerMeters;
using PowerScanner.src.MeasurementData;
using Serilog;
using SyviMex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Utils;

namespace Mint.Sensing
{
    /// <summary>
    /// With a single instance, one object serves every service call, and because no synchronization
    /// context is used, watcher events, timers and meter events arrive on pool threads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class PowerMetersService : IDisposable, IPowerMeterInjection, IPowerMetersService
    {
        private IPowerMetersServiceInjection Injected { get; }

        private PowerMetersLogsConfig LogsConfig { get; }

        /// <summary>
        /// Keys in ReferencePowerDataDict are stored lowercased, so the active configuration name
        /// is lowercased before lookup. A name with no data of its own falls back to the root
        /// entry, which LoadReferencePowerMeasurements always adds.
        /// </summary>
        public AllInteractionsPowerData CurrentPowerReferenceData
        {
            get
            {
                string currentOpticalConfName = Injected.CurrentlyActiveOpticalConfigurationName.ToLowerInvariant();

                if (ReferencePowerDataDict.ContainsKey(currentOpticalConfName))
                {
                    return ReferencePowerDataDict[currentOpticalConfName];
                }
                else
                {
                    return ReferencePowerDataDict[SpecialRootConfName];
                }
            }
        }
        /// <summary>
        /// Key for JSON files placed directly in the measurements root folder; it also serves as
        /// the fallback entry for configurations without their own data.
        /// </summary>
        const string SpecialRootConfName = "6aac2ee2-2dd7-48a9-b9fb-618ef8294d21";
        private Dictionary<string, AllInteractionsPowerData> ReferencePowerDataDict { get; set; } = new Dictionary<string, AllInteractionsPowerData>();

        /// <summary>
        /// Files are read oldest-write first, and each parsed file overwrites the entry for its
        /// configuration. When several JSON files map to the same configuration, the most recently
        /// written one wins.
        /// </summary>
        private static Dictionary<string, AllInteractionsPowerData> LoadReferencePowerMeasurements()
        {
            List<FileInfo> files = Directory
                .EnumerateFiles(ApplicationFolders.PowerMeasurementsData, "*", SearchOption.AllDirectories)
                .Select(d => new FileInfo(d))
                .OrderBy(d => d.LastWriteTimeUtc).ToList();

            Dictionary<string, AllInteractionsPowerData> dict = new Dictionary<string, AllInteractionsPowerData>();
            foreach (var f in files)
            {
                AllInteractionsPowerData powerState = null;
                string confName = SpecialRootConfName;

                // The path relative to the root is split into non-empty segments, and the first
                // segment names the configuration. For example, "confA/x.json" gives
                // ["confA","x.json"], whose count of 2 selects key "confA". A bare "y.json" gives
                // one segment and stays under the root key, and deeper nesting still uses only the
                // first folder.
                var path = f.FullName.Substring(ApplicationFolders.PowerMeasurementsData.Length).Split('\\', '/').Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
                if (path.Count > 1)
                {
                    confName = path.First();
                }

                // Only .json files are parsed. Files that fail to parse or deserialize to null are
                // ignored, and .png and all other extensions are skipped.
                switch (Path.GetExtension(f.FullName).ToLowerInvariant())
                {
                    case ".json":
                        try
                        {
                            powerState = JsonConvert.DeserializeObject<AllInteractionsPowerData>(File.ReadAllText(f.FullName));
                        }
                        catch (Exception) { }
                        break;
                    case ".png":
                        break;
                    default:
                        break;
                }

                if (powerState != null)
                {
                    dict[confName.ToLowerInvariant()] = powerState;
                }
            }

            // Guarantees that the fallback entry exists even when the folder holds no usable JSON,
            // so CurrentPowerReferenceData can always resolve it.
            if (!dict.ContainsKey(SpecialRootConfName))
            {
                dict[SpecialRootConfName] = new AllInteractionsPowerData();
            }

            return dict;
        }

        /// <summary>
        /// Polls the selected Ethernet boards every 50 ms; it stays null when no board-based meters
        /// are configured.
        /// </summary>
        private Utils.UpdateStateHelper EthTopasBoardReader { get; set; } = null;

        public bool IsLaserOutputOpenOrUnknown { get; private set; } = false;

        private FileSystemWatcher MeasurementsDirWatcher { get; set; }
        /// <summary>
        /// The Subject is kept protected while only its observable view is exposed, so outside code
        /// can subscribe but cannot push values.
        /// </summary>
        protected readonly System.Reactive.Subjects.Subject<PowerMeterData> NewPowerMeasuredSub = new System.Reactive.Subjects.Subject<PowerMeterData>();
        public System.IObservable<PowerMeterData> NewPowerMeasured { get { return NewPowerMeasuredSub.AsObservable(); } }
        /// <summary>
        /// Holds only boards that at least one configured board-based meter refers to, keyed by
        /// motor board index.
        /// </summary>
        private Dictionary<int, EthTopasBoard> EthTopasBoards { get; set; } = new Dictionary<int, EthTopasBoard>();
        /// <summary>
        /// Hardware driver objects that were found and initialized; Dispose uses this list to
        /// unsubscribe and stop them.
        /// </summary>
        private List<PowerMeterBase> PMeters { get; } = new List<PowerMeterBase>();
        /// <summary>
        /// Logical meters, one per configuration entry, looked up by configuration Index whenever a
        /// driver or ADC channel produces a value.
        /// </summary>
        private List<PowerMeter> Meters { get; } = new List<PowerMeter>();
        private UpdateStateHelper LogsLooper { get; }
        private SylosLogHandler SylosLogger { get; }
        public double ExpectedPowerMultiplier { get; private set; } = 1;
        private AmbientSensorsData AmbientSensorsData { get; set; } = new AmbientSensorsData();
        public int? LaserPulsePicker { get; private set; } = null;

        public PowerMetersService()
        {
        }

        public PowerMetersService(IPowerMetersServiceInjection injected, PowerMetersLogsConfig logsConfig, string serialNumberOrAlias)
        {
            Injected = injected;

            ReferencePowerDataDict = LoadReferencePowerMeasurements();

            LogsConfig = logsConfig;

            // The watcher covers subdirectories and reacts to file names, directory names and
            // write times, since each subfolder holds one configuration's data.
            MeasurementsDirWatcher = new FileSystemWatcher(ApplicationFolders.PowerMeasurementsData)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };

            MeasurementsDirWatcher.Changed += OnChanged;
            MeasurementsDirWatcher.Created += OnChanged;
            MeasurementsDirWatcher.Deleted += OnChanged;
            MeasurementsDirWatcher.Renamed += OnRenamed;

            MeasurementsDirWatcher.EnableRaisingEvents = true;

            // A wrapper is created for every configured meter, including those whose hardware is
            // never found, so GetState can report them even without readings.
            foreach (var m in injected.Configuration.Meters.ToList())
            {
                var meter = new PowerMeter(this, m.Index);
                Meters.Add(meter);
            }

            // SylosLogger and LogsLooper stay null when logging is disabled, which is why Dispose
            // calls them with null-conditional operators.
            if (LogsConfig.IsEnabled.Value)
            {
                SylosLogger = new SylosLogHandler(LogsConfig.RootDirectory, serialNumberOrAlias, new string[0]);

                LogsLooper = new UpdateStateHelper(TimeSpan.FromMilliseconds(LogsConfig.Log1DEveryMs), LogCallback) { IgnoreExceptions = true };
            }
        }

        /// <summary>
        /// One timestamp is shared by all meters in a logging cycle. A meter whose latest
        /// measurement is invalid is skipped unless LogInvalidToo is set.
        /// </summary>
        private void LogCallback()
        {
            DateTime now = DateTime.Now;

            foreach(var m in Meters)
            {
                if (!m.LastPowerMeasurement.IsValid && !LogsConfig.LogInvalidToo)
                {
                    continue;
                }

                SylosLogger.LogMeasurementMaybeNewDataType($"{m.Configuration.Name} Power Meter", now, m.LastPower);
            }
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            SheduleReferenceDataUpdate();
        }

        private void OnRenamed(object source, RenamedEventArgs e)
        {
            SheduleReferenceDataUpdate();
        }

        /// <summary>
        /// Debounces bursts of file events. Each event bumps the counter and remembers its value,
        /// and after 3 s only the task that still sees its own value reloads. For example, events
        /// at 0, 1 and 2 s set the counter to 1, 2 and 3; the tasks waking at 3 s and 4 s see 3 and
        /// do nothing, and the one at 5 s matches, resets the counter and reloads once.
        /// </summary>
        private void SheduleReferenceDataUpdate()
        {
            NeedsReferenceDataUpdate++;
            int newState = NeedsReferenceDataUpdate;

            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(3000);

                if (newState == NeedsReferenceDataUpdate)
                {
                    NeedsReferenceDataUpdate = 0;

                    Log.Information("Updating Power references from files.");

                    ReferencePowerDataDict = LoadReferencePowerMeasurements();
                }
            });
        }

        private int NeedsReferenceDataUpdate { get; set; } = 0;

        /// <summary>
        /// Board-based meters are set up only when the injected boards object is a
        /// Dictionary&lt;int, EthTopasBoard&gt;. UpdateState runs once first, so the laser state
        /// and multiplier are filled before the first readings arrive.
        /// </summary>
        public void Connect()
        {
            var ethBoardMetersConf = Injected.Configuration.Meters.ToList().Where(d => d.HardwareType == PowerMeterHardwareEnum.EthMotorBoard && d.IsReferenceOnly == false).ToList();

            if (ethBoardMetersConf.Any() && Injected.EthMotorBoards is Dictionary<int, EthTopasBoard> ethTopasBoards)
            {
                UpdateState();
                EthTopasBoardReader = new UpdateStateHelper(TimeSpan.FromMilliseconds(50), ReadEthTopasBoardsADC);
                EthTopasBoards = ethTopasBoards.Where(board => ethBoardMetersConf.Select(d => d.MotorBoardIndex).Contains(board.Key)).ToDictionary(d => d.Key, d => d.Value);
            }

            CreateMetersOfType(PowerMeterHardwareEnum.Ophir, () => { return new OphirUSBMeter(); },
                (PowerMeterBase meter) =>
                {
                    var m = (OphirUSBMeter)meter;

                    // Picks the range whose text contains "auto", if any, so the meter chooses its
                    // own range.
                    var a = m.PowerRanges.FirstOrDefault(d => d.representation.ToLowerInvariant().Contains("auto"));
                    if (a != null)
                    {
                        m.ActivePowerRange = m.PowerRanges.IndexOf(a);
                    }
                });

            CreateMetersOfType(PowerMeterHardwareEnum.Fode, () => { return new LightConComDiode(); }, (PowerMeterBase meter) => { });

            CreateMetersOfType(PowerMeterHardwareEnum.Demo, () => { return new FakePowerMeter(); }, (PowerMeterBase _meter) =>
            {
                var meter = (FakePowerMeter)_meter;

                // The demo meter gets its last range, the one with the highest index, plus a fixed
                // hinted power.
                meter.ActivePowerRange = meter.PowerRanges.Count - 1;
                meter.HintPower(0.23);
            });

            // Only the first configuration marked reference-only is used, and it is always backed
            // by a demo meter rather than real hardware.
            CreateReferenceOnlyMeters((PowerMeterBase _meter) =>
            {
            });

            // The one-second laser-state refresh starts only when there are boards or wrappers to
            // serve.
            if (EthTopasBoards.Count > 0 || Meters.Count > 0)
            {
                Looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), UpdateState);
            }
        }

        /// <summary>
        /// StartAll is called once on a throwaway instance before any device is opened, and then a
        /// new driver is made for each matching non-reference configuration. A driver whose serial
        /// number is not found is dropped, so it is neither tracked nor subscribed.
        /// </summary>
        private void CreateMetersOfType(PowerMeterHardwareEnum meterType, Func<PowerMeterBase> createMeter, Action<PowerMeterBase> finishSetup)
        {
            var powerReflConf = Injected.Configuration.Meters.ToList().Where(d => d.HardwareType == meterType && d.IsReferenceOnly == false).ToList();
            if (powerReflConf.Any())
            {
                createMeter().StartAll();

                foreach (var meterConf in powerReflConf)
                {
                    var meter = createMeter();

                    bool foundDevice = meter.InitializeDevice(meterConf.SerialNumber);
                    if (!foundDevice)
                    {
                        continue;
                    }

                    PMeters.Add(meter);

                    finishSetup?.Invoke(meter);

                    meter.NewMeasurementAvailable += Meter_NewMeasurementAvailable;
                }
            }
        }

        private void CreateReferenceOnlyMeters(Action<PowerMeterBase> finishSetup)
        {
            var powerReflConf = Injected.Configuration.Meters.ToList().FirstOrDefault(d => d.IsReferenceOnly == true);
            if (powerReflConf != null)
            {
                new FakePowerMeter().StartAll();

                var meter = new FakePowerMeter();

                bool foundDevice = meter.InitializeDevice(powerReflConf.SerialNumber);
                if (!foundDevice)
                {
                    return;
                }

                PMeters.Add(meter);

                finishSetup?.Invoke(meter);

                meter.NewMeasurementAvailable += Meter_NewMeasurementAvailable;
            }
        }

        /// <summary>
        /// Matches the driver back to its configuration by serial number, then to the wrapper by
        /// Index. Readings from unmatched drivers are discarded, and the driver's value is
        /// multiplied by 1000 before the wrapper stores it.
        /// </summary>
        private void Meter_NewMeasurementAvailable(object sender, EventArgs e)
        {
            var baseMeter = sender as PowerMeterBase;

            var meter = Injected.Configuration.Meters.FirstOrDefault(d => d.SerialNumber == baseMeter.SerialNumber);
            if (meter == null)
            {
                return;
            }

            var pm = Meters.FirstOrDefault(d => d.Index == meter.Index);
            if (pm == null)
            {
                return;
            }

            pm.NewMeasurementAvailable(meter.Index, baseMeter.LastMeasuredPower * 1000);

            NewPowerMeasuredSub.OnNext(GetPowerMeterData(pm));
        }

        /// <summary>
        /// The multiplier is attenuation times one over the pulse-picker divider. For example,
        /// attenuator 100 with divider 4 gives 1 × 0.25 = 0.25. When the laser is disconnected the
        /// multiplier is 1, the output is treated as possibly open and the pulse picker is null.
        /// </summary>
        private void UpdateState()
        {
            var laserState = Injected.LaserState;

            ExpectedPowerMultiplier = laserState.IsConnected ? (laserState.AttenuatorPercentage / 100) * (1d / laserState.PulsePickerDivider) : 1;
            // The output counts as open only when it is enabled and the attenuator is above 20
            // percent.
            IsLaserOutputOpenOrUnknown = laserState.IsConnected ? laserState.IsOutputEnabled && laserState.AttenuatorPercentage > 20 : true;
            LaserPulsePicker = laserState.IsConnected ? laserState.PulsePickerDivider : null;

            AmbientSensorsData = Injected.AmbientSensorsService.GetState();
        }

        /// <summary>
        /// Wrappers without a configured name are left out of the returned state.
        /// </summary>
        Mint.Services.PowerMetersData IPowerMetersService.GetState()
        {
            var state = new Mint.Services.PowerMetersData();

            state.MeasuredPowerOutOfBandMultiplier = ExpectedPowerMultiplier;

            foreach (var m in Meters)
            {
                if (string.IsNullOrWhiteSpace(m?.Configuration?.Name))
                {
                    continue;
                }

                var pmData = GetPowerMeterData(m);

                state.Meters.Add(pmData);
            }

            return state;
        }

        private UpdateStateHelper Looper { get; set; } = null;

        /// <summary>
        /// The last valid value is flagged as latched when the configuration asks for latching and
        /// the current reading is invalid. The too-low warning is raised only for valid readings
        /// below the configured percent of the expected value.
        /// </summary>
        private static PowerMeterData GetPowerMeterData(PowerMeter item)
        {
            PowerMeterData pmData = new PowerMeterData()
            {
                IsReferenceOnly = item.Configuration.IsReferenceOnly,
                Purpose = item.Configuration.Purpose,
                RequiredAccessLevel = item.Configuration.RequiredAccessLevel,
                LastMeasured = item.LastPowerMeasurement,
                LastValidMeasured = item.LastValidPowerMeasurement,
                IsLastValidLatched = item.Configuration.LatchLastValidValue && item.LastPowerMeasurement.IsValid == false,
                Index = item.Index,
                Name = item.Configuration.Name,
                Units = item.Configuration.Units
            };

            pmData.IsTooLowWarningActive = item.Configuration.WarnIfPowerTooLow && pmData.LastMeasured.IsValid && pmData.LastMeasured.AsExpectedValueInPercents < item.Configuration.WarnIfPowerTooLowLevelPercent;

            return pmData;
        }

        /// <summary>
        /// An exception from any board abandons the whole cycle, and no board's values are
        /// published for it.
        /// </summary>
        private void ReadEthTopasBoardsADC()
        {
            if (disposedValue == true || EthTopasBoards == null)
            {
                return;
            }

            List<Tuple<int, EthTopasBoardAdcResponse>> adcs;
            try
            {
                adcs = EthTopasBoards.Select(d => Tuple.Create(d.Key, d.Value.GetAdcs())).ToList();
                if (adcs.Any(d => d == null))
                {
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            foreach (var info in adcs)
            {
                var values = info.Item2.Values;
                // Each board response has eight channels, 0 to 7, and each maps to the meter
                // configured with that board index and socket. Channels with no configured meter
                // or wrapper are skipped, and a value is scaled by 1000 just as driver readings
                // are.
                for (int i = 0; i <= 7; i++)
                {
                    var board = info.Item1;
                    var meter = Injected.Configuration.Meters.Where(d => d.HardwareType == PowerMeterHardwareEnum.EthMotorBoard).ToList().FirstOrDefault(d => d.MotorBoardIndex == board && (int)d.Socket == i);
                    if (meter == null)
                    {
                        continue;
                    }

                    var pm = Meters.FirstOrDefault(d => d.Index == meter.Index);
                    if (pm == null)
                    {
                        continue;
                    }

                    pm.NewMeasurementAvailable(meter.Index, values[i] * 1000);

                    NewPowerMeasuredSub.OnNext(GetPowerMeterData(pm));
                }
            }
        }

        /// <summary>
        /// These explicit members give PowerMeter wrappers, which receive this service as their
        /// injection, access to output, reference and shutter data without exposing it publicly.
        /// </summary>
        OutputData IPowerMeterInjection.Output => Injected.Output;
        AllInteractionsPowerData IPowerMeterInjection.ReferenceMeasurements => CurrentPowerReferenceData;
        ShutterInterlockState IPowerMeterInjection.Shutters => Injected.Shutters;

        /// <summary>
        /// Returns the sensor with the given index from the snapshot taken in UpdateState, or null
        /// when there is no snapshot or no such sensor.
        /// </summary>
        AmbientSensorData IPowerMeterInjection.MaybeGetAmbientSensorData(int ambientSensorIndex)
        {
            if (AmbientSensorsData == null)
            {
                return null;
            }

            return AmbientSensorsData.Sensors.FirstOrDefault(d => d.Index == ambientSensorIndex);
        }

        CommonMotorClientBase IPowerMeterInjection.MaybeGetMotor(int index)
        {
            return Injected.MaybeGetMotor(index);
        }

        PowerMeterConfiguration IPowerMeterInjection.Configuration(int index)
        {
            return Injected.Configuration.Meters.FirstOrDefault(d => d.Index == index);
        }

        #region IDisposable Support
        /// <summary>
        /// Also checked by ReadEthTopasBoardsADC, so board polling stops doing work once disposal
        /// has begun.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// The flag makes repeated calls harmless. Loops and the watcher are disposed first so no
        /// new polling or reloads start while devices are being stopped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Looper?.Dispose();
                    MeasurementsDirWatcher?.Dispose();
                    EthTopasBoardReader?.Dispose();
                    SylosLogger?.Dispose();
                    LogsLooper?.Dispose();

                    // Each driver is unsubscribed before it is stopped, so readings raised during
                    // shutdown no longer reach the wrappers that are about to be disposed.
                    foreach(var m in PMeters)
                    {
                        m.NewMeasurementAvailable -= Meter_NewMeasurementAvailable;
                        m.StopDevice(true);
                    }

                    Meters.ForEach(d => { d?.Dispose(); });
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
