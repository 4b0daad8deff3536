/*
 * Drives stepper motors on one or more network motor boards and reports their positions, limit
 * switches, availability and errors through the base class's subjects. Connect finds boards over
 * UDP and resolves each configured board's address. It updates the bootloader or firmware, or
 * leaves bootloader mode, when needed, checks round-trip time and driver status, pushes per-motor
 * settings and seeds the per-motor state, then starts a polling timer. Each poll reads switches,
 * positions and status in bulk, re-sends pending targets and publishes events. MotorStates is
 * shared by the poller and the setters, and every position in it is in application coordinates,
 * converted through a per-motor MotorDirectionInverter. Homing runs on a background task through
 * LeftSwitchHomer, which calls back into this class via ILeftSwitchHomerInputs; the
 * FirstLeftThenRight logic runs a second, mirrored pass.
 */
namespace Mint.Hardware.EthMotorBoardV0 
{
    using Configuration;
    using Microsoft.ApplicationInsights.DataContracts;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using UdpLocatorV2;
    using Utils;
    using EthInterfaces;
    using Mint.Abstractions.Services;
    using Newtonsoft.Json;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Passes itself to LeftSwitchHomer as its ILeftSwitchHomerInputs, so the homer reads positions
    /// and switches and commands moves only through the explicit interface members near the end of
    /// the class.
    /// </summary>
    public class EthMotorBoardServiceV0 : MotorBoardMotorsServiceBase, ILeftSwitchHomerInputs
    {
        /// <summary>
        /// Returns the live dictionary that Connect fills, not a snapshot, so callers see boards
        /// that are added later and can change its contents.
        /// </summary>
        public Dictionary<int, EthTopasBoard> GetBoards()
        {
            return Boards;
        }

        #region Private

        /// <summary>
        /// Used only when a board's configured address is "auto": the board name searched for among
        /// the UDP replies becomes "{serial}_B_{index}", for example "ABC_B_2" for serial "ABC" and
        /// board index 2.
        /// </summary>
        private string DeviceSNForBoardNameResolution { get; }

        /// <summary>
        /// Static, so it is shared by all instances; each successful Connect disposes the previous
        /// looper before creating a new one, which leaves one adapter-logging loop running.
        /// </summary>
        private static UpdateStateHelper EthAdaptersDebugLooper { get; set; }

        /// <summary>
        /// EthTopasBoard instances, one per board.
        /// </summary>
        private Dictionary<int, EthTopasBoard> Boards { get; } = new Dictionary<int, EthTopasBoard>();


        /// <summary>
        /// Created at the end of a successful Connect and disposed in Dispose; it fires
        /// PollBoardsTimerCallback every ReadMotorsEveryMs.
        /// </summary>
        private Timer PollBoardsTimer;
        /// <summary>
        /// Re-entrancy guard for the timer callback: a poll that takes longer than the period makes
        /// the next ticks return at once instead of stacking reads on the boards.
        /// </summary>
        private bool IsReadingValuesFromBoardNow;
        private readonly int ReadMotorsEveryMs = 50;
        /// <summary>
        /// Set to true by Dispose and by the first communication failure; from then on the timer
        /// callback, the read loop and both failure handlers return early, so each failure is
        /// reported only once.
        /// </summary>
        private bool ingoreTimer;
        /// <summary>
        /// The -1 start values differ from any real count, so the first LogNetworkAdapters run
        /// always sends the adapter metric but skips the "count change" debug line.
        /// </summary>
        private int LastNumberOfNetworkAdapters { get; set; } = -1;
        private int LastNumberOfActiveNetworkAdapters { get; set; } = -1;

        /// <summary>
        /// For each motor like (X, Y, ...) we save: 
        /// reverse direction or not, 
        /// last seen position, 
        /// the position we want to go to,
        /// the position we should go, according to what we see in the communication between 
        /// firmware and driver.
        /// </summary>
        private Dictionary<int, EthBoardStupidMotorState> MotorStates = new Dictionary<int, EthBoardStupidMotorState>();
        /// <summary>
        /// Maps each configured board index to the same value as a byte; Dispose walks it to find
        /// the boards whose command timeouts it shortens, then clears it.
        /// </summary>
        private Dictionary<int, byte> MotorBoardIndexes = new Dictionary<int, byte>();

        #endregion

        #region Private: Props

        /// <summary>
        /// Custom homing is for cases where motor has only one limit switch. In this case, first we home left limit switch,
        /// then we move motor in slight negative direction to turn on right limit switch, then we home right limit switch too.
        /// This dictionary holds the "custom homing step" for our motor.
        /// </summary>
        private Dictionary<int, CustomHomingState> CustomHomingStates { get; } = new Dictionary<int, CustomHomingState>();

        /// <summary>
        /// One motor's snapshot from a single bulk poll. The position is already in application
        /// coordinates, and the left and right switches are already swapped for inverted motors.
        /// </summary>
        private class ReadOftenBag
        {
            public int ActualPosition { get; set; }
            public bool LeftSwitch { get; set; }
            public bool RightSwitch { get; set; }
            public List<EthTopasBoard.MotorState> State { get; set; }
        }

        /// <summary>
        /// Step is 1 only during the second homing pass of FirstLeftThenRight. While it is 1,
        /// IHomerShouldSwitchLeftToRight makes the homer callbacks mirror positions and use the
        /// right switch in place of the left.
        /// </summary>
        private class CustomHomingState
        {
            public int Step { get; set; }
            public MotorConfiguration.CustomHomingLogicEnum CustomHomingLogic { get; set; }
        }
        #endregion

        #region Public

        /// <summary>
        /// readEveryMs overrides the field's default poll period. Each motor in AddressDict gets a
        /// state whose inverter takes ReverseDirection from the motor configuration with the same
        /// index; Enumerable.First throws if no such configuration exists. The homer is created
        /// last, so it sees fully built motor states.
        /// </summary>
        public EthMotorBoardServiceV0(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions, string deviceSNForBoardNameResolution, int readEveryMs = 50)
            : base(hardwareConfiguration, motorPositions)
        {
            DeviceSNForBoardNameResolution = deviceSNForBoardNameResolution;
            this.ReadMotorsEveryMs = readEveryMs;

            foreach (MotorBoardConfiguration b in MotorBoardConfigurations)
            {
                MotorBoardIndexes[b.Index] = (byte)b.Index;
            }

            foreach (int motorIndex in this.AddressDict.Keys)
            {
                this.MotorStates[motorIndex] = new EthBoardStupidMotorState
                {
                    Inverter = new MotorDirectionInverter(hardwareConfiguration.Motors.First(d => d.Index == motorIndex).ReverseDirection)
                    {
                        MaximumNumberOfSteps = this.MaximumNumberOfSteps,
                        RemapToHalfNegativeHalfPositive = true,
                    },
                };
            }

            Homer = new LeftSwitchHomer(this);
        }
        #endregion

        #region Private: Inversion

        /// <summary>
        /// Converts a raw board position into application coordinates with the motor's current
        /// inverter. Every position read from a board goes through here before it is stored or
        /// published.
        /// </summary>
        private int ApplyInversionComingFromBoard(int motorIndex, int position)
        {
            return MotorStates[motorIndex].Inverter.ApplyComingFromBoard(position);
        }

        /// <summary>
        /// The inverse of ApplyInversionComingFromBoard: converts an application position into the
        /// value written to the board. It is used for GoTo targets and for setting the current
        /// position.
        /// </summary>
        private int ApplyInversionGoingToBoard(int motorIndex, int position)
        {
            return MotorStates[motorIndex].Inverter.ApplyGoingToBoard(position);
        }
        #endregion

        #region Private: Read and notify

        /// <summary>
        /// Runs on a thread-pool thread. It skips the tick after shutdown or a failure, and while
        /// the previous read is still running.
        /// </summary>
        private void PollBoardsTimerCallback(object state)
        {
            if (ingoreTimer)
            {
                return;
            }

            if (IsReadingValuesFromBoardNow)
            {
                return;
            }

            this.IsReadingValuesFromBoardNow = true;

            this.ReadValuesFromBoardsAndNotify();

            this.IsReadingValuesFromBoardNow = false;
        }
        #endregion

        #region Private: Connect & prepare

        /// <summary>
        /// Reads the version from the last four bytes of the image, interpreted in machine byte
        /// order. Major is bits 16-19, minor bits 8-15 and build bits 0-7; the top byte is ignored.
        /// For example, 0x00041F05 gives 4.31.5. A file shorter than four bytes makes BitConverter
        /// throw.
        /// </summary>
        private static Version GetVersionFromFile(string file)
        {
            byte[] fileContent = System.IO.File.ReadAllBytes(file);

            uint lastFourBytes = BitConverter.ToUInt32(fileContent, fileContent.Length - 4);
            return new Version((int)lastFourBytes >> 16 & 0b00001111, (int)lastFourBytes >> 8 & 0xff, (int)lastFourBytes & 0xff);
        }

        /// <summary>
        /// Reads and parses the firmware image again on every access, with no caching.
        /// </summary>
        private Version NewestFirmwareVesion
        {
            get
            {
                return GetVersionFromFile(FirmwareFile);
            }
        }

        private Version NewestBootloaderVersion
        {
            get
            {
                return GetVersionFromFile(BootloaderFile);
            }
        }

        /// <summary>
        /// We cannot recover if accidentally we provided too recent lighty firmware: for example 5.0.31 to 4.x. board
        /// </summary>
        private Version MaxSupportedFWVersion
        {
            get
            {
                return new Version(NewestFirmwareVesion.Major == 4 ? 5 : NewestFirmwareVesion.Major, 255, 255, 255);
            }
        }


        /// <summary>
        /// Constant false, so in Connect only the version comparisons decide whether an update
        /// runs.
        /// </summary>
        private bool AlwaysTryToUpdateFirmware => false;

        /// <summary>
        /// <para>If this setting is set to false, we will skip the auto firmware update for the static IP boards.</para>
        /// <para>If we don't want to update the firmware, we cannot use AlwaysTryToUpdateFirmware setting
        /// because it will effect also DHCP boards.</para>
        /// </summary>
        private bool AllowStaticIPFirmwareUpdate => true;

        /// <summary>
        /// Processes configured boards in order and returns false at the first failing step. Boards
        /// already added stay in Boards, but the timer is not started and no availability events
        /// are sent. After all boards pass, a second step sets up every motor, then errors are
        /// enabled, polling and adapter logging start, and each motor is announced as available.
        /// </summary>
        public override bool Connect()
        {
            var potentialBoards = EthMotorBoardFinder.FindPossibleBoardIPAddresses();
            List<NetworkAdapter> ethAdapters = EthIntefaceHelper.GetAllAdapters();
            List<IEthMotorBoardPeerDescription> found = UdpServiceFinder.Find<EthMotorBoardPeerDescription>(new EthMotorBoardPeerDescription(), potentialBoards, 500)
                .Select(d => (IEthMotorBoardPeerDescription)d).ToList(); // must call .ToList() in order this find algorithm to work only once


            // Iterates HardwareConfiguration.MotorBoards but indexes MotorBoardConfigurations,
            // which returns the same list, so both stay aligned.
            for (int i = 0; i < HardwareConfiguration.MotorBoards.Count; i++)
            {
                IPAddress ip;
                byte index = (byte)MotorBoardConfigurations[i].Index;

                // An address that does not parse as an IP is treated as a board name and looked up
                // among the UDP replies. "auto" is matched case-insensitively and replaced with
                // the serial-based name.
                if (!IPAddress.TryParse(MotorBoardConfigurations[i].Address, out ip))
                {
                    //not an IP address - get IP from UDP (IF WE FOUND THE IP)
                    string resolvedAddress = MotorBoardConfigurations[i].Address;
                    if (MotorBoardConfigurations[i].Address.ToLowerInvariant() == "auto")
                    {
                        resolvedAddress = $"{DeviceSNForBoardNameResolution}_B_{index}";
                    }

                    var o = found.FirstOrDefault(d => d.BoardName == resolvedAddress);

                    if (o == null)
                    {
                        this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"EthTopas motor board with name {resolvedAddress} not found."));

                        return false;
                    }
                    ip = o.Address;
                }

                // Matches the UDP reply by the IP's string form. A board configured with a literal
                // IP that did not answer discovery gives null here, which skips the bootloader
                // handling and the bootloader update below.
                var peerDescriptor = found.FirstOrDefault(d => d.Address.ToString() == ip.ToString());

                // A board found in bootloader mode either gets the firmware image flashed, when
                // its reported firmware version starts with "255.", or is told to leave bootloader
                // mode; only a failure to leave aborts Connect.
                if (peerDescriptor != null && peerDescriptor.IsInBootloaderMode)
                {
                    if (peerDescriptor.FirmwareVersionParsed.ToString().StartsWith("255."))
                    {
                        Log.Warning("Invalid firmware for EthMotorBoard at {ipAddress}.", peerDescriptor.Address.ToString());
                        this.UpdateFirmware(peerDescriptor.Address, new Version(1, 0, 0, 0));
                    }
                    else
                    {
                        var firmwareUpdate = new EthMotorBoardFirmwareUpdate();

                        var ctSource = new CancellationTokenSource();
                        // Blocks until the bootloader exit finishes; the token source is never
                        // cancelled, so the wait ends only when the task completes.
                        var update = firmwareUpdate.LeaveBootLoaderMode(ip, ctSource.Token);
                        update.Wait(ctSource.Token);

                        if (!update.Result.IsSuccess)
                        {
                            this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Failed to leave bootloader mode for Ethmotorboard : " + ip + ". " + update.Result.Error));
                            return false;
                        }
                    }
                }

                // Requires an operating adapter with a non-zero address whose subnet, given by its
                // mask, contains the board's IP. Otherwise Connect fails with a cabling and
                // settings hint.
                if (!ethAdapters.Exists(d => d.IsOperating && d.IPAddressAsString != "0.0.0.0" && EthIntefaceHelper.CheckIsIPInRangeForInterface(d.IPAddress, d.Mask, ip)))
                {
                    this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Ethernet interface for connection to {ip.ToString()} was not found. Make sure you have connected ethernet cable to the PC and applied correct settings with IPAssistant application."));
                    return false;
                }

                EthTopasBoard ethTopasBoard;

                // The board starts with IgnoreErrors set and a no-op handler that is replaced at
                // once. The real handler routes failures to HandleMotorBoardCommunicationFailure,
                // and IgnoreErrors is cleared for all boards only after step 2 succeeds.
                ethTopasBoard = new EthTopasBoard(ip) { IgnoredExceptionsHandler = (ex, caller, dummy) => { }, IgnoreErrors = true };

                ethTopasBoard.IgnoredExceptionsHandler = (ex, caller, messageResult) =>
                {
                    HandleMotorBoardCommunicationFailure(ex, messageResult, caller);
                };



                if (!ethTopasBoard.IsConnected)
                {
                    this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"EthTopas motor board at address : {ip.ToString()} not found."));

                    return false;
                }

                Version v = ethTopasBoard.GetFirmwareVersion();
                // Firmware newer than MaxSupportedFWVersion aborts Connect with only a log
                // warning; no hardware error event is published in this case.
                if (v > MaxSupportedFWVersion)
                {
                    Log.Warning($"Eth motor board at {ip.ToString()} has firmware version {v}, max supported fw version is {MaxSupportedFWVersion}");

                    return false;
                }



                //We must first check firmware and bootloader and then do the FW and BL update. The problem was that FirmwareVersion
                //is not available in the Bootloader mode. Thats why the check so complicated.
                {
                    if (peerDescriptor != null)
                    {
                        // The bootloader check needs the UDP reply, because it takes the
                        // bootloader version from there, while the firmware check uses v read from
                        // the running board. Each update blocks until the flashing task finishes.
                        if (
                                ((peerDescriptor.BootloaderVersionParsed < this.NewestBootloaderVersion) && (this.AllowStaticIPFirmwareUpdate || (!ip.ToString().StartsWith("10.1.1"))))
                            ||
                                this.AlwaysTryToUpdateFirmware
                            )
                        {
                            Log.Warning($"Updating Eth motor board bootloader for board at {ip.ToString()}, old version was {peerDescriptor.BootloaderVersionParsed}");
                            this.UpdateBootloader(ip, peerDescriptor.BootloaderVersionParsed);
                        }
                    }

                    if (
                            ((v < this.NewestFirmwareVesion) && (this.AllowStaticIPFirmwareUpdate || (!ip.ToString().StartsWith("10.1.1"))))
                            ||
                            (this.AlwaysTryToUpdateFirmware)
                        )
                    {
                        Log.Warning($"Updating Eth motor board firmware for board at {ip.ToString()}, old version was {v}");
                        this.UpdateFirmware(ip, v);
                    }
                }

                // The board is registered before the round-trip test, so a board that fails that
                // test stays in Boards.
                Boards.Add(HardwareConfiguration.MotorBoards[i].Index, ethTopasBoard);

                var roundTrip = NetworkAdapterHelper.MeasureSingleCommandRoundTrip(ethTopasBoard);

                // A single command taking more than 15 ms aborts Connect with a message about the
                // network path.
                if (roundTrip.TotalMilliseconds > 15)
                {
                    this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Single command round trip time for board at {ethTopasBoard.Address.ToString()} is too high: {roundTrip.TotalMilliseconds:F1} ms\n Check your network settings, ethernet adapter, switch and cables."));

                    return false;
                }

                if (ethTopasBoard.GetIsSHTTemperaturePresentAndSupported())
                {
                    ethTopasBoard.ResetTemperatureAndHumiditySensors();
                }




                // Only motors on this board that are not hidden. The Where query is lazy and is
                // enumerated again by every loop below.
                var motorConfigurationsEnabled = HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == index && !d.IsHidden);

                bool anyMotorFailed = false;
                // All motors are checked before failing, so each faulty driver publishes its own
                // error event.
                foreach (var m in motorConfigurationsEnabled)
                {
                    MotorAddress a = GetMotorAddress(m.Index);

                    bool hasDriverFailure = CheckForMotorDriverFailure(a);
                    if (hasDriverFailure)
                        anyMotorFailed = true;

                    if (CheckForMotorHasThermalShutdown(a))
                        anyMotorFailed = true;

                    ethTopasBoard.SetLeftLimitSwitchIgnore(a.Socket, m.IgnoreLeftSwitch, m.ReverseDirection);
                    ethTopasBoard.SetRightLimitSwitchIgnore(a.Socket, m.IgnoreRightSwitch, m.ReverseDirection);
                    // Builds the inversion mask with left in bit 1 and right in bit 0, so both
                    // inverted gives 0b11. GetAllProps and the switch helpers decode board values
                    // with the same layout.
                    ethTopasBoard.SetLimitswitchInversion(a.Socket, (m.InverseLeftSwitch ? 0b10 : 0b00) | (m.InverseRightSwitch ? 0b01 : 0b00));
                }

                if (anyMotorFailed)
                {
                    return false;
                }

                // FirstLeftThenRight motors start with both switches ignored, and
                // TurnOnLeftSwitchForHomingOnly motors with the left one ignored. Homing
                // re-enables a switch through SetLeftSwitchNoIgnore, and Home_RestoreParameters
                // writes back the flags captured at homing start, so these stay in effect outside
                // homing.
                foreach (var m in motorConfigurationsEnabled.Where(d => d.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight))
                {
                    MotorAddress a = GetMotorAddress(m.Index);
                    ethTopasBoard.SetLeftLimitSwitchIgnore(a.Socket, true, m.ReverseDirection);
                    ethTopasBoard.SetRightLimitSwitchIgnore(a.Socket, true, m.ReverseDirection);

                }
                foreach (var m in motorConfigurationsEnabled.Where(d => d.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.TurnOnLeftSwitchForHomingOnly))
                {
                    MotorAddress a = GetMotorAddress(m.Index);
                    ethTopasBoard.SetLeftLimitSwitchIgnore(a.Socket, true, m.ReverseDirection);
                }




                foreach (var m in motorConfigurationsEnabled)
                {
                    // The cast throws InvalidCastException if the motor's configuration is not an
                    // EthV0MotorConfiguration.
                    var ethMotorConfig = (EthV0MotorConfiguration)m;

                    MotorAddress a = GetMotorAddress(ethMotorConfig.Index);


                    // Reads the current back-EMF compensation values so the write below happens
                    // only when they differ from the configuration.
                    ethTopasBoard.GetBemfCompensationParameters(a.Socket, out uint intspd, out uint stslp, out uint fnslpAcc, out uint fnslpDec);


                    if (intspd != ethMotorConfig.Int_Speed || stslp != ethMotorConfig.St_Slp || fnslpAcc != ethMotorConfig.Fn_Slp_Acc || fnslpDec != ethMotorConfig.Fn_Slp_Acc)
                    {
                        ethTopasBoard.SetBemfCompensationParameters(a.Socket, ethMotorConfig.Int_Speed, ethMotorConfig.St_Slp, ethMotorConfig.Fn_Slp_Acc, ethMotorConfig.Fn_Slp_Acc);
                    }

                    // anyMotorFailed is always false at this point, since any failure returned
                    // above, so the last argument is always true.
                    ethTopasBoard.SetMinimumSpeed(a.Socket, (uint)m.MinimalVelocity, !anyMotorFailed);//low velocity
                    ethTopasBoard.SetStallThreshold(a.Socket, ethMotorConfig.STALL_TH);
                    ethTopasBoard.SetFullStepSpeed(a.Socket, ethMotorConfig.FS_SPD);
                    ethTopasBoard.SetAlarmEnable(a.Socket, 0xFF);
                    ethTopasBoard.SetOcdThreshold(a.Socket, ethMotorConfig.Ocd_Th);
                }

                // Raised to 8 s after setup. Dispose and the failure handlers later cut it to 0.1
                // s so that a dead board cannot hold up shutdown.
                ethTopasBoard.MaxAllowableCommandDuration = TimeSpan.FromSeconds(8);

                Serilog.Log.Information("Successful connection to TopasEth motor board {board} at {address}", ethTopasBoard.GetBoardName(), ethTopasBoard.Address.ToString());
            }

            // Failures here go only to telemetry and do not fail Connect.
            try
            {
                NetworkAdapterHelper.DisablePowerSavingForUsbEthAdapters_NoAdminRights(Boards.Values.Select(d => d.Address).ToList());
            }
            catch (Exception ex)
            {
                var telemetry = new ExceptionTelemetry(ex) { SeverityLevel = SeverityLevel.Error };

                ApplicationInsightsWeaver.Logger.TrackException(telemetry);
            }

            try
            {
                // Step 2, run after all boards passed: for each motor it sets step mode, position,
                // switch swapping and custom homing state. Any exception aborts with one error
                // event.
                foreach (var item in AddressDict)
                {
                    Mint.Configuration.MotorConfiguration motorConfig = HardwareConfiguration.Motors.First(d => d.Index == item.Key);
                    this.SetMotorStepDivision(item.Key, motorConfig.StepDivision);
                    var motAdr = item.Value;


                    // A motor missing from InitialMotorPositions gets 0, the TryGetValue default.
                    // A stored value outside 0..MaximalPosition is also reset to 0; for example
                    // 5000 with a maximum of 4000 becomes 0.
                    this.InitialMotorPositions.TryGetValue(item.Key, out int initValue);

                    if ((initValue < 0) || (initValue > motorConfig.MaximalPosition))
                    {
                        initValue = 0;
                    }

                    this.SetPositionNoMovementInternal(item.Key, initValue);



                    this.MotorStates[item.Key].RawSwap = motorConfig.SwapSwitches;
                    // The hardware swap is the direction inversion XOR the configured swap. A
                    // reversed motor with SwapSwitches set therefore gets no hardware swap,
                    // because the two cancel. SetMotorReverseDirection uses the same formula.
                    bool swap = this.MotorStates[item.Key].Inverter.Invert ^ this.MotorStates[item.Key].RawSwap;

                    Boards[motAdr.Board].SetLimitswitchSwapping(motAdr.Socket, swap);



                    // Seeds actual, board and requested targets with the position read back, so
                    // the first poll finds no pending move and sends no GoTo.
                    var motorPositionRaw = GetMotorActualPosition(item.Key);
                    this.MotorStates[item.Key].SetAllPositions(motorPositionRaw);

                    this.CustomHomingStates[item.Key] = new CustomHomingState { CustomHomingLogic = HardwareConfiguration.Motors.First(d => d.Index == item.Key).CustomHomingLogic };
                }
            }
            catch (Exception ex)
            {
                this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("TopasEth motor board initialization (step 2) failed: ", true, ex));

                return false;
            }


            foreach (var item2 in Boards)
            {
                item2.Value.IgnoreErrors = false;
            }

            // A due time of 0 makes the first poll run at once, on a thread-pool thread.
            PollBoardsTimer = new Timer(new TimerCallback(this.PollBoardsTimerCallback), null, 0, this.ReadMotorsEveryMs);

            EthAdaptersDebugLooper?.Dispose();
            EthAdaptersDebugLooper = new UpdateStateHelper(TimeSpan.FromSeconds(2), LogNetworkAdapters)
            {
                IgnoreExceptions = true,
                LogExceptions = false,
                ExceptionLogCountLimit = 3
            };

            // Motors are announced as available only after every board and motor has been set up.
            foreach (var motorIndex in AddressDict.Keys)
            {
                this.MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motorIndex, true));
            }

            return true;
        }

        /// <summary>
        /// If the status shows thermal shutdown, the raw status is read once and discarded, then
        /// the status is read again; only a second positive read publishes an error and returns
        /// true.
        /// </summary>
        private bool CheckForMotorHasThermalShutdown(MotorAddress address)
        {
            var stepperStatus = Boards[address.Board].GetStepperStatus(address.Socket);
            if (stepperStatus.Contains(EthTopasBoard.MotorState.ThermalShutdown))
            {
                // Motor thermal shutdown sometimes comes randomly (for no reason). 
                Boards[address.Board].GetStepperStatusAsInt(address.Socket);

                stepperStatus = Boards[address.Board].GetStepperStatus(address.Socket);
            }

            if (stepperStatus.Contains(EthTopasBoard.MotorState.ThermalShutdown))
            {
                var errorStr = $"Thermal shutdown detected for motor {address.Socket} at board {address.Board}";
                this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(errorStr));

                return true;
            }


            return false;
        }

        /// <summary>
        /// Uses the same double read as the thermal check: a fatal-failure flag counts only if it
        /// is still present after an intermediate raw read.
        /// </summary>
        private bool CheckForMotorDriverFailure(MotorAddress address)
        {
            var stepperStatus = Boards[address.Board].GetStepperStatus(address.Socket);
            if (stepperStatus.Contains(EthTopasBoard.MotorState.FatalFailure))
            {
                // the status sometimes comes randomly (for no reason), so read it again.
                Boards[address.Board].GetStepperStatusAsInt(address.Socket);

                stepperStatus = Boards[address.Board].GetStepperStatus(address.Socket);
            }

            if (stepperStatus.Contains(EthTopasBoard.MotorState.FatalFailure))
            {
                var errorStr = $"Fatal failure detected for motor driver {address.Socket} at board {address.Board}";
                this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(errorStr));

                return true;
            }


            return false;
        }



        /// <summary>
        /// Called every 2 s by the looper. The JSON dump and the metric are sent only when the
        /// total or operating adapter count changes, but the stored counts are refreshed on every
        /// call.
        /// </summary>
        private void LogNetworkAdapters()
        {
            var adapters = EthIntefaceHelper.GetAllAdapters();

            if (this.LastNumberOfNetworkAdapters != adapters.Count || this.LastNumberOfActiveNetworkAdapters != adapters.Count(d => d.IsOperating))
            {
                var info = JsonConvert.SerializeObject(adapters.Select(d => new
                {
                    Ip = d.IPAddress.ToString(),
                    Name = d.Description,
                    Operational = d.IsOperating,
                    SecondsUp = Math.Round(d.UpTime.TotalSeconds)
                }).ToList());

                var data = new Dictionary<string, string>
                {
                   { "Dump", info },
                   { "ActiveAdapters", adapters.Count(d => d.IsOperating).ToString(CultureInfo.InvariantCulture) },
                };

                ApplicationInsightsWeaver.Logger.Client.TrackMetric("EthAdapters", adapters.Count, data);

                if (this.LastNumberOfNetworkAdapters != -1)
                    Log.Debug("Network adapter count change detected. Was (active/all) " + LastNumberOfActiveNetworkAdapters + "/" + LastNumberOfNetworkAdapters + ", now " + adapters.Count(d => d.IsOperating) + "/" + adapters.Count + ".");
            }


            this.LastNumberOfNetworkAdapters = adapters.Count;
            this.LastNumberOfActiveNetworkAdapters = adapters.Count((d => d.IsOperating));
        }

        private string FirmwareFile => Path.Combine(ApplicationFolders.ResourcesFolder, "Firmware", "EthMotorBoardFirmwareLast.bin");
        private string BootloaderFile => Path.Combine(ApplicationFolders.ResourcesFolder, "Firmware", "EthMotorBoardBootloaderLast.bin");


        /// <summary>
        /// Blocks until the flashing task completes; the local token is never cancelled. A failure
        /// is published as an error event and also returned as false.
        /// </summary>
        private bool UpdateFirmware(IPAddress ip, Version currrentVersion)
        {
            var firmwareUpdate = new EthMotorBoardFirmwareUpdate();

            var ctSource = new CancellationTokenSource();
            string file = this.FirmwareFile;

            var update = firmwareUpdate.UpdateFW(File.ReadAllBytes(file), ip, ctSource.Token);
            update.Wait(ctSource.Token);

            if (!update.Result.IsSuccess)
            {
                this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Firmware update for EthTopas motor board at address : {ip.ToString()} failed: {update.Result.Error}", false));
            }
            return update.Result.IsSuccess;
        }

        /// <summary>
        /// Works like UpdateFirmware but flashes the bootloader image.
        /// </summary>
        private bool UpdateBootloader(IPAddress ip, Version currrentVersion)
        {
            var firmwareUpdate = new EthMotorBoardFirmwareUpdate();

            var ctSource = new CancellationTokenSource();
            string file = this.BootloaderFile;

            var update = firmwareUpdate.UpdateBootloader(File.ReadAllBytes(file), ip, ctSource.Token);
            update.Wait(ctSource.Token);

            if (!update.Result.IsSuccess)
            {
                this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Bootloader update for EthTopas motor board at address : {ip.ToString()} failed: {update.Result.Error}", false));
            }
            return update.Result.IsSuccess;
        }
        #endregion

        #region Private: Termination
        private bool alreadyDisposed;

        /// <summary>
        /// Idempotent through alreadyDisposed. It blocks further polls, stops the timer, shortens
        /// the timeouts of boards that connected (boards that did not are skipped by TryGetValue),
        /// and then lets the base class dispose.
        /// </summary>
        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (alreadyDisposed)
            {
                return;
            }

            this.ingoreTimer = true;
            this.PollBoardsTimer?.Dispose();

            // Logs each board's exception and continues, so one bad board does not stop the rest
            // from being shortened.
            foreach (byte b in this.MotorBoardIndexes.Values.ToList())
            {
                try
                {
                    if (Boards.TryGetValue(b, out EthTopasBoard tb))
                    {
                        tb.MaxAllowableCommandDuration = TimeSpan.FromSeconds(0.1); //make exceptions short (so that big timeouts cannot by "force" the program to close
                    }
                }
                catch (Exception ex)
                {
                    exceptionLogger.logException(ex);
                }
            }

            this.MotorBoardIndexes.Clear();
            this.alreadyDisposed = true;
            base.Dispose(disposeManagedResourcesAlso);
        }
        #endregion



        #region Private: Properties and low-level actions over communication
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private List<MotorBoardConfiguration> MotorBoardConfigurations
        {
            get
            {
                return this.HardwareConfiguration.MotorBoards;
            }
        }

        /// <summary>
        /// Called from each board's IgnoredExceptionsHandler. Null exceptions are ignored, and only
        /// the first failure is handled: it blocks polling, shortens timeouts, publishes one error
        /// with the message result and marks every motor unavailable.
        /// </summary>
        private void HandleMotorBoardCommunicationFailure(Exception ex, MessageResult<EthTopasBoard.EthTopasBoardError> messageResult, [CallerMemberName] string methodName = null)
        {
            if (ex == null || ingoreTimer)
                return;

            ingoreTimer = true;

            //we should let devices that referenced us know that we're not available anymore

            this.SetShortTimeoutForAllBoards();

            this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"TopasEth hardware error when calling method {methodName}", true, ex, messageResult));

            foreach (var item in AddressDict.Keys)
            {
                this.MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(item, false));
            }
        }
        private void SetShortTimeoutForAllBoards()
        {
            foreach (var b in this.Boards)
            {
                b.Value.MaxAllowableCommandDuration = TimeSpan.FromSeconds(0.1); //make exceptions short (so that big timeouts cannot by "force" the program to close it
            }
        }

        /// <summary>
        /// In this class, we use communication over different devices (see AddressDict)
        /// (we might call the low level communication methods several times, over different devices).
        /// If the port error comes, we need to shut down everything (that is also the reason the failure event is in this class - one failure is enough
        /// to have a failure event emmited to the sender.
        /// </summary>
        /// <param name="ex">Null allowed.</param>
        /// <param name="methodName">Add only if the ex is null - it is autofilled by the autofill system.</param>
        private void HandleCommunicationError(Exception ex, [CallerMemberName] string methodName = null)
        {
            // The same first-failure-only handling as HandleMotorBoardCommunicationFailure, for
            // exceptions caught in this class's own calls, without a message result.
            if (ex == null || ingoreTimer)
                return;

            ingoreTimer = true;

            this.SetShortTimeoutForAllBoards();

            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"TopasEth hardware error when calling method {methodName}", true, ex));

            foreach (var item in AddressDict.Keys)
            {
                MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(item, false));
            }
        }


        private DateTime LastBoardsStatusReadUTC { get; set; }

        private DateTime LastTCPPortsCheckUTC { get; set; }



        /// <summary>
        /// One poll. It reads all boards in bulk, then handles each motor under its reversion lock:
        /// it skips motors being reversed, sends any pending target, resends a stalled GoTo, stores
        /// the position and publishes events. Any exception goes to HandleCommunicationError. The
        /// temperature check runs outside that try, so it still runs after a failed read.
        /// </summary>
        private void ReadValuesFromBoardsAndNotify()
        {
            try
            {
                var r = this.GetAllProps();

                foreach (var item in this.AddressDict.Keys)
                {
                    var ms = this.MotorStates[item];
                    var address = GetMotorAddress(item);

                    var boardState = r[item];
                    List<EthTopasBoard.MotorState> stepperStatus = boardState.State;

                    bool isBusy = stepperStatus.Any(d => d == EthTopasBoard.MotorState.Busy);

                    if (stepperStatus.Any(d => d == EthTopasBoard.MotorState.StallOnBridgeA || d == EthTopasBoard.MotorState.StallOnBridgeB))
                    {
                        Log.Debug("Motor {index} stalling.", item);
                    }

                    // Shares the lock with SetMotorReverseDirection, so the poller never uses
                    // positions from an inverter that is being replaced.
                    lock (ms.ReversionSettingLock)
                    {
                        if (ms.IsSettingReversion)
                        {
                            continue;
                        }
                        this.SendTargetPosToBoardIfRequired(item, isBusy);

                        var motorPositionRaw = boardState.ActualPosition;
                        // The position did not change since the last poll, yet the board target
                        // differs from it. The GoTo to the requested target is sent again, and if
                        // the board reports NotPerformedCommand while not idle, the requested
                        // target is recorded as the board target.
                        if ((ms.ActualPosition == motorPositionRaw) && (ms.BoardTargetPos != ms.ActualPosition))
                        {
                            //There is a chance this could get stuck without this hack

                            Log.Debug("Motor {index} set position again.", item);
                            SetMotorTargetPositionNoBusyCheck(item, ms.RealTargerPos);


                            var st = Boards[address.Board].GetStepperStatus(address.Socket);

                            if (st.Any(d => d == EthTopasBoard.MotorState.NotPerformedCommand) && !st.Any(d => d == EthTopasBoard.MotorState.Idle))
                            {
                                ms.BoardTargetPos = ms.RealTargerPos;
                            }
                        }

                        ms.ActualPosition = motorPositionRaw;

                        // A failure raised by a command in this iteration sets ingoreTimer. The
                        // poll then stops without publishing, leaving the remaining motors unread.
                        if (ingoreTimer)
                        {
                            return;
                        }
                        else
                        {
                            // Position events are suppressed while the motor homes. Switch events
                            // for both sides are published on every poll, whether or not they
                            // changed.
                            if (!IsMotorHomingDict[item].IsHoming)
                            {
                                ActualPositionChangedSub.OnNext(new PositionChangedArgs(item, motorPositionRaw));
                            }

                            EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(item, MotorSwitch.Left, boardState.LeftSwitch));
                            EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(item, MotorSwitch.Right, boardState.RightSwitch));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            // Runs at most every 30 s; the first poll triggers it because the timestamp starts at
            // DateTime.MinValue. Only boards with firmware 3.37 or later are asked, and readings
            // above 85 are also logged as errors.
            if (DateTime.UtcNow - LastBoardsStatusReadUTC > TimeSpan.FromSeconds(30))
            {
                LastBoardsStatusReadUTC = DateTime.UtcNow;

                foreach (var item in this.Boards)
                {
                    if (item.Value.FirmwareVersion >= new Version(3, 37, 0, 0))
                    {
                        var data = new Dictionary<string, string>
                        {
                            { "BoardName", item.Value.Name },
                            { "BoardAddress", item.Value.Address.ToString() },
                            { "BoardHW", item.Value.HardwareVersion}
                        };
                        try
                        {
                            var temp = item.Value.GetMCUTemperature();
                            ApplicationInsightsWeaver.Logger.Client.TrackMetric("EthBoardTemp", temp, data);

                            if (temp > 85)
                            {
                                Log.Error("Board at " + item.Value.Address.ToString() + " reports very high temperature: " +
                                temp.ToString("N1"));
                            }
                        }
                        catch (Exception ex)
                        {
                            HandleCommunicationError(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the state reports a pending target there are three outcomes. If a stop is pending
        /// and the motor is busy and not at its board target, it soft-stops once
        /// ShouldStartStopingNow allows. If the motor is idle, it sends the GoTo. If the motor is
        /// busy with no pending stop, nothing is sent and the next poll retries.
        /// </summary>
        private void SendTargetPosToBoardIfRequired(int motorIndex, bool isBusy)
        {
            var ms = this.MotorStates[motorIndex];
            var address = GetMotorAddress(motorIndex);


            if (ms.TargetPosNeedUpdate)
            {
                bool shouldStop = ms.IsWatingForTimeToStop && (ms.ActualPosition != ms.BoardTargetPos) && isBusy;

                if (shouldStop)
                {
                    if (ms.ShouldStartStopingNow())
                    {
                        ms.IsWatingForTimeToStop = false;
                        this.Boards[address.Board].SoftStop(address.Socket);
                    }
                }
                else if (!isBusy)
                {
                    this.SetMotorTargetPositionNoBusyCheck(motorIndex, ms.RealTargerPos);



                    var st = Boards[address.Board].GetStepperStatus(address.Socket);

                    if (st.Any(d => d == EthTopasBoard.MotorState.NotPerformedCommand) && !st.Any(d => d == EthTopasBoard.MotorState.Idle))
                    {
                        //this means that motor couldn't satisfy our go to request
                        ms.BoardTargetPos = ms.RealTargerPos;
                    }
                }
            }
        }


        /// <summary>
        /// Returns 0 after reporting the error if the read fails.
        /// </summary>
        public override int GetMotorAcceleration(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint acel = 0;

            try
            {
                acel = (uint)Boards[address.Board].GetAcceleration(address.Socket);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            return (int)acel;
        }
        /// <summary>
        /// On a failed read the raw value 0 still goes through the inverter, so the returned value
        /// is the inverter's mapping of 0.
        /// </summary>
        public override int GetMotorActualPosition(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            int pos = 0;
            try
            {
                pos = Boards[address.Board].GetCurrentPosition(address.Socket);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            return this.ApplyInversionComingFromBoard(motorIndex, pos);
        }

        public override int GetMotorCurrent(int motorIndex)
        {
            GetMotorAddress(motorIndex);
            uint value = 0;

            try
            {
                throw new NotImplementedException();
            }
            catch (Exception ex) when (!(ex is NotImplementedException))
            {
                HandleCommunicationError(ex);
            }


            return (int)value;
        }

        /// <summary>
        /// Issues three bulk reads per board (switches, positions and statuses) and then picks each
        /// motor's entry by board and socket. First throws if a motor's board is missing; the
        /// polling caller catches that.
        /// </summary>
        private Dictionary<int, ReadOftenBag> GetAllProps()
        {
            var res = new Dictionary<int, ReadOftenBag>();
            var switches = this.Boards.Select(d => Tuple.Create(d.Key, d.Value.GetAllLimitSwitches())).ToList();
            var positions = this.Boards.Select(d => Tuple.Create(d.Key, d.Value.GetAllActualPositions())).ToList();
            var states = this.Boards.Select(d => Tuple.Create(d.Key, d.Value.GetAllStepperStatus())).ToList();

            foreach (int motorIndex in this.AddressDict.Keys)
            {
                var address = GetMotorAddress(motorIndex);
                var r = new ReadOftenBag();


                var val = switches.First(d => d.Item1 == address.Board).Item2[address.Socket].Logical;
                // Bit 1 is the left switch and bit 0 the right. For example, 0b10 means only left
                // is pressed; on an inverted motor the pair is swapped, so the result reports
                // right pressed.
                var v = Tuple.Create((val & 0b10) == 0b10, (val & 0b01) == 0b01);
                if (this.MotorStates[motorIndex].Inverter.Invert)
                {
                    v = Tuple.Create(v.Item2, v.Item1);
                }
                r.LeftSwitch = v.Item1;
                r.RightSwitch = v.Item2;


                r.ActualPosition = this.ApplyInversionComingFromBoard(motorIndex, positions.First(d => d.Item1 == address.Board).Item2[address.Socket]);
                r.State = states.First(d => d.Item1 == address.Board).Item2[address.Socket];
                res.Add(motorIndex, r);
            }

            return res;
        }

        /// <summary>
        /// Reads one motor's switch status. A failed read leaves 0, so both switches report not
        /// pressed; inverted motors get the pair swapped.
        /// </summary>
        private Tuple<bool, bool> GetSwitchesPressed(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            int val = 0;
            try
            {
                val = Boards[address.Board].GetLimitswitchStatus(address.Socket);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
            var v = Tuple.Create((val & 0b10) == 0b10, (val & 0b01) == 0b01);
            if (this.MotorStates[motorIndex].Inverter.Invert)
            {
                return Tuple.Create(v.Item2, v.Item1);
            }
            else
            {
                return v;
            }
        }

        /// <summary>
        /// Decodes the enable register with the same bit layout and inversion swap as
        /// GetSwitchesPressed. A failed read reports both switches as not enabled.
        /// </summary>
        private Tuple<bool, bool> GetSwitchesEnabled(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            int val = 0;
            try
            {
                val = Boards[address.Board].GetLimitswitchEnable(address.Socket);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
            var v = Tuple.Create((val & 0b10) == 0b10, (val & 0b01) == 0b01);
            if (this.MotorStates[motorIndex].Inverter.Invert)
            {
                return Tuple.Create(v.Item2, v.Item1);
            }
            else
            {
                return v;
            }
        }

        public override bool GetMotorIsLeftSwitchPressed(int motorIndex)
        {
            return GetSwitchesPressed(motorIndex).Item1;
        }

        public override bool GetMotorIsRightSwitchPressed(int motorIndex)
        {
            return GetSwitchesPressed(motorIndex).Item2;
        }

        /// <summary>
        /// Returns the value cached by SetMotorMaximalVelocity, not a board reading, so it keeps
        /// the caller's value before the division by 64.
        /// </summary>
        public override int GetMotorMaximalVelocity(int motorIndex)
        {
            return (int)this.MotorStates[motorIndex].CurrentSpeed;
        }

        public override int GetMotorMinimalVelocity(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint spd = 0;

            try
            {
                spd = Boards[address.Board].GetMinimumSpeed(address.Socket, out bool isLow);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            return (int)spd;
        }

        /// <summary>
        /// Returns the latest requested target, which can differ from what the board was last sent
        /// while a move is deferred.
        /// </summary>
        public override int GetMotorTargetPosition(int motorIndex)
        {
            return MotorStates[motorIndex].RealTargerPos;
        }

        public override int GetMotorStepDivision(int motorIndex)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Values above 0xE8C6 (59590) are clamped with a warning, and the same value is written as
        /// both acceleration and deceleration. The cached Deceleration is updated only after both
        /// writes succeed.
        /// </summary>
        public override void SetMotorAcceleration(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                if (value > 0xE8C6)
                {
                    value = 0xE8C6;
                    Log.Warning("Acceleration value for motor {index} too high, setting to maximum value of {value}.", motorIndex, value);
                }
                Boards[address.Board].SetAcceleration(address.Socket, value);
                Boards[address.Board].SetDeceleration(address.Socket, value);

                this.MotorStates[motorIndex].Deceleration = value;
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }

        /// <summary>
        /// Values above 255 return silently with no board write. Negative values do too, because
        /// the cast to uint makes them huge; -1 becomes 4294967295.
        /// </summary>
        public override void SetMotorCurrent(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);


            const int dac_max_val = 0xFF;
            const int appWideCurrentMaxVal = dac_max_val;

            uint output_dac_val = (uint) value;

            if (output_dac_val > appWideCurrentMaxVal)
            {
                return;
            }

            uint kvalAcc = output_dac_val;
            uint kvalDec = output_dac_val;

            //current decrease factor: hold current is factor * 12,5% of run current, 0 = same as run current
            int currentDiminishFactor = Math.Abs(this.HardwareConfiguration.Motors.First(d => d.Index == motorIndex).CurrentDecreaseFactor);
            // Hold value = run value × factor × 12.5%, capped at 100%. For example, run 200 with
            // factor 2 gives 25% and a hold of 50; factor 10 gives 125%, capped to 100%, and a
            // hold of 200.
            double diminishPercent = currentDiminishFactor == 0 ? 100 : currentDiminishFactor * 12.5;
            if (diminishPercent > 100)
            {
                diminishPercent = 100;
            }

            var diminishFromRunToHold = (uint) (output_dac_val * (diminishPercent / 100));


            try
            {
                Boards[address.Board].SetKvalRun(address.Socket, output_dac_val);
                Boards[address.Board].SeKvalHold(address.Socket, diminishFromRunToHold);
                Boards[address.Board].SeKvalDec(address.Socket, kvalDec);
                Boards[address.Board].SeKvalAcc(address.Socket, kvalAcc);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }

        /// <summary>
        /// Runs under the motor's reversion lock and sets IsSettingReversion, so the poller skips
        /// this motor meanwhile. It replaces the inverter, recomputes the hardware swap, and
        /// re-expresses the unchanged physical position in the new coordinate system. A moving
        /// motor is left unchanged without any error.
        /// </summary>
        public override void SetMotorReverseDirection(int motorIndex, bool reverse)
        {
            var address = GetMotorAddress(motorIndex);
            var state = MotorStates[motorIndex];

            lock (state.ReversionSettingLock)
            {
                try
                {
                    //it's impossible to change positions WHILE it's moving
                    if (state.ActualPosition != state.RealTargerPos)
                    {
                        return;
                    }
                    state.IsSettingReversion = true;

                    this.MotorStates[motorIndex].Inverter = new MotorDirectionInverter(reverse)
                    {
                        MaximumNumberOfSteps = this.MaximumNumberOfSteps,
                        RemapToHalfNegativeHalfPositive = true
                    };


                    bool swap = this.MotorStates[motorIndex].Inverter.Invert ^ this.MotorStates[motorIndex].RawSwap;
                    Boards[address.Board].SetLimitswitchSwapping(address.Socket, swap);

                    //update last known and most important: my target pos (in inverted CS) - 
                    //if we don't do this, the update loop will try to go there (it will think THERE IS a difference).
                    SetPositionNoMovementInternal(motorIndex, state.ActualPosition);
                }
                catch (Exception ex)
                {
                    HandleCommunicationError(ex);
                }
                finally
                {
                    state.IsSettingReversion = false;
                }
            }
        }

        private int MaxSpeedDivisionFactor => 64;



        /// <summary>
        /// Integer division by 64 truncates the value; for example, 1000 sends 15 to the board
        /// while 1000 is cached as CurrentSpeed. The speed conversions at the end of the class use
        /// the same factor.
        /// </summary>
        public override void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                var spd = value / MaxSpeedDivisionFactor;

                Boards[address.Board].SetMaximumSpeed(address.Socket, (uint)spd);
                this.MotorStates[motorIndex].CurrentSpeed = value;
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }

        public override void SetMotorMaximalPosition(int motorIndex, int value)
        {
        }

        public override void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].SetMinimumSpeed(address.Socket, (uint)value, true);
                this.MotorStates[motorIndex].MinSpeed = value;
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }

        /// <summary>
        /// Reads the board status first. When the motor is idle it sends the GoTo at once and
        /// checks whether the board refused it. When busy in the requested direction it marks a
        /// pending stop for the poller; when busy the other way it soft-stops now. RealTargerPos is
        /// always updated, and BoardTargetPos only when the GoTo was accepted; otherwise the poller
        /// sends it later.
        /// </summary>
        public override void SetMotorTargetPosition(int motorIndex, int position)
        {
            var address = GetMotorAddress(motorIndex);
            var state = MotorStates[motorIndex];

            try
            {
                int applicationDirection = Math.Sign(position - state.ActualPosition);
                int lastBoardDirection = Math.Sign(position - state.BoardTargetPos);

                var st = Boards[address.Board].GetStepperStatus(address.Socket);

                bool isBusy = st.Exists(d => d == EthTopasBoard.MotorState.Busy);

                // Board direction is 1 when the status has DirectionForward, -1 otherwise, and 0
                // when Idle. For example, actual 1000, target 2000 and a board moving forward give
                // equal directions, so the move continues.
                int currentBaordDirection = ((st.Exists(d => d == EthTopasBoard.MotorState.DirectionForward)) ? 1 : -1);

                if (st.Exists(d => d == EthTopasBoard.MotorState.Idle))
                {
                    currentBaordDirection = 0;
                }

                bool setMotorTargetPositionFailedNow = false;

                if (!isBusy)
                {
                    this.SetMotorTargetPositionNoBusyCheck(motorIndex, position);

                    var stepperStatus = Boards[address.Board].GetStepperStatus(address.Socket);

                    setMotorTargetPositionFailedNow = stepperStatus.Exists(d => d == EthTopasBoard.MotorState.NotPerformedCommand) && !stepperStatus.Any(d => d == EthTopasBoard.MotorState.Idle);
                }
                else
                {
                    if (currentBaordDirection == applicationDirection)
                    {
                        //the simplest case - just let it continue slower
                        if (lastBoardDirection == applicationDirection)
                        {
                            //I didn't changed it
                            state.IsWatingForTimeToStop = true;
                        }
                        else
                        {
                            //I changed it - nothing else
                            state.IsWatingForTimeToStop = true;
                        }
                    }
                    else
                    {
                        //need to stop
                        this.Boards[address.Board].SoftStop(address.Socket);
                    }
                }

                state.RealTargerPos = position;

                if (setMotorTargetPositionFailedNow)
                {
                    Log.Debug("set motor target pos not performed");
                }

                if (!(isBusy || setMotorTargetPositionFailedNow))
                {
                    state.BoardTargetPos = position;
                }
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }

        /// <summary>
        /// For internal host use - about 90% of time. In 2.619.29, SM try to change motor position when it is busy.
        /// We don't want that, because it will mess up the calculation of essential parameters for 
        /// detecting motor reverse movements and so on. Only our code knows when it is safe to call SetMotorTargetPositionNoBusyCheck.
        /// </summary>
        /// <param name="motorIndex"></param>
        /// <param name="value"></param>
        private void SetMotorTargetPositionNoBusyCheck(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                // Both the target and the last known position are converted to board coordinates,
                // so the distance and direction below are judged in the board's own frame.
                int a = MotorStates[motorIndex].ActualPosition;

                int w = this.ApplyInversionGoingToBoard(motorIndex, value);
                int b = this.ApplyInversionGoingToBoard(motorIndex, a);


                //distance > 5000 because now we use extern value 400000 / 32 = 12500. Every microstep
                //moves motor 12500 steps. IF WE DON'T WANT TO MOVE, we don't want to select direction, which
                //will probably mess up the optics. IF WE WANT TO MOVE, we want to select GoTo (undirectionarl), becuase that is faster.
                //Reg_acc_decc mode is additionally slowed down because of feedback and is only used for micro corrections
                if (Math.Abs(w - b) > 5000)
                {
                    // For example, b = 1000 and w = 7000 differ by 6000, more than 5000, so a
                    // forward GoTo is sent. A move from 7000 to 1000 is sent in reverse, and a
                    // 3000-step move is sent without a direction.
                    bool reverse = w < b;

                    Log.Debug("go to " + motorIndex + " board pos: " + w + ((reverse == true) ? " reverse" : " forward") + ", previous position: " + b);
                    Boards[address.Board].GoTo(address.Socket, w, reverse);
                }
                else
                {
                    Log.Debug("go to " + motorIndex + " board pos: " + w + " undirectional");
                    Boards[address.Board].GoTo(address.Socket, w);
                }
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }


        /// <summary>
        /// Stops motors with failures suppressed. The first exception, or a disposed instance, ends
        /// the loop, leaving the remaining motors unstopped.
        /// </summary>
        public override void StopAllMotorsExceptFailure()
        {
            foreach (var item in this.AddressDict.Keys)
            {
                try
                {
                    if (alreadyDisposed)
                    {
                        return;
                    }

                    this.StopMotor(item, true);
                }
                catch
                {
                    //com port may become invalid during this process
                    return;
                }
            }
        }

        public override void StopMotor(int motorIndex)
        {
            this.StopMotor(motorIndex, false);
        }

        /// <summary>
        /// Cancels any homing first, soft-stops and waits for zero speed, then resets all stored
        /// positions to the position read back, so the poller does not resume the old target. On a
        /// stop failure it returns before any of that; the error is reported only when
        /// silentFailure is false.
        /// </summary>
        private void StopMotor(int motorIndex, bool silentFailure)
        {
            this.StopMotorHoming(motorIndex);
            GetMotorAddress(motorIndex);

            int pos;
            try
            {
                this.SetSpeedZeroAndWaitTillStop(motorIndex);
            }
            catch (Exception ex)
            {
                if (!silentFailure)
                {
                    HandleCommunicationError(ex);
                }
                return;
            }

            pos = GetMotorActualPosition(motorIndex);

            this.MotorStates[motorIndex].SetAllPositions(pos);

            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));

            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));
        }

        /// <summary>
        /// Polls the board's speed in a tight loop with no sleep. It gives up silently after 5 s
        /// even if the motor still reports motion.
        /// </summary>
        private void SetSpeedZeroAndWaitTillStop(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            this.Boards[address.Board].SoftStop(address.Socket);


            DateTime start = DateTime.UtcNow;

            while (this.Boards[address.Board].GetCurrentSpeed(address.Socket) != 0)
            {
                TimeSpan duration = DateTime.UtcNow - start;
                if (duration.TotalSeconds > 5)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Passes the configured step division straight to the board as the step mode, with no
        /// conversion.
        /// </summary>
        private void SetMotorStepDivision(int motorIndex, int stepDivision)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].SetStepMode(address.Socket, stepDivision);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }
        }
        #endregion

        #region Homing

        public override bool GetMotorIsHoming(int motorIndex)
        {
            return IsMotorHomingDict[motorIndex].IsHoming;
        }

        /// <summary>
        /// A second call while homing is in progress is ignored. The work runs on a background
        /// task, and only a faulted task reaches EndFaultedHoming. The loop retries only on
        /// MotorHomingException while ShouldHomingFailNow allows it; success, cancellation and
        /// board exceptions all leave the loop.
        /// </summary>
        public override void StartHomingProcedure(int motorIndex, int zeroOffsetMicroStep, int MaxPositionInSteps, int maxMsForFullRangeTravel)
        {
            if (IsMotorHomingDict[motorIndex].IsHoming)
            {
                return;
            }

            IsMotorHomingDict[motorIndex].IsHoming = true;
            IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, true, null));

                MotorAddress address = GetMotorAddress(motorIndex);

                if (address == null)
                {
                    Log.Warning("Motor {index} was not found. Homing procedure for this motor failed.", motorIndex);
                    IsMotorHomingDict[motorIndex].IsHoming = false;
                    this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, $"Reset procedure failed. Motor {motorIndex} not found.", 0)));
                    return;
                }

                bool isInverted = this.MotorStates[motorIndex].Inverter.Invert;

                var initialLimitSwitchesEnabledState = this.GetSwitchesEnabled(motorIndex);
                var tempSwitchesIgnored = Tuple.Create(!initialLimitSwitchesEnabledState.Item1, !initialLimitSwitchesEnabledState.Item2);


                int maxVelocityBeforeReset = GetMotorMaximalVelocity(motorIndex);
                int positionBeforeReset = GetMotorActualPosition(motorIndex); //in inverted cs

                this.IsMotorHomingDict[motorIndex].NormalMaxSpeed = maxVelocityBeforeReset;
                // The low speed is an eighth of the current maximum, at least 4 but never above
                // the maximum. For example, 800 gives 100, 20 gives 4 and 3 gives 3.
                this.IsMotorHomingDict[motorIndex].SmallMaxSpeed = Math.Min(maxVelocityBeforeReset, Math.Max(4, maxVelocityBeforeReset / 8));

                var tries = this.CustomHomingStates[motorIndex].CustomHomingLogic.TriesCount();
                var logic = this.CustomHomingStates[motorIndex].CustomHomingLogic;

                for (int currentTry = 0; currentTry < tries; currentTry++)
                {
                    try
                    {
                        bool applyCustomHomingLogic = logic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight;

                        // Passes the pre-homing position so the homer can return there, except for
                        // FirstLeftThenRight, which passes null on its first pass and does its own
                        // return after the second pass.
                        int latchedPositionDiff = await this.Homer.HomeAsync(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, zeroOffsetMicroStep, MaxPositionInSteps, maxMsForFullRangeTravel, applyCustomHomingLogic ? /*first left switch*/null : positionBeforeReset);


                        // Second pass of FirstLeftThenRight. The motor is zeroed at the left
                        // switch, the left switch is ignored and the right one enabled, and Step 1
                        // makes the homer callbacks mirror positions and read the right switch. A
                        // fresh token source is created because the homer gets a new token for
                        // this pass.
                        if (CustomHomingStates[motorIndex].CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight)
                        {
                            SetPositionNoMovementInternal(motorIndex, 0);

                            Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, true, isInverted);
                            Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, false, isInverted);

                            //do second homing sequence with start in the left switch region.
                            //the indicator are ignored switches and of course our current step1 state
                            CustomHomingStates[motorIndex].Step = 1;


                            this.IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();
                            // The range is half the step span minus the offset minus 10. With the
                            // 0x3FFF7F span (4194175) and an offset of 100 that is 2097087 - 110 =
                            // 2096977.
                            latchedPositionDiff = await this.Homer.HomeAsync(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, zeroOffsetMicroStep, MaximumNumberOfSteps / 2 - zeroOffsetMicroStep - 10, maxMsForFullRangeTravel, null);


                            CustomHomingStates[motorIndex].Step = 0;

                            // reset the position to zero!!!
                            SetPositionNoMovementInternal(motorIndex, 0);



                            // Puts back the right-switch ignore flag captured at homing start
                            // before the motor returns to its earlier position.
                            // Home_RestoreParameters later rewrites both flags.
                            Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, tempSwitchesIgnored.Item2, isInverted);


                            await Homer.MoveToPositionBeforeResetIfApplicable(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, MaxPositionInSteps, positionBeforeReset, maxMsForFullRangeTravel);
                        }



                        Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);

                        this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, "", latchedPositionDiff)));

                    }
                    catch (OperationCanceledException)
                    {
                        this.FailedHomingEnd(motorIndex, zeroOffsetMicroStep, MaxPositionInSteps);
                        this.Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);

                        this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure cancelled.", 0)));
                    }
                    catch (EthTopasBoard.EthTopasBoardException ex)
                    {
                        UnExpectedHomingEnd(motorIndex, zeroOffsetMicroStep, MaxPositionInSteps, tempSwitchesIgnored, maxVelocityBeforeReset, ex);
                    }
                    catch (MotorHomingException ex)
                    {
                        if (ShouldHomingFailNow(currentTry, logic))
                        {
                            UnExpectedHomingEnd(motorIndex, zeroOffsetMicroStep, MaxPositionInSteps, tempSwitchesIgnored, maxVelocityBeforeReset, ex);
                            break;
                        }
                        else
                        {
                            //loop again
                            continue;
                        }
                    }
                    break;
                }
            }).ContinueWith(homing => EndFaultedHoming(homing, motorIndex), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Used for board exceptions and for the final MotorHomingException. It publishes the
        /// reason as a hardware error, stops the motor, sets it to the offset position, restores
        /// switches and speed, and publishes a failed homing result.
        /// </summary>
        private void UnExpectedHomingEnd(int motorIndex, int zeroOffsetMicroStep, int maxMotorPosition, Tuple<bool, bool> tempSwitchesIgnored, int maxVelocityBeforeReset, Exception ex)
        {
            string reason = $"Reset procedure for motor {motorIndex} failed. Reason: {ex.Message}";
            this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(reason, false));

            this.FailedHomingEnd(motorIndex, zeroOffsetMicroStep, maxMotorPosition);
            this.Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);

            this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, reason, 0)));
        }

        private void FailedHomingEnd(int motorIndex, int zeroOffsetMicroStep, int maxMotorPosition)
        {
            MotorAddress address = GetMotorAddress(motorIndex);

            // The fallback position is the zero offset limited to the maximum position; for
            // example, an offset of 200 with a maximum of 150 gives 150. Both position events are
            // published even if setting it failed.
            var zeroOffsetPosition = Math.Min(zeroOffsetMicroStep, maxMotorPosition);
            try
            {
                this.StopMotor(motorIndex);


                SetPositionNoMovementInternal(motorIndex, zeroOffsetPosition);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetPosition));
            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetPosition));
        }

        /// <summary>
        /// Only cancels the token. The homing task's OperationCanceledException handler does the
        /// stopping and restoring.
        /// </summary>
        public override void StopMotorHoming(int motorIndex)
        {
            this.IsMotorHomingDict.TryGetValue(motorIndex, out var homingInfo);
            if (homingInfo is null)
            {
                return; //should not happen but we sometimes we try to cancel too late, after the homing task completed & disposed itself
            }

            homingInfo?.Cancel?.Cancel();
        }

        private bool GetIsEndSwitchLatched(int motorIndex)
        {
            return this.GetMotorIsLeftSwitchPressed(motorIndex);
        }


        /// <summary>
        /// Clears the custom step first, so later position and switch calls are no longer mirrored.
        /// It stops the motor, which also cancels the homing token, and writes back the switch
        /// flags and speed. It publishes the current position and clears IsHoming last, which is
        /// what lets StartHomingProcedure run again.
        /// </summary>
        private void Home_RestoreParameters(int motorIndex, bool ingoreLeftSwitch, bool ignoreRightSwitch, int maxVelocity)
        {
            //fix#3: we should reset step flag to either 1 or 0.
            this.CustomHomingStates[motorIndex].Step = 0;

            MotorAddress address = GetMotorAddress(motorIndex);

            this.StopMotor(motorIndex);

            var isFw = this.MotorStates[motorIndex].Inverter.Invert;

            try
            {
                Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, ingoreLeftSwitch, isFw);
                Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, ignoreRightSwitch, isFw);

                this.SetMotorMaximalVelocity(motorIndex, maxVelocity);
            }
            catch (Exception ex)
            {
                HandleCommunicationError(ex);
            }

            var pos = this.GetMotorActualPosition(motorIndex);

            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));
            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));

            this.IsMotorHomingDict[motorIndex].IsHoming = false;
        }

        private LeftSwitchHomer Homer { get; }
        /// <summary>
        /// Used as the inverter range and as the mirror point for the second FirstLeftThenRight
        /// pass.
        /// </summary>
        private int MaximumNumberOfSteps => 0x3FFF7F; //22 bit; bitfield is 23 so this value is fine (0x7FFFFF == 8,388,607)


        /// <summary>
        /// True only during Step 1 of a FirstLeftThenRight homing, which is the mirrored second
        /// pass.
        /// </summary>
        bool IHomerShouldSwitchLeftToRight(int motorIndex)
        {
            return this.CustomHomingStates[motorIndex].Step == 1 && this.CustomHomingStates[motorIndex].CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight;
        }

        /// <summary>
        /// In the mirrored pass the homer's "left" switch is the physical right switch, so that one
        /// is un-ignored instead.
        /// </summary>
        void ILeftSwitchHomerInputs.SetLeftSwitchNoIgnore(int motorIndex)
        {
            MotorAddress address = GetMotorAddress(motorIndex);

            if (IHomerShouldSwitchLeftToRight(motorIndex))
            {

                Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, false, this.MotorStates[motorIndex].Inverter.Invert);

            }
            else
            {
                Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, false, this.MotorStates[motorIndex].Inverter.Invert);

            }
        }


        /// <summary>
        /// Mirrors a position around the step span during the second pass; for example, 1000
        /// becomes 4194175 - 1000 = 4193175. Applying it twice gives back the input, so it serves
        /// for reads, moves and position sets alike.
        /// </summary>
        private int InvertPositionForHomerIfNeeded(int motorIndex, int pos)
        {
            if (IHomerShouldSwitchLeftToRight(motorIndex))
            {
                return this.MaximumNumberOfSteps - pos;
            }
            else
            {
                return pos;
            }
        }

        int ILeftSwitchHomerInputs.GetActualPosition(int motorIndex)
        {
            var cs = GetMotorActualPosition(motorIndex);
            return InvertPositionForHomerIfNeeded(motorIndex, cs);
        }

        /// <summary>
        /// Publishes both switch states on each homer query, then returns the right switch in place
        /// of the left during the mirrored pass.
        /// </summary>
        bool ILeftSwitchHomerInputs.GetIsLeftSwitchPressed(int motorIndex)
        {
            var v = this.GetSwitchesPressed(motorIndex);

            this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, v.Item1));
            this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, v.Item2));

            if (this.IHomerShouldSwitchLeftToRight(motorIndex))
            {
                return v.Item2;
            }
            else
            {
                return v.Item1;
            }
        }

        /// <summary>
        /// Uses the reduced speed computed when homing started, not a value recalculated from the
        /// current speed.
        /// </summary>
        void ILeftSwitchHomerInputs.SetLowSpeed(int motorIndex)
        {
            this.SetMotorMaximalVelocity(motorIndex, this.IsMotorHomingDict[motorIndex].SmallMaxSpeed);
        }

        void ILeftSwitchHomerInputs.SetNormalSpeed(int motorIndex)
        {
            this.SetMotorMaximalVelocity(motorIndex, IsMotorHomingDict[motorIndex].NormalMaxSpeed);
        }

        /// <summary>
        /// States internal and board.
        /// </summary>
        /// <param name="motorIndex"></param>
        /// <param name="position"></param>
        private void SetPositionNoMovementInternal(int motorIndex, int position)
        {
            var address = GetMotorAddress(motorIndex);

            int cs = this.ApplyInversionGoingToBoard(motorIndex, position);


            bool positionIsSet = false;
            bool isSettingBusy = true;

            int i = 0;
            List<EthTopasBoard.MotorState> os = null;
            for (; i < 100; i++)
            {
                os = Boards[address.Board].GetStepperStatus(address.Socket);
                isSettingBusy = os.Any(d => d == EthTopasBoard.MotorState.Busy);
                Thread.Sleep(100);

                if (isSettingBusy == false)
                {
                    break;
                }
            }


            /*wait to finish the preceeding job (pervious gotos completion) otherwise the current pos setting is immediatly lost! OK --- this is reset not command because we want to set current position (speed = 0, in idle)*/
            if (isSettingBusy)
            {
                Log.Debug("EthBoard SetPositionNoMovementInternal still busy");
            }

            int t = 0;
            for (; t < 300; t++)
            {
                //on each 10 loops, send info to board about new possition. We don't wan't to flood board with that
                if (t % 10 == 0)
                {
                    Boards[address.Board].SetCurrentPosition(address.Socket, cs);
                }

                if (GetMotorActualPosition(motorIndex) == position)
                {
                    positionIsSet = true;
                    break;
                }

                Thread.Sleep(30);
            }

            if (positionIsSet == false)
            {
                Log.Debug("EthBoard SetPositionNoMovementInternal failed. iterations: " + t + " ok? " + positionIsSet + " target pos was: " + cs + " preit: " + i + " state " + string.Join(",", os.Select(d => d.ToString()).ToArray()));
            }
            else
            {
                this.MotorStates[motorIndex].SetAllPositions(position);
            }
        }

        /// <summary>
        /// Mirrors the homer's position during the second pass before setting it.
        /// </summary>
        void ILeftSwitchHomerInputs.SetPositionNoMovement(int motorIndex, int position)
        {
            var cs = this.InvertPositionForHomerIfNeeded(motorIndex, position);
            SetPositionNoMovementInternal(motorIndex, cs);
        }

        void ILeftSwitchHomerInputs.SetLatchingOn(int motorIndex)
        {
            //no need - EthTopas has hardware-solved debounce
        }

        void ILeftSwitchHomerInputs.StartMovingToPosition(int motorIndex, int position)
        {
            var cs = this.InvertPositionForHomerIfNeeded(motorIndex, position);
            // Mirrors the target during the second pass and then uses the normal target path, so
            // busy-motor deferral applies to homing moves too.
            SetMotorTargetPosition(motorIndex, cs);
        }

        int? ILeftSwitchHomerInputs.GetLatchedPosition(int motorIndex)
        {
            // Always returns null, since no latched position is read from the board.
            return null;
        }

        Boolean ILeftSwitchHomerInputs.GetIsEndSwitchLatched(int motorIndex)
        {
            // The "latched" state is the current pressed state of the homer's left switch, which
            // is the mirrored right switch during the second pass.
            return ((ILeftSwitchHomerInputs)this).GetIsLeftSwitchPressed(motorIndex);
        }


        #endregion






        /// <summary>
        /// Physical value = 2^StepDivision × ToAccelerationDouble(acceleration). additional is read
        /// dynamically and must expose StepDivision, or the runtime binder throws.
        /// </summary>
        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional)
        {
            var sd = ((dynamic)additional).StepDivision;

            var val = ValueConverters.ToAccelerationDouble(acceleration.ToString());

            return Math.Pow(2, sd) * val;
        }

        public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional)
        {
            // The inverse of the physical conversion: the board value is divided by 2^StepDivision
            // and truncated to int.
            var value = (int)(ValueConverters.FromAccelerationDouble(acceleration) / Math.Pow(2, ((dynamic)additional).StepDivision));

            return value;
        }


        public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object additional)
        {
            var sd = ((dynamic)additional).StepDivision;
            // The speed is divided by 64 with integer division before conversion, matching what
            // SetMotorMaximalVelocity sends; for example, 1000 becomes 15.
            return Math.Pow(2, sd) * ValueConverters.ToMaximumSpeedDouble((speed / this.MaxSpeedDivisionFactor).ToString());
        }
        public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional)
        {
            // Maximum speed is format 18, as in ToMaximumSpeedDouble.
            var usMax = StepConverters.StepsPerSecondToStepsPerTick(speed, 18);

            // Multiplies by 64 so that the value, after SetMotorMaximalVelocity divides it by 64,
            // gives the intended board speed, then divides by 2^StepDivision.
            var value = (int)(usMax * this.MaxSpeedDivisionFactor / Math.Pow(2, ((dynamic)additional).StepDivision));

            return value;
        }
    }
}
