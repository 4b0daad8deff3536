using Accord.Math.Optimization;
using CanProviders;
using CanProviders.Komodo;
using Cyotek.Collections.Generic;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using MoreLinq;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.ConfSourceControl;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Hardware.HarpiaV0;
using Mint.Hardware.PI;
using Mint.Hardware.PiezoV0;
using Mint.Hardware.Topas3;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Mint.SmoothWavelengthMover;
using Mint.Telemetry;
using Mint.Tools.Loggers;
using Mint.Tools.MoveMotorSometimes;
using Newtonsoft.Json;
using PostSharp.Patterns.Threading;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using UdpLocatorV2;
using ConfSourceControl = Mint.ConfSourceControl;
using Timer = System.Timers.Timer;

namespace Mint
{
    /// <summary>
    /// Contains the business logic. Works headless.
    /// </summary>
    internal sealed partial class MintServer : IDisposable, IWavelengthControlInputs, IFullMotorsAccess, IOpticalConfiguration, Mint.Services.IExternalNetworkServicesInputs,
        IOpticalConfigurationManagers, IMotorAndCalibrationChangesSync, Sensing.IPowerMetersServiceInjection, Sensing.IAmbientSensorsServiceInjection, Sensing.IPowerFeedbacksServiceInjection, IShutterInterlockControllerInputs, ITelemetryMetricCollectorInputs, Services.IShutterOpenHoursCounterInputs, Tools.MoveMotorSometimes.IMoveMotorSometimesServiceInjection,
        TrayNotification.INotificationIconInjection, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Subject behind the general failure notifications.
        /// </summary>
        private readonly Subject<GeneralFailure> GeneralFailureOccuredSub = new Subject<GeneralFailure>();

        public readonly DateTime ServerCreatedDateTime;

        /// <summary>
        /// Deferred work queue; the Schedule methods add a save delegate only if an equal one is
        /// not already queued, so a burst of property changes queues one save.
        /// </summary>
        private List<Action> ToDoList {set;get;}

        private void ScheduleToSaveHardwareConfiguration()
        {
            // Delegates from the same method on the same instance compare equal, so the freshly
            // created SaveHardwareConfiguration delegate is found by Contains if it is already
            // queued.
            if (!ToDoList.Contains(SaveHardwareConfiguration)) ToDoList.Add(SaveHardwareConfiguration);
        }

        private void ScheduleToSaveMotorPositions()
        {
            if (!ToDoList.Contains(SaveMotorPositions))
            {
                ToDoList.Add(SaveMotorPositions);
            }
        }

        TwinsShuttersHack TwinsShuttersHack { set; get; }


        /// <summary>
        /// Ignores senders that are not MotorController and property names not listed. A
        /// TargetPosition change queues a positions save. The three safety flags pass their current
        /// value as the condition, so the shutters are held when a flag becomes true and released
        /// when it becomes false. The other listed settings are copied into the matching
        /// MotorConfiguration and a hardware configuration save is queued.
        /// </summary>
        private void HandleMotorControllerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var src = sender as MotorController;
            if (src == null) return;

            string warningMessage;
            switch (e.PropertyName)
            {
                case nameof(MotorController.TargetPosition):
                    ScheduleToSaveMotorPositions();
                    break;
                // Forbidden range and approaching it share one reason but use different message
                // text, so each flag has its own start and end pair.
                case nameof(MotorController.IsInForbiddenRange):
                    warningMessage = "Motor " + src.Index + " (" + src.Title + ") is in forbidden range.";
                    CloseShuttersIfReason(src.Index, src.Title, src.IsInForbiddenRange, warningMessage, CloseShutterReason.MotorForbiddenRange);
                    break;
                case nameof(MotorController.ApproachingForbiddenRange):
                    warningMessage = "Motor " + src.Index + " (" + src.Title + ") is approaching forbidden range.";
                    CloseShuttersIfReason(src.Index, src.Title, src.ApproachingForbiddenRange, warningMessage, CloseShutterReason.MotorForbiddenRange);
                    break;
                case nameof(MotorController.IsHoming):
                    warningMessage = "Motor " + src.Index + " (" + src.Title + ") is homing.";
                    CloseShuttersIfReason(src.Index, src.Title, src.IsHoming, warningMessage, CloseShutterReason.MotorHoming);
                    break;
                // First throws InvalidOperationException if HardwareConfiguration has no motor
                // with this index.
                case nameof(MotorController.Acceleration):
                    HardwareConfiguration.Motors.First(m => m.Index == src.Index).Acceleration = src.Acceleration;
                    ScheduleToSaveHardwareConfiguration();
                    break;
                case nameof(MotorController.MaximalVelocity):
                    HardwareConfiguration.Motors.First(m => m.Index == src.Index).MaximalVelocity = src.MaximalVelocity;
                    ScheduleToSaveHardwareConfiguration();
                    break;
                case nameof(MotorController.MinimalVelocity):
                    HardwareConfiguration.Motors.First(m => m.Index == src.Index).MinimalVelocity = src.MinimalVelocity;
                    ScheduleToSaveHardwareConfiguration();
                    break;
                // These settings are copied by reflection, so each name here must also be a
                // settable property of MotorConfiguration with a compatible type.
                case nameof(MotorController.Current):
                case nameof(MotorController.MaximalPosition):
                case nameof(MotorController.ZeroOffset):
                case nameof(MotorController.Title):
                case nameof(MotorController.LongTitle):
                case nameof(MotorController.UnitName):
                case nameof(MotorController.Affix):
                case nameof(MotorController.Factor):
                case nameof(MotorController.BacklashCompensationSize):
                case nameof(MotorController.UseTwoSidedBacklashCompensation):
                case nameof(MotorController.ReverseDirection):
                case nameof(MotorController.ForbiddenRangesGeneratorMargin):
                case nameof(MotorController.RequiredAccessLevel):
                case nameof(MotorController.ResetOnLaunch):
                    MatchPropertyAndSave(src, e.PropertyName);
                    break;
            }
        }

        /// <summary>
        /// The local interlock gets the bare message with the reason and motor index, and the
        /// twin-shutter link gets the same message prefixed with the serial number. Because both
        /// end calls are built from the same text as the start calls, a given motor and flag ends
        /// the same hold it started.
        /// </summary>
        private void CloseShuttersIfReason(int motorIndex, string motorTitle, bool condition, string uniqueDescription, CloseShutterReason reason)
        {
            var hackMsg = GeneralConfiguration.SerialNumber + " " + uniqueDescription;
            if (condition)
            {
                ShutterInterlock.CloseShutterUntilNotice(uniqueDescription, reason, motorIndex);
                this.TwinsShuttersHack.StartCloseShutterUntilNotice(hackMsg);
            }
            else
            {
                ShutterInterlock.EndCloseShutterUntilNotice(uniqueDescription);
                this.TwinsShuttersHack.EndCloseShutterUntilNotice(hackMsg);
            }
        }

        /// <summary>
        /// Looks up the property by name on both MotorController and MotorConfiguration and copies
        /// the controller's current value into the configuration entry with the same index. A name
        /// missing from MotorConfiguration leaves dest null, and a value of the wrong type makes
        /// SetValue throw ArgumentException.
        /// </summary>
        private void MatchPropertyAndSave(MotorController source, string propertyName)
        {
            var toChange = HardwareConfiguration.Motors.First(m => m.Index == source.Index);
            var destType = typeof(MotorConfiguration);
            var sourceType = typeof(MotorController);

            var dest = destType.GetProperty(propertyName);
            var value = sourceType.GetProperty(propertyName).GetValue(source);

            dest.SetValue(toChange, value);
            ScheduleToSaveHardwareConfiguration();
        }

        bool _MotorsBoardConnectedOk = false;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool MotorsBoardConnectedOk
        {
            get => _MotorsBoardConnectedOk;
            private set
            {
                if (_MotorsBoardConnectedOk == value) return;
                _MotorsBoardConnectedOk = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Uses the log alias unless it is null, empty or whitespace; for example an alias of "  "
        /// falls back to the serial number.
        /// </summary>
        string DeviceNameForLogsOrAlias => string.IsNullOrWhiteSpace(LogConfig?.Alias) ? GeneralConfiguration.SerialNumber : LogConfig.Alias;
        
        /// <summary>
        /// When asDemo is true, demo hardware is used whatever HardwareType says. IsDirectUSB is
        /// reset here and set to true only in the Topas3 branch without ForceNoDUSB. Objects from
        /// the switch that are added to ToDispose, such as the Komodo adapter, are not part of the
        /// returned list.
        /// </summary>
        private List<IDisposable> InitializeMotorsService(bool asDemo)
        {
            IsDirectUSB = false;



            var disp = new List<IDisposable>();
            // Saved positions are read once and given to whichever service is built, as its
            // starting motor positions.
            var spread = ConfPersister.ReadFromFile<SavedMotorPosition>();


            if (asDemo) StartDemoService(spread);
            else switch (HardwareConfiguration.HardwareType)
                {
                    case MotorsHardwareType.Harpia_V0:
                        // The USB-CAN adapter is connected before the board service that uses it
                        // is built.
                        var usbDriver = new KomodoUsb2Can();
                        usbDriver.Connect();
                        ToDispose.Add(usbDriver);
                        var harpiaBoard = new HarpiaV0MotorBoard(HardwareConfiguration, spread.MotorPositions, usbDriver);
                        MotorFullService = harpiaBoard;
                        ShutterInterlockHardwareService = new DemoShutterHardware();
                        ShutterButton = new DummyShutterControlButton();
                        break;
                    case MotorsHardwareType.Eth_V0:
                        MotorFullService = new EthMotorBoardServiceV0(HardwareConfiguration, spread.MotorPositions, GeneralConfiguration.SerialNumber);
                        // The shutter service gets the motor service's board accessor, so both
                        // services work with the same boards.
                        ShutterInterlockHardwareService = new EthV0ShutterInterlockService(((EthMotorBoardServiceV0)MotorFullService).GetBoards);
                        ShutterButton = new DummyShutterControlButton();
                        break;
                    case MotorsHardwareType.Piezo_V0:
                        MotorFullService = new PiezoMotorBoardServiceV0(HardwareConfiguration, spread.MotorPositions, CreateCanProviderForPiezo);
                        ShutterInterlockHardwareService = new DemoShutterHardware();
                        ShutterButton = new DummyShutterControlButton();
                        break;
                    case MotorsHardwareType.Topas3_V0:
                        // ForceNoDUSB selects the V0 board service. The V0 shutter service gets
                        // the first board's index cast to byte, which in an unchecked context
                        // keeps the low 8 bits, so 300 becomes 44.
                        if (HardwareConfiguration.ForceNoDUSB)
                        {
                            MotorFullService = new Topas3BoardV0MotorService(HardwareConfiguration, spread.MotorPositions);
                            ShutterInterlockHardwareService = new Hardware.Topas3.Topas3BoardV0ShutterInterlockService((byte)HardwareConfiguration.MotorBoards.First().Index);
                            ShutterButton = new DummyShutterControlButton();
                        }
                        else
                        {
                            IsDirectUSB = true;
                            MotorFullService = new Topas3BoardV1MotorService(HardwareConfiguration, spread.MotorPositions);
                            ShutterInterlockHardwareService = new Hardware.Topas3.Topas3BoardV1ShutterInterlockService(((Topas3BoardV1MotorService)MotorFullService).GetBoard);
                            ShutterButton = new DummyShutterControlButton();
                        }
                        break;
                    case MotorsHardwareType.PI_V0:
                        MotorFullService = new Hardware.PI.PIBoardV0MotorsService(HardwareConfiguration, spread.MotorPositions);
                        ShutterInterlockHardwareService = new DemoShutterHardware();
                        ShutterButton = new DummyShutterControlButton();
                        break;
                    case MotorsHardwareType.Mixed_V0:
                        var mixed = new MixedHardwareMotorsService(HardwareConfiguration, spread.MotorPositions, GeneralConfiguration.SerialNumber);
                        MotorFullService = mixed;
                        // The mixed service provides its own shutter service and shutter button
                        // instead of dummies.
                        ShutterInterlockHardwareService = mixed.ShutterInterlock;
                        ShutterButton = mixed.ShutterButton;
                        break;
                    case MotorsHardwareType.Demo:
                        StartDemoService(spread);
                        break;
                    // Invalid is rejected explicitly; any other enum value not handled above
                    // throws NotImplementedException.
                    case MotorsHardwareType.Invalid: throw new System.ComponentModel.InvalidEnumArgumentException("HardwareType enum string is invalid.");
                    default: throw new System.NotImplementedException(HardwareConfiguration.HardwareType.ToString() + " is not implemented!");
                }

            // Created only after the switch, because the controller is handed this server and
            // reads its own shutter configuration file.
            ShutterInterlock = new ShutterInterlockController(this, ConfPersister.ReadFromFile<ShutterControlConfiguration>());

            disp.Add(MotorFullService.HardwareErrorOccured.Subscribe(HandleHardwareErrorOccured));
            disp.Add(ShutterInterlockHardwareService.HardwareErrorOccured.Subscribe(HandleHardwareErrorOccured));
            disp.Add(ShutterInterlock);
            disp.Add(ShutterInterlockHardwareService);
            disp.Add(MotorFullService);
            disp.Add(ShutterButton);



            // Hidden motors get no controller; each controller is stored under its motor index and
            // reports changes to the handler above.
            foreach (var m in HardwareConfiguration.Motors.Where(x => !x.IsHidden))
            {
                var cont = new MotorController(m.Index, MotorFullService, HardwareConfiguration.GetMotorConfiguration);
                MotorControllers[m.Index] = cont;
                cont.PropertyChanged += HandleMotorControllerPropertyChanged;
            }

            // A failed connection is logged and reported as false, so initialisation continues
            // without the board.
            try { MotorsBoardConnectedOk = MotorFullService.Connect(); }
            catch (Exception e) { Log.Warning(e, "Motors board connection failed."); MotorsBoardConnectedOk = false; }

            ShutterInterlockHardwareService.Connect(); //Tries to prep, even the dummy service

            // Adds peripherals only when an Eth V0 service exists, either directly or inside the
            // mixed service.
            PrepareEthMotorBoardPeripherals(); //Tries to prep, even in the case where itis does not exist

            MotorsPositionsLogger = new MotorPositionsSylosLogger(this, LogConfig.MotorPositions, DeviceNameForLogsOrAlias);
            disp.Add(MotorsPositionsLogger);

            // Every peripheral is connected first and then added to the returned disposables.
            Peripherals.ForEach(d => d.Connect());
            Peripherals.ForEach(d => disp.Add(d));

            // Read again here for its LinkedDevices list, which the twin-shutter link needs.
            var shutterConfig = ConfPersister.ReadFromFile<ShutterControlConfiguration>();

            // True for a plain Eth V0 shutter service, or for a mixed service whose primary
            // service is Eth.
            var isEthShutterService = ShutterInterlockHardwareService is EthV0ShutterInterlockService
                || (ShutterInterlockHardwareService is MixedHardwareShuttersService mixedShutters && mixedShutters.IsPrimaryServiceEth);

            TwinsShuttersHack = TwinsShuttersHack.CreateIfRequired(GeneralConfiguration.SerialNumber,
                shutterConfig.LinkedDevices, ShutterInterlockHardwareService.ShuttersStateChanged, isEthShutterService);
            disp.Add(TwinsShuttersHack);

            return disp;
        }

        /// <summary>
        /// An address starting with "K" gets a newly connected Komodo adapter wrapped in a
        /// UniversalCanProvider; both go into ToDispose. Addresses starting with "B" or "C" are
        /// rejected because they are accepted only by the mixed service, and any other prefix
        /// throws ArgumentException carrying the address.
        /// </summary>
        private ICyvotraCanProvider CreateCanProviderForPiezo(string boardAddress)
        {
            if (boardAddress.StartsWith("K"))
            {
                var d = new CanProviders.Komodo.KomodoUsb2Can();
                d.Connect();
                var prov = new UniversalCanProvider(d);
                ToDispose.Add(d);
                ToDispose.Add(prov);
                return prov;
            }
            else if (boardAddress.StartsWith("B") || boardAddress.StartsWith("C")) 
            { 
                throw new ArgumentException(boardAddress + " is valid for piezeo board address only if using mixed hardware motors service"); 
            }
            else throw new ArgumentException(boardAddress);
        }
        
        /// <summary>
        /// Takes the motor service itself if it is Eth V0, otherwise the first Eth V0 service
        /// inside a mixed service; with neither, no peripheral is added.
        /// </summary>
        private void PrepareEthMotorBoardPeripherals()
        {
            EthMotorBoardServiceV0 eth = null;
            if (MotorFullService is EthMotorBoardServiceV0) eth = MotorFullService as EthMotorBoardServiceV0;
            else if (MotorFullService is MixedHardwareMotorsService) eth = (MotorFullService as MixedHardwareMotorsService).Services.FirstOrDefault(d => d is EthMotorBoardServiceV0) as EthMotorBoardServiceV0;
            if (eth != null)
            {
                var d = new EthV0Peripherals(eth.GetBoards, LogConfig.ADCAndTemperature, DeviceNameForLogsOrAlias);
                Peripherals.Add(d);
            }
        }

        /// <summary>
        /// Demo set: simulated motor board starting from the saved positions, simulated shutter
        /// hardware and a dummy button.
        /// </summary>
        private void StartDemoService(SavedMotorPosition positions)
        {
            MotorFullService = new DemoMotorBoardService(HardwareConfiguration, positions.MotorPositions);
            ShutterInterlockHardwareService = new DemoShutterHardware();
            ShutterButton = new DummyShutterControlButton();
        }

        /// <summary>
        /// Starts from the target positions of available controllers, then keeps file entries for
        /// indexes it did not fill, so hidden or unavailable motors keep their last saved position.
        /// For example, file {0: 5, 1: 7} and an available motor 0 with target 9 save {0: 9, 1: 7}.
        /// </summary>
        private void SaveMotorPositions()
        {
            var savedMotorPosition = new SavedMotorPosition();
            foreach (var motor in MotorControllers.Where(x => x.Value.IsAvailable).ToDictionary(x => x.Key, x => x.Value.TargetPosition))
                savedMotorPosition.MotorPositions[motor.Key] = motor.Value;

            foreach (var motor in ConfPersister.ReadFromFile<SavedMotorPosition>().MotorPositions)
                if (!savedMotorPosition.MotorPositions.Keys.Contains(motor.Key))
                    savedMotorPosition.MotorPositions[motor.Key] = motor.Value;

            ConfPersister.SaveToFile(savedMotorPosition);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter called this.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #region configurations

        /// <summary>
        /// Writes the whole hardware configuration, including settings copied from the motor
        /// controllers.
        /// </summary>
        internal void SaveHardwareConfiguration()
        {
            ConfPersister.SaveToFile(HardwareConfiguration);
        }

        internal void SaveGeneralConfiguration()
        {
            ConfPersister.SaveToFile(GeneralConfiguration);
        }

        string HardwareConfigurationFileUri { get; }

        /// <summary>
        /// Persister that reads and writes configuration objects by their type, such as
        /// SavedMotorPosition, ShutterControlConfiguration and HardwareConfiguration.
        /// </summary>
        ConfigurationPersister ConfPersister { set; get; }

        internal Services.IpAddressOrPCNameFilter IpFilter { get; private set; }

        #endregion

        bool disposedValue = false;
    }
}
