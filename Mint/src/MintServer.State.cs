using Accord;
using CommandLine;
using LibGit2Sharp;
using EvmeVia.Abstractions;
using Mint.Abstractions;
using Mint.Abstractions.Services.DataClasses;
using Mint.Configuration;
using Mint.ConfSourceControl;
using Mint.Hardware;
using Mint.Hardware.Peripherals;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Mint.SmoothWavelengthMover;
using Mint.Tools;
using Mint.Tools.Loggers;
using Mint.Tools.MoveMotorSometimes;
using Mint.TrayNotification;
using Nito.AsyncEx;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Xaml;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TelemetryMetricHelper;

namespace Mint
{
    [NotifyPropertyChanged]
    [DependencyProperty]
    internal partial class MintServer : IDisposable,
        IWavelengthControlInputs,
        IFullMotorsAccess,
        IOpticalConfiguration,
        IExternalNetworkServicesInputs,
        IOpticalConfigurationManagers,
        IMotorAndCalibrationChangesSync,
        IPowerMetersServiceInjection,
        IAmbientSensorsServiceInjection,
        IPowerFeedbacksServiceInjection,
        IShutterInterlockControllerInputs,
        ITelemetryMetricCollectorInputs,
        IShutterOpenHoursCounterInputs,
        IMoveMotorSometimesServiceInjection,
        INotificationIconInjection
    {
        /// <summary>
        /// 
        /// All of the device's external interfaces should be here. 
        /// </summary>
        internal ExternalNetworkInterfaces ExternalInterfaces { get; private set; }

        /// <summary>
        /// true after a BSA_Sleeping and false after a BSA_Awake
        /// </summary>
        private bool IsStoppedDueSleep { get; set; }

        /// <summary>
        /// Defaults sent to clients. It can only be assigned inside this class.
        /// </summary>
        internal Mint.Services.DefaultUserPreferencesData DefaultUserPreferences { get; private set; }


        #region motors
        /// <summary>
        /// this index should be synchronized with OpticalDevicesConfiguration
        /// </summary>
        private Dictionary<int, MotorController> MotorControllers { get; set; }

        /// <summary>
        /// Exposes the same dictionary instance, not a copy. Changes made through the interface are
        /// visible to the server, and the keys must stay in step with OpticalDevicesConfiguration.
        /// </summary>
        Dictionary<int, MotorController> IFullMotorsAccess.Motors => MotorControllers;

        internal IMotorHardwareService MotorFullService { get; private set; }
        #endregion

        #region shutter
        /// <summary>
        /// a full hardware service for the shutter-interlock mechanism, all direction access to it will be considered a violation when checking hardware!
        /// </summary>
        private IShutterInterlockHardwareService ShutterInterlockHardwareService { get; set; }


        /// <summary>
        /// Network services and wavelength control share this controller instance.
        /// </summary>
        ShutterInterlockController IExternalNetworkServicesInputs.ShutterInterlock => ShutterInterlock;

        #endregion

        /// <summary>
        /// 
        /// Checks for proper pump behavior, eventually used to check the pump's health
        /// </summary>
        private ProperPumpChecker ProperPumpChecker { get; set; }

        /// <summary>
        /// Devices without a manager running in their name. Currently the lens corrector and ambient sensors connected by RS232 to the ETH motor board.
        /// </summary>
        private List<IPeripheralService> Peripherals { get; }

        /// <summary>
        /// 
        /// A logger that writes, in the SylosDataLog format (comma-separated text lines), information about motor positions.
        /// We use this as an optimization so the GUI won't have to read hardware if the laser is off (it is hard to read hardware through USB-serial)
        /// </summary>
        private MotorPositionsSylosLogger MotorsPositionsLogger { get; set; }

        /// <summary>
        /// 
        /// The main laser-control module of the server.
        /// </summary>
        private IFullLaserControl LaserControl { get; set; }

        /// <summary>
        /// 
        /// The service for the shutter 
        /// </summary>
        private IShutterControlButton ShutterButton { get; set; }

        /// <summary>
        /// 
        /// The controller of the entire shutter-interlock mechanism 
        /// </summary>
        internal ShutterInterlockController ShutterInterlock { get; set; }

        /// <summary>
        /// 
        /// The controller of the shutter's running time.
        /// Since our shutter has a limited life span (each opening and closing is regarded as a toggle, when the life-cycle is over, the shutter no longer works),
        /// we count how many hours the shutter was being used and is to be used
        /// </summary>
        internal ShutterOpenHoursCounter ShutterOpenHoursCounter { get; set; }

        /// <summary>
        /// 
        /// The device can be served with power meters, which measure the intensity of the laser and allow closed-loop feedback for wavelengths.
        /// </summary>
        internal PowerMetersService PowerMeters { get; set; }

        internal IAmbientSensorsService AmbientSensors { get; set; }
        internal IPowerFeedbacksService PowerFeedbacks { get; set; }
        internal IMoveMotorSometimesService MoveMotorSometimesService { get; set; }
        internal MoveMotorsConfiguration MoveMotorConfiguration { get; set; }

        /// <summary>
        /// 
        /// A list of failures and failure types that can happen
        /// </summary>
        internal List<GeneralFailure> TempFakeFailures { get; }

        /// <summary>
        /// 
        /// The system settings for this device. 
        /// </summary>
        internal HardwareConfiguration HardwareConfiguration { get; set; }
        internal GeneralLogsConfig LogConfig { get; set; }

        public bool IsLightComposer { get; set; }


        #region failure/notifications handling
        public Mint.Configuration.GeneralConfiguration GeneralConfiguration { get; private set; }
        /// <summary>
        /// Initialised to an empty list so that failure queries work before any hardware has
        /// reported.
        /// </summary>
        List<GeneralFailure> HardwareFailures { get; set; } = new List<GeneralFailure>();
        List<GeneralPurposeMessage> GeneralPurposeMessages { get; set; } = new List<GeneralPurposeMessage>();
        #endregion



        /// <summary>
        /// Returns a new list each time, hardware failures first and then TempFakeFailures. Callers
        /// may change the result without touching the stored lists. Duplicates across the two
        /// sources are kept, so the count in ServerState includes both.
        /// </summary>
        public List<GeneralFailure> GetAllSystemsFailures()
        {
            List<GeneralFailure> combinedFailures = new List<GeneralFailure>();
            combinedFailures.AddRange(HardwareFailures);
            combinedFailures.AddRange(TempFakeFailures);
            return combinedFailures;
        }

        /// <summary>
        /// Copies into a new list so callers cannot add to or remove from the stored messages.
        /// </summary>
        public List<GeneralPurposeMessage> GetAllGeneralPurposeMessages()
        {
            List<GeneralPurposeMessage> combinedList = new List<GeneralPurposeMessage>();
            combinedList.AddRange(GeneralPurposeMessages);
            return combinedList;
        }
        #region OpticalConfiguration

        public ConfigurationManager<OpticalDevicesConfiguration> FullOpticalConfigurationInfo { get; private set; }

        /// <summary>
        /// Always reads through the manager, so it follows whichever configuration is currently
        /// active. It throws if the manager has not been assigned yet.
        /// </summary>
        public OpticalDevicesConfiguration OpticalDevicesConf => FullOpticalConfigurationInfo.ActiveConfiguration;
        OpticalDevicesConfiguration IOpticalConfiguration.OpticalDevicesConf => OpticalDevicesConf;

        public ConfigurationManager<SeparationDevicesConfiguration> FullSeparationConfigurationInfo { get; private set; }

        public ConfigurationManager<SensingConfiguration> FullSensingConfigurationInfo { get; private set; }

        /// <summary>
        /// Same rule as OpticalDevicesConf. It reflects the active separation configuration at the
        /// moment of each read.
        /// </summary>
        public SeparationDevicesConfiguration SeparationDevicesConf => FullSeparationConfigurationInfo.ActiveConfiguration;
        SeparationDevicesConfiguration IOpticalConfiguration.SeparationDevicesConf => SeparationDevicesConf;

        /// <summary>
        /// Same rule as OpticalDevicesConf, applied to the active sensing configuration.
        /// </summary>
        public SensingConfiguration SensingConf => FullSensingConfigurationInfo.ActiveConfiguration;
        #endregion

        #region WlControl

        public WavelengthControl WlControl { get; private set; }

        /// <summary>
        /// The delegate is bound to ConfPersister at the moment the property is read. ConfPersister
        /// must therefore be assigned before WavelengthControl asks for it, or the read throws.
        /// </summary>
        Action<OutputData> IWavelengthControlInputs.SaveToDisk => ConfPersister.SaveToFile<OutputData>;

        ShutterInterlockController IWavelengthControlInputs.ShutterControl => ShutterInterlock;
        #endregion

        #region

        public SmoothWavelengthSetter SmoothWavelengthSetter { get; private set; }
        #endregion

        #region saved motor positions

        /// <summary>
        /// Stays null until loaded. Network services read it through the interface, so they must
        /// handle null.
        /// </summary>
        public SavedMotorPositionsClass SavedMotorPositions { get; set; } = null;
        #endregion

        /// <summary>
        /// Stays null until loaded, and network services must handle null.
        /// </summary>
        public PresetsData Presets { get; set; } = null;

        #region ConfigurationSourceControl

        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public ConfigurationSourceControl ConfSourceControl { get; set; } = null;

        #endregion ConfigurationSourceControl

        private TelemetryMetricCollector TelemetryMetricCollector { get; set; }

        /// <summary>
        /// Created with the object, so it exists before startup begins. It is cancelled when the
        /// server closes, to stop pending work.
        /// </summary>
        private CancellationTokenSource ServerCloseCTS { get; set; } = new CancellationTokenSource();

        public static MintServer Default { get; }

        public bool StartupOk { get; private set; }


        /// <summary>
        /// The public setter only forwards to this value. Keeping the two separate lets a change
        /// hook be added without changing what callers see.
        /// </summary>
        private bool _IsStartingOrStoping { get; set; } = false;
        public bool IsStartingOrStoping
        {
            get => _IsStartingOrStoping;
            private set {
                _IsStartingOrStoping = value;
            }
        }

        public bool SanityCheckFailed { get; set; } = false;

        public bool IsDirectUSB { get; private set; } = false;
        /// <summary>
        /// Builds a new snapshot on every read, so callers get a value copy rather than live state.
        /// It reads GeneralConfiguration.SerialNumber, so it throws if the general configuration
        /// has not been loaded yet. The fatal flag is set when either a fatal failure has already
        /// been recorded or the sanity check failed.
        /// </summary>
        public ServerState ServerState
        {
            get
            {
                return new ServerState(GeneralConfiguration.SerialNumber, this.ServerStatus,
                    GetAllSystemsFailures().Count(),
                    AlreadyHasFatalFailure || SanityCheckFailed);
            }
        }

        /// <summary>
        /// Derived from two flags. While IsStartingOrStoping is set, StartupOk tells the direction:
        /// a server that already started can only be stopping, one that has not can only be
        /// starting. For example, IsStartingOrStoping true with StartupOk false gives Starting, and
        /// both false gives Stopped.
        /// </summary>
        private ServerStatus ServerStatus
        {
            get
            {
                if (IsStartingOrStoping)
                {
                    if (StartupOk)
                        return ServerStatus.Stopping;
                    else
                        return ServerStatus.Starting;
                }
                else
                {
                    if (StartupOk)
                        return ServerStatus.Started;
                    else
                        return ServerStatus.Stopped;
                }
            }
        }

        Mint.Services.IPowerMetersService IExternalNetworkServicesInputs.PowerMetersService => this.PowerMeters;

        Mint.Services.IAmbientSensorsService IExternalNetworkServicesInputs.AmbientSensorsService => AmbientSensors;
        Mint.Services.IPowerFeedbacksService IExternalNetworkServicesInputs.PowerFeedbacksService => PowerFeedbacks;
        Mint.Services.IMoveMotorSometimesService IExternalNetworkServicesInputs.MoveMotorSometimesService => MoveMotorSometimesService;

        WavelengthControl IExternalNetworkServicesInputs.WlControl => WlControl;

        Mint.SmoothWavelengthMover.SmoothWavelengthSetter IExternalNetworkServicesInputs.SmoothWavelengthSetter => SmoothWavelengthSetter;

        Mint.Services.IpAddressOrPCNameFilter IExternalNetworkServicesInputs.IpFilter => IpFilter;

        /// <summary>
        /// Same rule as the other SaveToDisk delegates: ConfPersister must exist when the property
        /// is read.
        /// </summary>
        Action<Mint.Services.IpAddressOrPCNameFilter> IExternalNetworkServicesInputs.SaveAccessControlConfiguration => ConfPersister.SaveToFile<Mint.Services.IpAddressOrPCNameFilter>;

        /// <summary>
        /// Depends on GeneralConfiguration being loaded, in the same way as ServerState.
        /// </summary>
        string IExternalNetworkServicesInputs.DeviceSerialNumber => GeneralConfiguration.SerialNumber;

        #region Configuration management

        ConfigurationManager<OpticalDevicesConfiguration> IOpticalConfigurationManagers.OpticalConfigurationManager => FullOpticalConfigurationInfo;

        ConfigurationManager<SeparationDevicesConfiguration> IOpticalConfigurationManagers.SeparationConfigurationManager => FullSeparationConfigurationInfo;

        ConfigurationManager<SensingConfiguration> IOpticalConfigurationManagers.SensingConfigurationManager => FullSensingConfigurationInfo;
        #endregion Configuration management

        SavedMotorPositionsClass IExternalNetworkServicesInputs.SavedMotorPositions => SavedMotorPositions;

        Mint.Abstractions.PresetsData IExternalNetworkServicesInputs.PresetsData => Presets;

        HardwareConfiguration IExternalNetworkServicesInputs.HardwareConfiguration => HardwareConfiguration;

        ILaserService IExternalNetworkServicesInputs.LaserService => LaserControl;
        /// <summary>
        /// Same rule: ConfPersister must be assigned before the shutter-interlock controller reads
        /// this delegate.
        /// </summary>
        Action<ShutterControlConfiguration> IShutterInterlockControllerInputs.SaveToDisk => ConfPersister.SaveToFile<ShutterControlConfiguration>;

        /// <summary>
        /// The counter and the controller receive the same hardware service instance. Both
        /// therefore see the same shutter state.
        /// </summary>
        IShutterInterlockHardwareService IShutterInterlockControllerInputs.ShutterHardware => ShutterInterlockHardwareService;
        ShutterOpenHoursCounter IExternalNetworkServicesInputs.ShutterOpenHoursCounter => ShutterOpenHoursCounter;





        /// <summary>
        /// Same rule: ConfPersister must be assigned before the shutter-hours counter reads this
        /// delegate.
        /// </summary>
        Action<ShutterOpenHours> IShutterOpenHoursCounterInputs.SaveToDisk => ConfPersister.SaveToFile<ShutterOpenHours>;

        /// <summary>
        /// Wrapped in a lambda, so ConfPersister is looked up only when the counter actually loads,
        /// not when the property is read.
        /// </summary>
        Func<ShutterOpenHours> IShutterOpenHoursCounterInputs.LoadFromDisk => () => ConfPersister.ReadFromFile<ShutterOpenHours>();

        /// <summary>
        /// The same instance that is given to the shutter-interlock controller.
        /// </summary>
        IShutterInterlockHardwareService IShutterOpenHoursCounterInputs.ShutterHardware => ShutterInterlockHardwareService;

        /// <summary>
        /// Reads WlControl directly, so WavelengthControl must be created before the counter
        /// subscribes, or the read throws.
        /// </summary>
        IObservable<OpticalSystemData> IShutterOpenHoursCounterInputs.OutputPropertyChangedSub => WlControl.OutputPropertyChanged;

        /// <summary>
        /// Deferred through a lambda, so each call returns the snapshot current at that moment.
        /// WlControl must be set by the time it is invoked.
        /// </summary>
        Func<OutputData> IShutterOpenHoursCounterInputs.GetCurrentOpticalData => () => WlControl.OutputSnapshot;

        /// <summary>
        /// The interlock controller gets only the output-control view of the full laser control.
        /// </summary>
        ILaserOutputControl IShutterInterlockControllerInputs.LaserControl => LaserControl;
    }
}
