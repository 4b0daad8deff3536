/*
 * Runs the server as one shared instance that can be started, stopped and started again.
 * MainAsNewTask runs Startup on a pool thread under StartStopLock; Startup reads each
 * configuration file through ConfigurationPersister, migrates and sanity-checks them, then builds
 * the laser control, motors, wavelength control, sensing services, pump checker and network
 * interfaces, adding each disposable part to StartedResources. StopAll takes the same lock,
 * cancels ServerCloseCTS, optionally saves state, and disposes everything in reverse order of
 * creation. The explicit interface members hand the services the live server state they read while
 * running.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Abstractions;
using Mint.Abstractions.Services.DataClasses;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Hardware.Peripherals;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Mint.SmoothWavelengthMover;
using Mint.Tools.MoveMotorSometimes;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TelemetryMetricHelper;
using Utils;

namespace Mint
{
    /// <summary>
    /// Start, stop and the members the services read from the server.
    /// </summary>
    internal partial class MintServer
    {
        static MintServer()
        {
            // The constructor is private, so this is the instance the rest of the program reaches
            // as Default.
            Default = new MintServer();
        }

        private MintServer() : this(default(PostSharp.Aspects.ConstructorDepth))
        {
            ServerCreatedDateTime = DateTime.UtcNow;
            // These collections outlive a single start: DisposeStartedResources empties
            // MotorControllers and Peripherals but does not replace them.
            ToDoList = new List<Action>();
            MotorControllers = new Dictionary<int, MotorController>();
            Peripherals = new List<IPeripheralService>();
            TempFakeFailures = new List<GeneralFailure>();
            HardwareConfigurationFileUri = Path.Combine(ApplicationFolders.SettingsFolder, ConfigurationFileNames.Motors);
        }

        private bool _AlreadyHasFatalFailure;
        private System.Windows.Input.ICommand _OpenConfigurationFolderCommand;
        private System.Windows.Input.ICommand _EnumerateAllDevicesCommand;

        /// <summary>
        /// Drivers and providers created while the motor services are built; disposed on stop.
        /// </summary>
        private List<IDisposable> ToDispose { get; } = new List<IDisposable>();

        /// <summary>
        /// Everything made by one start, disposed in reverse order on stop.
        /// </summary>
        private List<IDisposable> StartedResources { get; } = new List<IDisposable>();

        /// <summary>
        /// MainAsNewTask and StopAll both lock on this, so a start and a stop never run at the same
        /// time; a second caller waits until the first finishes.
        /// </summary>
        private readonly object StartStopLock = new object();

        private void OnInstanceConstructed()
        {
            OpenConfigurationFolderCommand = new RelayCommand<object>(() => Process.Start(ApplicationFolders.ConfigurationFolder));
            // Discovery runs inside Task.Run, so the command returns at once and the devices found
            // are only written to the log.
            EnumerateAllDevicesCommand = new RelayCommand<object>(() => Task.Run(() =>
                MintServicesClientHelpers.LocateDevices().ForEach(d => Log.Information("Found device {sn} at {address}:{port}.", d.SerialNumber, d.Address, d.RestPort))));
        }

        /// <summary>
        /// The configuration files and the type each one stores, relative to the settings folder.
        /// </summary>
        private static Dictionary<Type, string> ConfigurationFilesMap => new Dictionary<Type, string>
        {
            { typeof(HardwareConfiguration), ConfigurationFileNames.Motors },
            { typeof(GeneralConfiguration), ConfigurationFileNames.General },
            { typeof(ConfigurationManager<OpticalDevicesConfiguration>), ConfigurationFileNames.Optical },
            { typeof(ConfigurationManager<SeparationDevicesConfiguration>), ConfigurationFileNames.Separation },
            { typeof(ConfigurationManager<SensingConfiguration>), ConfigurationFileNames.SensingConfig },
            { typeof(SavedMotorPositionsClass), ConfigurationFileNames.SavedMotorPositions },
            { typeof(PresetsData), ConfigurationFileNames.Presets },
            { typeof(DefaultUserPreferencesData), ConfigurationFileNames.DefaultUserPreferences },
            { typeof(IpAddressOrPCNameFilter), ConfigurationFileNames.AccessControl },
            { typeof(ShutterControlConfiguration), ConfigurationFileNames.Shutter },
            { typeof(LaserControlConfiguration), ConfigurationFileNames.LaserControl },
            { typeof(GeneralLogsConfig), ConfigurationFileNames.GeneralLogConfig },
            { typeof(MoveMotorsConfiguration), ConfigurationFileNames.MoveMotorSometimes },
            { typeof(SavedMotorPosition), ConfigurationFileNames.MotorPositions },
            { typeof(OutputData), ConfigurationFileNames.ActualOutput },
            { typeof(ShutterOpenHours), ConfigurationFileNames.OutputOpenHours },
            { typeof(MoveMotorsPersistData), ConfigurationFileNames.MoveMotorSometimesState },
        };

        /// <summary>
        /// Starts the server on a worker thread. A running or starting server is left alone.
        /// </summary>
        public Task MainAsNewTask()
        {
            // Exceptions from Startup are caught and logged inside the task, so the returned task
            // completes normally even when startup fails; callers learn the outcome from
            // StartupOk.
            return Task.Run(() =>
            {
                lock (StartStopLock)
                {
                    // Because the lock is held, a call made while another start is running waits
                    // here and then returns without starting twice.
                    if (StartupOk)
                        return;
                    SetStartingOrStopping(true);
                    try
                    {
                        Startup();
                        StartupOk = true;
                        Log.Information("Server {sn} started.", GeneralConfiguration.SerialNumber);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Server startup failed: {message}", e.Message);
                        ApplicationInsightsWeaver.Logger.TrackException(new ExceptionTelemetry(e) { SeverityLevel = SeverityLevel.Critical });
                        // A failed start leaves StartupOk false and releases whatever the partial
                        // start created, so a later MainAsNewTask begins from empty lists.
                        DisposeStartedResources();
                    }
                    finally
                    {
                        SetStartingOrStopping(false);
                    }
                }
            });
        }

        /// <summary>
        /// The startup chain; each step needs the ones before it.
        /// </summary>
        private void Startup()
        {
            // A new source each start, because StopAll cancels the previous one and a cancelled
            // source cannot be reused.
            ServerCloseCTS = new CancellationTokenSource();
            AlreadyHasFatalFailure = false;
            HardwareFailures.Clear();

            // Every ReadFromFile and SaveToFile below depends on this persister and its
            // type-to-file map, so it has to be created first.
            ConfPersister = new ConfigurationPersister(ConfigurationFilesMap, ApplicationFolders.SettingsFolder);
            Directory.CreateDirectory(Path.Combine(ApplicationFolders.SettingsFolder, "State"));
            CreateConfigurationFolderAndFiles();

            RestoreMotorParamsFromVault();
            // Item1 is true only when the migration changed something; only then is the migrated
            // configuration in Item2 written back.
            var migrated = new HardwareConfigurationMigrator().Migrate(ConfPersister.ReadFromFile<HardwareConfiguration>());
            if (migrated.Item1)
            {
                ConfPersister.SaveToFile(migrated.Item2);
            }
            // The migration reads the sensing file's active configuration, which a first-start
            // default file lacks; Setup adds a "Default" one and saves it.
            ConfPersister.ReadFromFile<ConfigurationManager<SensingConfiguration>>().Setup(MotorControllers.GetFreshMotorName, ConfPersister.SaveToFile);
            MigratePowerFeedbackFilterParams();

            // An empty or blank problem text means the configuration passed; any text throws,
            // which MainAsNewTask logs before disposing what was started.
            var problems = CheckConfigurationSanity();
            SanityCheckFailed = !string.IsNullOrWhiteSpace(problems);
            if (SanityCheckFailed)
            {
                throw new InvalidOperationException("Configuration sanity check failed:" + Environment.NewLine + problems);
            }

            GeneralConfiguration = ConfPersister.ReadFromFile<GeneralConfiguration>();
            HardwareConfiguration = ConfPersister.ReadFromFile<HardwareConfiguration>();
            LogConfig = ConfPersister.ReadFromFile<GeneralLogsConfig>();
            // Each logger writes under the common root (not stored per logger); one left unset
            // logs when that folder exists.
            foreach (var log in new LogConfigBase[] { LogConfig.MotorPositions, LogConfig.ADCAndTemperature, LogConfig.PowerMeters, LogConfig.PowerFeedbacks, LogConfig.AmbientSensors })
            {
                log.RootDirectory = LogConfig.RootDirectory;
                log.IsEnabled = log.IsEnabled ?? (!string.IsNullOrWhiteSpace(LogConfig.RootDirectory) && Directory.Exists(LogConfig.RootDirectory));
            }
            SetAsDemoFromOldStyleMotorsOnlyDemo();
            var asDemo = GeneralConfiguration.IsDemo;

            FullOpticalConfigurationInfo = ConfPersister.ReadFromFile<ConfigurationManager<OpticalDevicesConfiguration>>();
            FullOpticalConfigurationInfo.Setup(MotorControllers.GetFreshMotorName, ConfPersister.SaveToFile);
            FullSeparationConfigurationInfo = ConfPersister.ReadFromFile<ConfigurationManager<SeparationDevicesConfiguration>>();
            FullSeparationConfigurationInfo.Setup(MotorControllers.GetFreshMotorName, ConfPersister.SaveToFile);
            // The sensing file is read again so the instance kept here reflects what the earlier
            // Setup call saved.
            FullSensingConfigurationInfo = ConfPersister.ReadFromFile<ConfigurationManager<SensingConfiguration>>();
            FullSensingConfigurationInfo.Setup(MotorControllers.GetFreshMotorName, ConfPersister.SaveToFile);

            SavedMotorPositions = ConfPersister.ReadFromFile<SavedMotorPositionsClass>();
            ConvertSavedMotorPositionsToIncludeUnits(SavedMotorPositions);
            SavedMotorPositions.Setup(ConfPersister.SaveToFile);
            Presets = ConfPersister.ReadFromFile<PresetsData>();
            Presets.Setup(ConfPersister.SaveToFile);
            DefaultUserPreferences = ConfPersister.ReadFromFile<DefaultUserPreferencesData>();
            IpFilter = ConfPersister.ReadFromFile<IpAddressOrPCNameFilter>();
            // Each disposable is added right after it is created, so a failure later in Startup
            // still disposes it.
            StartedResources.Add(IpFilter);
            MoveMotorConfiguration = ConfPersister.ReadFromFile<MoveMotorsConfiguration>();
            try
            {
                // Source control is optional: if it cannot be created, startup continues with
                // ConfSourceControl null, and later commits use the null-conditional call.
                ConfSourceControl = new ConfSourceControl.ConfigurationSourceControl(ApplicationFolders.SettingsFolder);
                ConfSourceControl.Commit("Server started.");
            }
            catch (Exception e)
            {
                ConfSourceControl = null;
                Log.Warning(e, "Configuration source control is not available.");
            }

            StartedResources.AddRange(SetupLaserControl(asDemo));

            PatchAutoAddresesForMotorBoards();
            StartedResources.AddRange(InitializeMotorsService(asDemo));
            SetDefaultEthMotorBoardNames();

            // The output state is restored from its file; StopAll with saveState writes
            // OutputSnapshot back to the same file.
            WlControl = new WavelengthControl(ConfPersister.ReadFromFile<OutputData>(), this);
            StartedResources.Add(WlControl);
            // The smooth setter drives WlControl's setting method, so it must be built after
            // WlControl.
            SmoothWavelengthSetter = new SmoothWavelengthSetter(this, WlControl.ExecuteWavelengthSettingForSmoothSetter);
            StartedResources.Add(SmoothWavelengthSetter);
            ShutterOpenHoursCounter = new ShutterOpenHoursCounter(this);
            StartedResources.Add(ShutterOpenHoursCounter);

            var ambient = new AmbientSensorsService(this, ShutterInterlock, LogConfig.AmbientSensors, DeviceNameForLogsOrAlias);
            AmbientSensors = ambient;
            // Added to StartedResources before Connect, so a connection that throws still leaves
            // the service to be disposed.
            StartedResources.Add(ambient);
            ambient.Connect();
            PowerMeters = new PowerMetersService(this, LogConfig.PowerMeters, DeviceNameForLogsOrAlias);
            StartedResources.Add(PowerMeters);
            PowerMeters.Connect();
            // Feedbacks receive the power meters' NewPowerMeasured, so the power meters must exist
            // first.
            var feedbacks = new PowerFeedbacksService(this, LogConfig.PowerFeedbacks, DeviceNameForLogsOrAlias, PowerMeters.NewPowerMeasured);
            PowerFeedbacks = feedbacks;
            StartedResources.Add(feedbacks);

            var mover = new MoveMotorSometimesService(this, ConfPersister.ReadFromFile<MoveMotorsPersistData>());
            MoveMotorSometimesService = mover;
            StartedResources.Add(mover);
            TelemetryMetricCollector = new TelemetryMetricCollector(this, TimeSpan.FromMinutes(10));
            StartedResources.Add(TelemetryMetricCollector);
            // The required preset is read through a lambda on each five-second check, so switching
            // the active optical configuration takes effect without a restart.
            ProperPumpChecker = new ProperPumpChecker(() => OpticalDevicesConf.RequiredPumpConfiguration, LaserControl, ShutterInterlock, TimeSpan.FromSeconds(5));
            StartedResources.Add(ProperPumpChecker);

            ExternalInterfaces = new ExternalNetworkInterfaces();
            StartedResources.Add(ExternalInterfaces);
            // The network interfaces start after all the services above are built, so requests
            // arriving through them find those services.
            ExternalInterfaces.StartAll(GeneralConfiguration.RestServicesPort, this);

            // SlowLoop gets the token that StopAll cancels.
            SlowLoop(ServerCloseCTS.Token);
        }

        /// <summary>
        /// Stops the server; it can be started again. With saveState the motor positions, the
        /// output and a pending hardware configuration change are written first.
        /// </summary>
        public void StopAll(bool saveState)
        {
            lock (StartStopLock)
            {
                // Nothing to do when no start succeeded and nothing is left from one; after a
                // failed start the lists were already emptied.
                if (!StartupOk && !StartedResources.Any())
                    return;
                SetStartingOrStopping(true);
                try
                {
                    // Cancellation comes before saving and disposal.
                    ServerCloseCTS.Cancel();
                    // State is saved only after a successful start, since ConfPersister and
                    // WlControl may not exist otherwise.
                    if (saveState && StartupOk)
                    {
                        ToDoList.ToList().ForEach(a => a());
                        ToDoList.Clear();
                        SaveMotorPositions();
                        ConfPersister.SaveToFile(WlControl.OutputSnapshot);
                    }
                    DisposeStartedResources();
                    Log.Information("Server stopped.");
                }
                finally
                {
                    // StartupOk is reset in finally, so the server counts as stopped even if
                    // saving throws.
                    StartupOk = false;
                    SetStartingOrStopping(false);
                }
            }
        }

        private void DisposeStartedResources()
        {
            // The two lists are joined and reversed, so ToDispose items go first, then
            // StartedResources newest first; for StartedResources [IpFilter, laser, WlControl] the
            // order is WlControl, laser, IpFilter. Both lists are cleared before disposing, so a
            // repeated call finds nothing to dispose again.
            var resources = StartedResources.Concat(ToDispose).Reverse().ToList();
            StartedResources.Clear();
            ToDispose.Clear();
            foreach (var resource in resources)
            {
                try
                {
                    resource?.Dispose();
                }
                catch (Exception e)
                {
                    // A failing Dispose is only logged, so one bad resource does not stop the
                    // others from being released.
                    Log.Warning(e, "Disposing {resource} failed.", resource.GetType().Name);
                }
            }
            // Motor and peripheral registries are emptied so the next start rebuilds them from
            // configuration.
            MotorControllers.Clear();
            Peripherals.Clear();
        }

        private void SetStartingOrStopping(bool value)
        {
            // StartupOk and ServerState are notified together with the flag, since bindings to
            // them change whenever a start or stop begins or ends.
            IsStartingOrStoping = value;
            OnPropertyChanged(nameof(IsStartingOrStoping));
            OnPropertyChanged(nameof(StartupOk));
            OnPropertyChanged(nameof(ServerState));
        }

        /// <summary>
        /// Stops the server, saving its state. MainAsNewTask may start it again afterwards.
        /// </summary>
        public void Dispose()
        {
            // StopAll runs on every call, while the power-mode handler is removed only on the
            // first, guarded by disposedValue.
            StopAll(true);
            if (!disposedValue)
            {
                Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChange;
                disposedValue = true;
            }
        }

        /// <summary>
        /// Starts a new instance of the program with the same arguments (as administrator when
        /// asked, marked so it does not ask again) and ends this one.
        /// </summary>
        public void RelaunchMyself(bool asAdmin)
        {
            // The admin marker is removed first and added back only for asAdmin, so it appears at
            // most once; e.g. arguments [a b, --previouslyRequestedAdmin] with asAdmin false
            // become "a b" in quotes.
            var args = Environment.GetCommandLineArgs().Skip(1).Where(a => a != "--previouslyRequestedAdmin").ToList();
            if (asAdmin)
                args.Add("--previouslyRequestedAdmin");
            // Every argument is wrapped in quotes, so one containing spaces stays one argument.
            var start = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                // Shell execute is needed for the runas verb, which asks Windows for elevation; an
                // empty verb starts the program normally.
                UseShellExecute = true,
                Verb = asAdmin ? "runas" : ""
            };
            // The server is stopped and its state saved before the new instance starts, then this
            // process exits.
            Dispose();
            Process.Start(start);
            Environment.Exit(0);
        }

        #region members read by the services

        public bool OnOpticalConfigurationChange(string guid)
        {
            // Both configuration kinds share one check and differ only in the label used in the
            // log and history.
            return OnConfigurationChange("Optical", guid);
        }

        public bool OnSensingConfigurationChange(string guid)
        {
            return OnConfigurationChange("Sensing", guid);
        }

        /// <summary>
        /// A configuration cannot be switched while a wavelength is being set; otherwise the switch
        /// is kept and recorded in the configuration history.
        /// </summary>
        private bool OnConfigurationChange(string kind, string guid)
        {
            // The comparison with true also covers a null WlControl, such as before startup, in
            // which case the switch is allowed.
            if (WlControl?.OutputSnapshot.IsWavelengthSettingInProgress == true)
            {
                Log.Warning("{kind} configuration {guid} was not activated: a wavelength is being set.", kind, guid);
                // Returning false tells the caller the configuration was not activated.
                return false;
            }
            Log.Information("{kind} configuration {guid} activated.", kind, guid);
            ConfSourceControl?.Commit(kind + " configuration " + guid + " activated.");
            return true;
        }

        /// <summary>
        /// Separation points that name a renamed position follow the new name, in every separation
        /// configuration.
        /// </summary>
        public void InformAboutNamedMotorPositionChanges(int motorIndex, List<NamedMotorPosition> oldNames, List<NamedMotorPosition> newNames)
        {
            // Each separation configuration updates its own points; the whole set is then saved
            // once.
            FullSeparationConfigurationInfo.GetConfigurations().ForEach(c => c.InformAboutNamedMotorPositionChanges(motorIndex, oldNames, newNames));
            ConfPersister.SaveToFile(FullSeparationConfigurationInfo);
        }

        public CommonMotorClientBase MaybeGetMotor(int index)
        {
            // Returns null for an index with no controller, including after a stop has cleared the
            // dictionary.
            return MotorControllers.TryGetValue(index, out var motor) ? motor : null;
        }

        public bool AreAnyMotorsHoming()
        {
            // With no motors this is false.
            return MotorControllers.Values.Any(m => m.IsHoming);
        }

        /// <summary>
        /// These explicit members are evaluated on each access, so services always read the
        /// server's current objects rather than copies taken at construction.
        /// </summary>
        IShutterControlButton IShutterInterlockControllerInputs.ShutterButtonService => ShutterButton;

        SensingConfiguration IPowerMetersServiceInjection.Configuration => SensingConf;
        SensingConfiguration IAmbientSensorsServiceInjection.Configuration => SensingConf;
        SensingConfiguration IPowerFeedbacksServiceInjection.Configuration => SensingConf;

        OutputData IPowerMetersServiceInjection.Output => WlControl.OutputSnapshot;

        FullLaserState IPowerMetersServiceInjection.LaserState => LaserControl.GetStatus();

        /// <summary>
        /// A new ShutterInterlockService is created on each read to get the current state.
        /// </summary>
        ShutterInterlockState IPowerMetersServiceInjection.Shutters => new ShutterInterlockService().GetState();

        string IPowerMetersServiceInjection.CurrentlyActiveOpticalConfigurationName => OpticalDevicesConf.Name;

        string IPowerMetersServiceInjection.CalibrationFilesDirectory => ApplicationFolders.PowerMeasurementsData;

        IAmbientSensorsService IPowerMetersServiceInjection.AmbientSensorsService => AmbientSensors;

        /// <summary>
        /// The boards of the Eth motor board service, alone or inside a mixed service; null when
        /// there is none.
        /// </summary>
        public Dictionary<int, EthTopasBoard> EthMotorBoards
        {
            get
            {
                // A direct Eth service is used as is; inside a mixed service the first Eth one is
                // taken; with neither, eth stays null and so does the result.
                var eth = MotorFullService as EthMotorBoardServiceV0
                    ?? (MotorFullService as MixedHardwareMotorsService)?.Services.OfType<EthMotorBoardServiceV0>().FirstOrDefault();
                return eth?.GetBoards();
            }
        }

        /// <summary>
        /// Falls back to a multiplier of 1 while PowerMeters is null.
        /// </summary>
        double IPowerFeedbacksServiceInjection.MeasuredPowerOutOfBandMultiplier => PowerMeters?.ExpectedPowerMultiplier ?? 1;

        TelemetryClient ITelemetryMetricCollectorInputs.TelClient => ApplicationInsightsWeaver.Logger.Client;

        OutputData ITelemetryMetricCollectorInputs.OutputData => WlControl.OutputSnapshot;

        bool ITelemetryMetricCollectorInputs.IsShutterOpen => ShutterInterlock.IsShutterOpen;

        IPowerMetersService ITelemetryMetricCollectorInputs.PowerMeters => PowerMeters;

        IFullMotorsAccess ITelemetryMetricCollectorInputs.Motors => this;

        MoveMotorsConfiguration IMoveMotorSometimesServiceInjection.GetConfiguration()
        {
            return MoveMotorConfiguration;
        }

        void IMoveMotorSometimesServiceInjection.SaveConfiguration(MoveMotorsConfiguration config)
        {
            // The configuration is kept in memory for GetConfiguration and written to its file.
            MoveMotorConfiguration = config;
            ConfPersister.SaveToFile(config);
        }

        void IMoveMotorSometimesServiceInjection.SavePersistData(MoveMotorsPersistData data)
        {
            ConfPersister.SaveToFile(data);
        }

        /// <summary>
        /// Light leaves the device: the shutter is open and a connected laser has its output on.
        /// </summary>
        bool IMoveMotorSometimesServiceInjection.GetIsOutputEnabled()
        {
            // For example, shutter open with no laser connected counts as output; shutter open
            // with a connected laser whose output is off does not; a closed shutter never does.
            return ShutterInterlock.IsShutterOpen && (!LaserControl.IsConnected || LaserControl.IsOutputEnabled);
        }

        #endregion
    }
}
