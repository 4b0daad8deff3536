using BasicLaserInterface;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Win32;
using Mint;
using Mint.Abstractions;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Peripherals;
using Mint.Laser;
using Mint.Sensing;
using Mint.Services;
using Mint.TrayNotification;
using Mint.SmoothWavelengthMover;
using MoreLinq;
using Newtonsoft.Json;
using Nito.AsyncEx;
using PostSharp.Patterns.Xaml;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using Utils;

namespace Mint
{

    partial class MintServer : IDisposable,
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
        Tools.MoveMotorSometimes.IMoveMotorSometimesServiceInjection,
        INotificationIconInjection
    {
        public IObservable<GeneralFailure> GeneralFailureOccured => GeneralFailureOccuredSub.AsObservable();

        /// <summary>
        /// If true there was a fatal hardware failure
        /// </summary>
        public bool AlreadyHasFatalFailure
        {
            get => _AlreadyHasFatalFailure;

            private set
            {
                if (_AlreadyHasFatalFailure == value)
                {
                    return; // No change
                }
                _AlreadyHasFatalFailure = value;
                OnPropertyChanged(nameof(ServerState));
                OnPropertyChanged(nameof(AlreadyHasFatalFailure));
            }
        }

        /// <summary>
        /// Loads feedback parameters from HardwareConfiguration and copies them to SensingConfiguration.PowerMeters.
        /// </summary>
        private void MigratePowerFeedbackFilterParams()
        {
            var sensingConfiguration = ConfPersister.ReadFromFile<ConfigurationManager<SensingConfiguration>>();

            var wasNeededMigration = false;
            // An empty PowerFeedbacks list means there is nothing left to copy and the file is not
            // rewritten.
            if (!sensingConfiguration.ActiveConfiguration.PowerFeedbacks.Any())
            {
                //everything is migrated, no more -> no migration
                return;
            }

            foreach (var feedbackConfig in sensingConfiguration.ActiveConfiguration.PowerFeedbacks)
            {
                // A feedback whose PowerMeterIndex matches no meter is skipped; with duplicate
                // meter indexes only the first gets the values.
                var powerMeter = sensingConfiguration.ActiveConfiguration.Meters.FirstOrDefault(d => d.Index == feedbackConfig.PowerMeterIndex);
                if (powerMeter != null)
                {
                    powerMeter.FilterParamA = feedbackConfig.FilterParamA;
                    powerMeter.FilterParamB = feedbackConfig.FilterParamB;
                    powerMeter.IsFilterEnabled = feedbackConfig.IsFilterEnabled;

                    wasNeededMigration = true;
                }
            }

            // The file is saved only when at least one meter was updated.
            if (wasNeededMigration)
            {
                ConfPersister.SaveToFile(sensingConfiguration);
            }

        }

        /// <summary>
        /// Assigns the default name to all not-renamed Eth boards.
        /// Operation is slow.
        /// </summary>
        private void SetDefaultEthMotorBoardNames()
        {
            var serial = GeneralConfiguration.SerialNumber;
            // This serial number, demo mode or a failed board connection skips renaming, because
            // no real Eth boards can be reached.
            if (serial == "Satan")
                return;
            if (GeneralConfiguration.IsDemo)
                return;
            if (!MotorsBoardConnectedOk)
                return;

            // A board counts as Eth only if at least one Eth_V0 motor points at its index.
            var ethBoards = HardwareConfiguration.MotorBoards
                .Where(board => HardwareConfiguration.Motors.Where(motor => motor.HardwareType == MotorsHardwareType.Eth_V0).Any(motor => motor.MotorBoardIndex == board.Index))
                .ToList();

            if (!ethBoards.Any())
                return;

            foreach (var board in ethBoards)
            {
                IPAddress address;
                // Boards whose address is not a valid IP are skipped.
                if (!IPAddress.TryParse(board.Address, out address))
                    continue;

                var tcpClient = new Hardware.EthMotorBoardV0.TcpDeviceClient<Hardware.EthMotorBoardV0.EthTopasBoard.EthTopasBoardError>(address, 80);
                var result = tcpClient.SendAndReceiveWithRetries("GET BOARD_NAME", 10);
                if (!result.IsSuccess)
                    continue;

                // A board that already reports a non-blank name keeps it; only empty names are
                // replaced.
                if (!string.IsNullOrWhiteSpace(result.Response))
                    continue;

                // For example, serial "ABC" and board index 2 give "ABC_B_2".
                string newname = serial + "_B_" + board.Index;
                var result2 = tcpClient.SendAndReceiveWithRetries("SET BOARD_NAME " + newname, 10);
                if (result2.IsSuccess)
                {
                    Log.Information("EthMotorBoard at " + address.ToString() + " was renamed to: " + newname);
                }
            }

        }

        /// <summary>
        /// Demo mode set through Topmode is not used anymore : only new MotorsBoardConfiguration.Type is used.
        /// This function converts old demo version.
        /// </summary>
        private void SetAsDemoFromOldStyleMotorsOnlyDemo()
        {
            //old demo version
            if (HardwareConfiguration.HardwareType == MotorsHardwareType.Demo && !GeneralConfiguration.IsDemo)
            {
                GeneralConfiguration.IsDemo = true;

                HardwareConfiguration.HardwareType = MotorsHardwareType.Topas3_V0; //not necessary, a quick fix since Demo mode is not applicable in HardwareConfiguration anymore
                foreach (var motor in HardwareConfiguration.Motors)
                {
                    motor.HardwareType = MotorsHardwareType.Topas3_V0; //not necessary, a quick fix since Demo mode is not applicable in HardwareConfiguration anymore
                }

                // Both files are saved so that the IsDemo flag and the changed motor types stay in
                // step on disk.
                ConfPersister.SaveToFile(HardwareConfiguration);
                ConfPersister.SaveToFile(GeneralConfiguration);
            }
        }

        /// <summary>
        /// Saved positions in steps are meaningless without the whole configuration.
        /// This procedure converts steps into units.
        /// </summary>
        private void ConvertSavedMotorPositionsToIncludeUnits(SavedMotorPositionsClass saved)
        {
            foreach (var pos in saved.Positions)
            {
                // Positions already kept in units are left as they are.
                if (pos.UsePositionsInUnits)
                    continue;

                bool convertedOk = true;
                foreach (var motorPos in pos.MotorPositions)
                {
                    var motorConf = HardwareConfiguration.Motors.FirstOrDefault(d => d.Index == motorPos.Key);
                    // If any motor of a position is missing from the configuration, the whole
                    // position is left unconverted rather than half converted.
                    if (motorConf == null)
                    {
                        convertedOk = false;
                        break;
                    }

                    // The range check is skipped so that positions outside the current limits
                    // still convert.
                    double value = CommonMotorClientBase.ConvertStepsToUnitsNoRangeCheck(motorConf.Affix, motorConf.Factor, motorConf.StepDivision, motorPos.Value);
                    pos.MotorPositionsUnits.Add(motorPos.Key, value);
                }
                if (!convertedOk)
                {
                    // Units already added for this position are dropped, so it stays in steps only
                    // and UsePositionsInUnits is left unchanged.
                    pos.MotorPositionsUnits.Clear();
                }
            }
        }

        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            // Resume restarts only a server that was stopped by sleep and is not already running;
            // Suspend stops only a running server and marks it so that resume knows to restart it.
            if (e.Mode == PowerModes.Resume && IsStoppedDueSleep && StartupOk == false)
            {
                Log.Information("Topas server was restored after PC sleep");
                IsStoppedDueSleep = false;
                MainAsNewTask();
            }
            else if (e.Mode == PowerModes.Suspend && StartupOk == true)
            {
                Log.Information("Topas is being stopped with PC power change.");
                // The flag is set before StopAll so it is already true when the resume event is
                // checked.
                IsStoppedDueSleep = true;
                StopAll(true);
            }
        }

        /// <summary>
        /// Deserialize HardwareConfiguration and then serialize again.
        /// This should lead to speed calcs to be redone according to
        /// current scane parameters.
        /// Note this code must be executed before converting steps to units.
        /// </summary>
        private void RestoreMotorParamsFromVault()
        {
            Mint.Configuration.HardwareConfiguration backup = null;
            try
            {
                backup = ConfPersister.ReadFromFile<Mint.Configuration.HardwareConfiguration>();
            }
            catch
            {
                // Any read error, not only a missing file, skips the restore.
                return; //no need - file does not exist yet
            }

            // The motors are serialized before and after the restore, and the file is written only
            // when the two texts differ, so an unchanged configuration is never rewritten.
            var original = JsonConvert.SerializeObject(backup);
            Mint.SmoothWavelengthMover.MotorSpeedParametersVault.RestoreFromBackupFile(backup.Motors);
            var restored = JsonConvert.SerializeObject(backup);

            if (original != restored)
            {
                ConfPersister.SaveToFile(backup);
            }
        }

        /// <summary>
        /// Setup will exit from here if there was an exception while connecting.
        /// No exceptions will occure from this function even if FL is offline.
        /// </summary>
        private List<IDisposable> SetupLaserControl(bool asDemo)
        {
            List<IDisposable> resourceList = new List<IDisposable>();
            var laserConfiguration = ConfPersister.ReadFromFile<LaserControlConfiguration>();

            // Demo mode always uses the fake controller, whatever type the configuration names;
            // the configured address is still passed to Start.
            if (asDemo)
            {
                LaserControl = new CommonLaserControl(LaserControllerType.Fake);
            }
            else
            {
                LaserControl = new CommonLaserControl(laserConfiguration.Type);
            }

            LaserControl.Start(laserConfiguration.Address, TimeSpan.FromSeconds(5));
            // The controller is returned as a resource for the caller to dispose when setup is
            // undone.
            resourceList.Add(LaserControl);
            return resourceList;
        }

        /// <summary>
        /// Reads all configuration files and checks their sanity.
        /// </summary>
        private string CheckConfigurationSanity()
        {
            var problems = ConfPersister.CheckFilesSanity();

            // Hardware configuration is checked beyond the file checks, and its problems are
            // listed under its own file name.
            var hardwareConfiguration = ConfPersister.ReadFromFile<HardwareConfiguration>();
            var mc = new MotorConfigurationChecker();
            var res = mc.CheckSanity(hardwareConfiguration);
            if (!string.IsNullOrWhiteSpace(res))
            {
                problems.Add(Tuple.Create(HardwareConfigurationFileUri, res));
            }

            // An empty string means no problems were found.
            return string.Join(Environment.NewLine, problems.Select(x => $"Error in file: {x.Item1}: {x.Item2}"));
        }

        /// <summary>
        /// Creates all necessary config files.
        /// If some are missing creates with default
        /// parameters.
        /// </summary>
        private void CreateConfigurationFolderAndFiles()
        {

            //here we should also create folders since application can be installed too
            //in read-only directory and so everything should be moved to appdata/topas4
            //also given that configuration will be stored together with
            //scans and other stuff folder structure is necessary.
            Directory.CreateDirectory(ApplicationFolders.ResourcesFolder);
            // CreateDirectory does nothing if a folder already exists, so this is safe to run on
            // each start.
            Directory.CreateDirectory(ApplicationFolders.ConfigurationFolder);
            Directory.CreateDirectory(ApplicationFolders.TempFolder);
            Directory.CreateDirectory(ApplicationFolders.SettingsFolder);
            Directory.CreateDirectory(ApplicationFolders.ImagesFolder);
            Directory.CreateDirectory(ApplicationFolders.MeasurementsFolder);
            Directory.CreateDirectory(ApplicationFolders.PowerMeasurementsData);

            // Folders are created first so that the default files have somewhere to be written.
            ConfPersister.CreateDefaultFilesIfDontExist();
        }

        private void HandleHardwareErrorOccured(HardwareErrorOccuredArgs args)
        {
            string msg = $"Hardware error: {args.Description}";

            var buffer = new EventTelemetry("Failure");
            buffer.Properties.Add("Text", args.Description);
            buffer.Properties.Add("Type", "Hardware");
            buffer.Properties.Add("HardwareResetRecommended", args.HardwareResetRecommended.ToString());
            if (args.Anything != null)
                buffer.Properties.Add("Info", args.Anything.ToString());
            if (args.Exception != null)
            {
                buffer.Properties.Add("Exception", args.Exception.ToString() + ". Stack Trace: " + args.Exception.StackTrace);
            }

            if (args.Exception?.Data != null)
            {
                // Data is an IDictionary, so each item is a DictionaryEntry; keys and values are
                // formatted with the invariant culture, and a key equal to one already added is skipped.
                foreach (System.Collections.DictionaryEntry e in args.Exception.Data)
                {
                    var key = Convert.ToString(e.Key, CultureInfo.InvariantCulture);
                    if (!buffer.Properties.ContainsKey(key))
                        buffer.Properties.Add(key, Convert.ToString(e.Value, CultureInfo.InvariantCulture));
                }
            }

            if (args.Exception != null)
            {
                ApplicationInsightsWeaver.Logger.Client.TrackException(new ExceptionTelemetry(args.Exception));
            }
            ApplicationInsightsWeaver.Logger.Client.TrackEvent(buffer);

            if (args.HardwareResetRecommended)
            {
                //device type
                var devicetypes = HardwareConfiguration.Motors.Select(d => d.HardwareType)
                    .Where(d => d != Configuration.MotorsHardwareType.Demo)
                    .Distinct()
                    .ToList();

                if (devicetypes.Contains(MotorsHardwareType.Topas3_V0) || devicetypes.Contains(MotorsHardwareType.PI_V0))
                {
                    msg += Environment.NewLine + " You should power cycle device, replug USB cable and restart Topas4Server application.";
                }
                else
                {
                    msg += Environment.NewLine + " You should power cycle device and restart Topas4Server application.";
                }

            }


            // Every failure, fatal or not, is stored, pushed to subscribers and logged; only the
            // reset recommendation decides whether the motors are shut down.
            var failure = new GeneralFailure(msg) { HardwareResetRecommended = args.HardwareResetRecommended };
            HardwareFailures.Add(failure);
            GeneralFailureOccuredSub.OnNext(failure);
            Log.Error(msg);

            // Motors are stopped and services disposed only on the first fatal failure; later
            // fatal failures are still recorded and published but find the services already
            // disposed.
            if (args.HardwareResetRecommended == true && AlreadyHasFatalFailure == false)
            {
                //It should be the first failure to mark this thing
                MotorControllers.ForEach(x => x.Value.SetUnavailable());
                // Controllers are marked unavailable before the stop so that nothing else drives
                // them while the motors are halted and the services disposed.
                MotorFullService.StopAllMotorsExceptFailure();

                MotorFullService?.Dispose();
                ShutterInterlockHardwareService?.Dispose();
                Peripherals.ForEach(d => d?.Dispose());
            }

            // The flag is set after the shutdown block, because that block tests it being false to
            // run once.
            if (args.HardwareResetRecommended == true)
            {
                AlreadyHasFatalFailure = true;
            }

        }

        /// <summary>
        /// Waits for 5s and calls all action from ToDoList.
        /// </summary>
        private async void SlowLoop(System.Threading.CancellationToken cancel)
        {
            while (cancel.IsCancellationRequested == false)
            {

                try
                {
                    // A cancelled delay is swallowed here so the check below ends the loop instead
                    // of faulting this async void method, where an escaping exception could not be
                    // observed by a caller.
                    await Task.Delay(TimeSpan.FromSeconds(5), cancel);
                }
                catch (TaskCanceledException) { }

                if (cancel.IsCancellationRequested)
                    break;

                // Each action is removed before it runs and the index steps back, so the list is
                // drained from the front; actions added meanwhile, even by an action that runs
                // now, are picked up in the same pass.
                for (int i = 0; i < ToDoList.Count; i++) //using raw "for" cycle for slow-loop because laser control loop can add new actions to list asynchro
                {
                    var tsk = ToDoList[i];
                    ToDoList.RemoveAt(i);
                    i--;
                    tsk();
                }
            }
        }

        [PostSharpCommand]
        public ICommand OpenConfigurationFolderCommand { get => _OpenConfigurationFolderCommand; set => _OpenConfigurationFolderCommand = value; }
        [PostSharpCommand]
        public ICommand EnumerateAllDevicesCommand { get => _EnumerateAllDevicesCommand; set => _EnumerateAllDevicesCommand = value; }
    }
}
