/*
 * Drives stepper motors on one or more USB motor boards through the IxteTo.TopasUSB library, and
 * publishes position, end switch, availability, homing and error events through subjects inherited
 * from MotorBoardMotorsServiceBase. Connect matches devices to the configured serial numbers,
 * initialises each board's motors, seeds motor positions, and then starts a timer whose callback
 * polls every motor. Each getter and setter maps a motor index to a MotorAddress and calls the
 * board, and library exceptions go to HandleUnmanagedFailure, which reports the first failure,
 * marks all motors unavailable and stops further polling through ignoreTimer. Homing runs on a
 * background task through LeftSwitchHomer, which calls back into the ILeftSwitchHomerInputs
 * members. For FirstLeftThenRight motors those members mirror positions and swap the switches, so
 * the same left-switch homing can drive toward the right switch. Target positions are kept in a
 * local cache and are not read back from the board.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Mint.Configuration;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using EvmeVia.Hardware.Topas3Board;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Implements ILeftSwitchHomerInputs so that the Homer built in the constructor can read and
    /// drive motors through this same instance.
    /// </summary>
    class Topas3BoardV1MotorService : MotorBoardMotorsServiceBase, ILeftSwitchHomerInputs, ICanGetTopas3ModulesState
    {
        /// <summary>
        /// Groups the non-extension motors by board and section, reads one global datagram per
        /// group, and decodes each motor's socket state from it. The group key is board * 1000 +
        /// section, so board 2, section 3 gives 2003; the section is cast to byte, so keys cannot
        /// collide.
        /// </summary>
        public List<Topas3MotorModuleState> GetMotorModulesStatus()
        {
            var res = new List<Topas3MotorModuleState>();
            foreach (var g in HardwareConfiguration.Motors
                .Where(d => !MotorHelper.IsExtensionMotor((byte)d.SectionIndex))
                .GroupBy(x => x.MotorBoardIndex * 1000 + x.SectionIndex).ToList())
            {
                // The number of motors in the group goes to the extractor together with each
                // socket number.
                var count = g.Count();
                var boardIndex = g.First().MotorBoardIndex;
                var sectionIndex = g.First().SectionIndex;
                ulong format1 = 0;
                ulong format2 = 0;
                try
                {
                    // The datagram is requested at socket 0 of the section, and that single read
                    // serves every socket in the group.
                    var data = Boards[boardIndex].Motors.GetGlobalDatagram(new MotorAddress((byte)boardIndex, (byte)sectionIndex, 0));
                    format1 = data.Item1;
                    format2 = data.Item2;
                }
                catch (Exception ex)
                {
                    HandleUnmanagedFailure(ex);
                    // On a read failure the error is reported and an empty list is returned, and
                    // any groups already decoded are discarded.
                    return new List<Topas3MotorModuleState>();
                }
                foreach (var m in g)
                {
                    // The extractor receives Item2 of the datagram before Item1.
                    var state = Topas3BoardModulesStateExtractor.GetModuleState(count, (byte)m.Socket, format2, format1);
                    state.Index = m.Index;
                    state.Address = new MotorAddress((byte)boardIndex, (byte)sectionIndex, (byte)m.Socket);
                    res.Add(state);
                }
            }
            // Sorting by board, then section, then socket makes the result independent of the
            // order in which the groups were produced.
            res = res.OrderBy(x => x.Address.Board).ThenBy(x => x.Address.Section).ThenBy(x => x.Address.Socket).ToList();
            return res;
        }

        /// <summary>
        /// Returns the first board in the dictionary's enumeration, or null when no board has been
        /// connected yet.
        /// </summary>
        public IxteTo.TopasUSB GetBoard()
        {
            if (Boards.Count == 0)
                return null;
            return Boards.First().Value;
        }

        /// <summary>
        /// Keyed by MotorBoardConfiguration.Index. Connect adds a board only after its motors have
        /// been initialised, and Dispose releases the boards.
        /// </summary>
        private Dictionary<int, IxteTo.TopasUSB> Boards { get; } = new Dictionary<int, IxteTo.TopasUSB>();
        /// <summary>
        /// Timer that periodically polls the board and triggers the correseponding event.
        /// </summary>
        private Timer PollBoardsTimer;

        /// <summary>
        /// Period of the polling timer. The first tick runs with no delay.
        /// </summary>
        private int ReadMotorsEveryMs = 50;
        /// <summary>
        /// True while values are being read from the board.
        /// </summary>
        private bool IsReadingValuesFromBoardNow;
        /// <summary>
        /// Collection storing the indexes for all the motor boards. The value is the numerical index used by the library,
        /// the key is the MotorBoardConfiguration.Index.
        /// </summary>
        private Dictionary<int, byte> MotorBoardIndexes = new Dictionary<int, byte>();
        /// <summary>
        /// Collecion of target positions. The TargetPosition is not a property of the electronic board in this service.
        /// </summary>
        private Dictionary<int, int> TargetPositions = new Dictionary<int, int>();
        /// <summary>
        /// Step 1 marks the second, right-switch phase of FirstLeftThenRight homing, during which
        /// the ILeftSwitchHomerInputs members mirror positions and swap the switches; Step is 0 at
        /// all other times.
        /// </summary>
        private class CustomHomingState {
            public int Step { get; set; }
            public Mint.Configuration.MotorConfiguration.CustomHomingLogicEnum CustomHomingLogic { get; set; }
        }
        /// <summary>
        /// Filled in Connect with one entry for each motor in AddressDict.
        /// </summary>
        private Dictionary<int, CustomHomingState> CustomHomingStates { get; } = new Dictionary<int, CustomHomingState>();

        /// <summary>
        /// Touches no hardware: it only maps each board configuration index to the same value as a
        /// byte, starts every target position at 0 and creates the Homer. Boards and homing states
        /// stay empty until Connect runs.
        /// </summary>
        public Topas3BoardV1MotorService(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions) : base(hardwareConfiguration, motorPositions)
        {
            foreach(var item in MotorBoardConfigurations)
                MotorBoardIndexes[item.Index] = (byte)item.Index;

            foreach (var key in AddressDict.Keys)
                TargetPositions[key] = 0;

            Homer = new LeftSwitchHomer(this);
        }

        /// <summary>
        /// The callback of the PollBoardsTimer.
        /// 
        /// Reads motor settings from board and notifies whether change was detected.
        /// </summary>
        private void PollBoardsTimerCallback(object state)
        {
  
            // Once HandleUnmanagedFailure or Dispose has set ignoreTimer, every later tick returns
            // here and polling stops for good.
            if (ignoreTimer)
                return;

            // Skips a tick while the previous read is still running, for example when one pass
            // takes longer than ReadMotorsEveryMs.
            if (IsReadingValuesFromBoardNow)
                return;

            IsReadingValuesFromBoardNow = true;

            ReadValuesFromBoardsAndNotify();

            IsReadingValuesFromBoardNow = false;
        }

        /// <summary>
        /// Returns whether the driver catalog file exists at that fixed path, or null when the
        /// check itself throws, after logging the exception.
        /// </summary>
        private bool? CheckIfDriverFileExists()
        {
            bool res = false;
            try
            {
                res = System.IO.File.Exists(@"C:\Windows\System32\DriverStore\FileRepository\topas_usb_driver.inf_amd64_3b78abb5c8776f58\TOPAS_USB_Driver.cat");
            }
            catch (Exception convertException)
            {
                ApplicationInsightsWeaver.Logger.TrackException(new ExceptionTelemetry(convertException) { SeverityLevel = SeverityLevel.Error });
                
                return null;
            }
            return res;
        }

        /// <summary>
        /// Connects to the board.
        /// </summary>
        public override bool Connect()
        {
            var DriverExists = CheckIfDriverFileExists();
            // The metric is -1 when the check failed, 1 when the file exists and 0 when it does
            // not.
            ApplicationInsightsWeaver.Logger.Client.TrackMetric(new MetricTelemetry("Topas3Driver", DriverExists == null ? -1 : DriverExists.Value ? 1 : 0));

            // This is a deferred query, so it is evaluated again on each use below.
            var requiredSerials = HardwareConfiguration.MotorBoards.Select(d => d.Topas3Address);

            IEnumerable<IxteTo.TopasUSB> devices = null;
            try
            {
                // Only devices whose serial is listed in the configuration are opened.
                devices = IxteTo.TopasUSB.EnumerateWithSerials(d => requiredSerials.Contains(d));
            }
            catch(Exception ex)
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas motor boards enumeration failed: ", true, ex));
                return false;
            }
            // A single missing serial aborts the whole connection. Every device opened so far is
            // disposed, and errors during disposal are ignored.
            var notFoundButRequiredSerials = requiredSerials.Where(d => !devices.Any(s => s.SerialNumber == d)).ToList();
            if (notFoundButRequiredSerials.Any())
            {
                foreach (var conex in devices)
                    try
                    {
                        conex.Dispose();
                    }
                    catch { }
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Topas device with SN(s) {string.Join(", ", notFoundButRequiredSerials)} not found.", true));
                return false;
            }


            // The loop index reads MotorBoardConfigurations, which is the same list as
            // HardwareConfiguration.MotorBoards.
            for(int i = 0; i<HardwareConfiguration.MotorBoards.Count; ++i)
            {
                var index = (byte)MotorBoardConfigurations[i].Index;
                IxteTo.TopasUSB device = null;
                // Serials without a device were rejected above, so every configured board has a
                // match here.
                device = devices.First(d => d.SerialNumber == MotorBoardConfigurations[i].Topas3Address);
                // In these settings the board part of each MotorAddress is left at 0 and only the
                // section and socket are set. The cast fails for a motor on this board whose
                // configuration is not a Topas3MotorConfiguration. Ramp and pulse divisions are
                // stored as exponents, so 3 becomes 8.
                var initialSettingsForBoard = HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == index)
                    .Select(d => (Topas3MotorConfiguration)d)
                    .ToDictionary(
                    s => new MotorAddress(0, (byte)s.SectionIndex, (byte)s.Socket),
                    d => new MotorHelper.InitialMotorSettings
                    {
                        DecreasePowerEnumVal = (byte)d.CurrentDecreaseFactor,
                        ReverseDirection = d.ReverseDirection,
                        IgnoreLeftSwitch = false,
                        IgnoreRightSwitch = false,
                        RampDivision = PowerOfTwoToDivision(d.RampDivision),
                        PulseDivision = PowerOfTwoToDivision(d.PulseDivision),
                        StepDivision = d.StepDivision
                    }
                    );
                try
                {
                    device.Motors.InitMotors(initialSettingsForBoard);
                }
                catch (Exception ex)
                {
                    // Only devices not yet stored in Boards are disposed here; boards initialised
                    // earlier stay in Boards and are released by Dispose.
                    foreach (var conex in devices.Where(d => !Boards.ContainsValue(d)))
                        try
                        {
                            conex.Dispose();
                        }
                        catch { }
                    HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas device initialization failed: ", true, ex));
                    return false;
                }

                // Added only after InitMotors succeeded, so a board is never in Boards with its
                // motors uninitialised.
                Boards.Add(HardwareConfiguration.MotorBoards[i].Index, device);
                device.CloseShutter(); // Shutter is not available for Topas board, close it off not to raise a joke
                // Visible FirstLeftThenRight motors start with both switches ignored; homing
                // enables each switch only when it needs it.
                foreach (var item in HardwareConfiguration.Motors.Where(d => !d.IsHidden)
                       .Where(d => d.MotorBoardIndex == index && d.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight))
                {
                    var address = GetMotorAddress(item.Index);
                    Boards[address.Board].Motors.SetLeftSwitchIgnore(address, true);
                    Boards[address.Board].Motors.SetRightSwitchIgnore(address, true);
                }
                // TurnOnLeftSwitchForHomingOnly motors keep the left switch ignored outside
                // homing. StartHomingProcedure saves these flags before homing and restores them
                // afterwards.
                foreach (var item in HardwareConfiguration.Motors.Where(d => !d.IsHidden)
                        .Where(d => d.MotorBoardIndex == index && d.CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.TurnOnLeftSwitchForHomingOnly))
                {
                    var address = GetMotorAddress(item.Index);
                    Boards[address.Board].Motors.SetLeftSwitchIgnore(address, true);
                }

                Serilog.Log.Information("Successful connection to Topas board {serial}.", device.SerialNumber);
            }

            // Second step: every motor's position is seeded from InitialMotorPositions, and its
            // homing state is created.
            try
            {
                foreach (var item in AddressDict)
                {
                    var address = item.Value;
                    int initialPos;
                    // A motor with no stored position keeps the default of 0.
                    InitialMotorPositions.TryGetValue(item.Key, out initialPos);

                    var motor = HardwareConfiguration.Motors.First(d => d.Index == item.Key);
                    // Out-of-range positions are reset. With MaximalPosition 10000, a stored value
                    // of 12000 or -5 becomes 0.
                    if (initialPos < 0 || initialPos > motor.MaximalPosition)
                        initialPos = 0;

                    Boards[address.Board].Motors.SetMotorActualAndTargetPosition(address, (uint)initialPos);
                    // The cached target is read back from the board rather than taken from
                    // initialPos. If that read fails, the failure is reported and 0 is cached.
                    TargetPositions[item.Key] = GetMotorActualPosition(item.Key);
                    CustomHomingStates[item.Key] = new CustomHomingState
                    {
                        CustomHomingLogic = motor.CustomHomingLogic
                    };
                }
            }
            catch (Exception ex)
            {
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas device initialization (step 2) failed: ", true, ex));
                return false;
            }


            // The timer starts only after every board and position is set up, and its due time of
            // 0 triggers the first poll at once.
            PollBoardsTimer = new Timer(PollBoardsTimerCallback, null, 0, ReadMotorsEveryMs);

            // Motors are announced as available only on this success path.
            foreach (var key in AddressDict.Keys)
                MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key, true));

            return true;
        }

        /// <summary>
        /// Set by HandleUnmanagedFailure and by Dispose and never cleared in this class. Besides
        /// stopping the polling, it silences any further failure reports.
        /// </summary>
        private bool ignoreTimer = false;
        private bool alreadyDisposed;
        /// <summary>
        /// Disposes the library instance and disposes the timer.
        /// </summary>
        /// <param name="disposeManagedResourcesAlso">Indicates whether managed resources should also be disposed, otherwise just unmanaged resources should be disposed.</param>
        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            // Later calls return immediately, so boards and the timer are released only once.
            if (alreadyDisposed) return;
            // Set before the timer is disposed, so a callback that is already queued returns
            // without touching boards that are being disposed.
            ignoreTimer = true;
            PollBoardsTimer?.Dispose();

            // The values of MotorBoardIndexes equal the configuration indexes, which are the keys
            // of Boards. Boards that never connected are skipped, and each disposal error is
            // logged without stopping the loop.
            foreach (var item in MotorBoardIndexes.Values.ToList())
            {
                try
                {
                    if (Boards.TryGetValue(item, out var board))
                        board?.Dispose();
                }
                catch (Exception ex)
                {
                    Utils.exceptionLogger.logException(ex);
                }
            }

            MotorBoardIndexes.Clear();
            alreadyDisposed = true;
            base.Dispose(disposeManagedResourcesAlso);
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Alias for the configured board list, whose order matches
        /// HardwareConfiguration.MotorBoards.
        /// </summary>
        private List<MotorBoardConfiguration> MotorBoardConfigurations => HardwareConfiguration.MotorBoards;
        /// <summary>
        /// Helper method to handle all the exceptions from the library.
        /// </summary>
        /// <param name="ex">Possible exception produced by the library or null, if no exception occured.</param>
        /// <param name="methodName">Method that triggered the hardware error</param>
        private void HandleUnmanagedFailure(Exception ex, [CallerMemberName]string methodName = null)
        {
            if (ex == null || ignoreTimer)
                return;

            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Topas hardware error when calling method {methodName}", true, ex));
            foreach (var key in AddressDict.Keys)
                MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key, false));
            ignoreTimer = true;
        }

        /// <summary>
        /// Reads positions and switch states of all motors and publishes them.
        /// </summary>
        private void ReadValuesFromBoardsAndNotify()
        {
            foreach (var motorIndex in AddressDict.Keys)
            {
                if (!IsMotorHomingDict[motorIndex].IsHoming)
                {
                    var actualPosition = GetMotorActualPosition(motorIndex);

                    // For this one motor index, the board's actual position is set to 0 after
                    // being read. The value read before that is the one published below.
                    if (motorIndex == 782194)
                    {
                        var address = GetMotorAddress(motorIndex);
                        try
                        {
                            Boards[address.Board].Motors.SetActualPosition(address, 0);
                        }
                        catch (Exception ex)
                        {
                            HandleUnmanagedFailure(ex);
                            return;
                        }

                    }
                    // A failed read returns 0 and sets ignoreTimer, so this stops a bogus position
                    // from being published after a failure.
                    if (ignoreTimer)
                        return; 
                    ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPosition));
                }

                var switches = GetSwitchesPressed(motorIndex);
                EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, switches.Item1));
                EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, switches.Item2));

                // Both switches pressed together is reported as a board fault, except for
                // FirstLeftThenRight motors. This path does not set ignoreTimer, so the report
                // repeats on every poll while the condition lasts.
                if (switches.Item1 && switches.Item2 &&
                 HardwareConfiguration.Motors.First(d => d.Index == motorIndex).CustomHomingLogic != MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight)
                {
                    HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs($"Topas hardware error. Motor control board is malfunctioning (both limit switches pressed, motor {motorIndex}).", true));
                    foreach (var key in AddressDict.Keys)
                        MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key, false));
                }
            }
        }

        #region public methods

        #region Getters
        public override int GetMotorAcceleration(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            // Every board getter follows this pattern: it starts at 0, reports a library exception
            // through HandleUnmanagedFailure, and returns 0 on failure, with the uint result cast
            // to int.
            uint res = 0;
            try
            {
                res = Boards[address.Board].Motors.GetAcceleration(address);
            }
            catch(Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }

            return (int)res;
        }

        /// <param name="motorIndex">The index of the motor set in the MotorConfiguration settings</param>
        /// <returns>The value of the motor actual position</returns>
        public override int GetMotorActualPosition(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint res = 0;
            try
            {
                res = Boards[address.Board].Motors.GetActualPosition(address);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }

            return (int)res;
        }

        public override int GetMotorCurrent(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint res = 0;
            try
            {
                throw new NotSupportedException();
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }

            return (int)res;
        }

        /// <summary>
        /// Reads the switch states of the whole section and picks this socket's pair: Item1 is the
        /// left switch and Item2 the right. The result is (false, false) on failure.
        /// </summary>
        private Tuple<bool, bool> GetSwitchesPressed(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            var res = Tuple.Create(false, false);
            try
            {
                res = Boards[address.Board].Motors.GetSwitchesState(address.Section)[address.Socket];
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
            return res;
        }

        public override bool GetMotorIsLeftSwitchPressed(int motorIndex)
        {
            return GetSwitchesPressed(motorIndex).Item1;
        }

        public override bool GetMotorIsRightSwitchPressed(int motorIndex)
        {
            return GetSwitchesPressed(motorIndex).Item2;
        }

        public override int GetMotorMaximalVelocity(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint res = 0;
            try
            {
                res = Boards[address.Board].Motors.GetMaxVelocity(address);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }

            return (int)res;
        }

        public override int GetMotorMinimalVelocity(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);

            uint res = 0;
            try
            {
                res = Boards[address.Board].Motors.GetMinVelocity(address);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }

            return (int)res;
        }

        /// <summary>
        /// Comes from the local cache, which is updated by Connect, SetMotorTargetPosition,
        /// StopMotor and the homing code, and never from the board.
        /// </summary>
        public override int GetMotorTargetPosition(int motorIndex)
        {
            return TargetPositions[motorIndex];
        }

        public override int GetMotorStepDivision(int motorIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Inverse of PowerOfTwoToDivision, rounded to the nearest exponent: 8 gives 3, and 6 gives
        /// log2(6) ≈ 2.58, which rounds to 3.
        /// </summary>
        private int DivisionToPowerOfTwo(byte value)
        {
            return (int)Math.Round(Math.Log(value, 2));
        }

        /// <summary>
        /// Turns an exponent into a division factor, for example 3 into 8.
        /// </summary>
        private byte PowerOfTwoToDivision(int value)
        {
            return (byte)Math.Pow(2, value);
        }
        #endregion
        #region setters

        public override void SetMotorAcceleration(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].Motors.SetAcceleration(address, (uint)value);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        public override void SetMotorCurrent(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].Motors.SetCurrentMilliAmperes(address, (uint)value);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        public override void SetMotorReverseDirection(int motorIndex, bool reverse)
        {
            var address = GetMotorAddress(motorIndex);
            try
            {
                Boards[address.Board].Motors.SetInverseDirection(address, reverse);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        /// <param name="value">Value in microsteps per second</param>
        public override void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].Motors.SetMaxVelocity(address, (uint)value);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        public override void SetMotorMaximalPosition(int motorIndex, int value)
        {
            //Not supported
        }

        public override void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].Motors.SetMinVelocity(address, (uint)value);
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        /// <summary>
        /// The cache is updated only after the board accepted the new target, so on failure it
        /// keeps the previous value.
        /// </summary>
        public override void SetMotorTargetPosition(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            try
            {
                Boards[address.Board].Motors.SetTargetPosition(address, (uint)value);
                TargetPositions[motorIndex] = value;
            }
            catch (Exception ex)
            {
                HandleUnmanagedFailure(ex);
            }
        }

        /// <summary>
        /// Attempts to stop all the motors from moving.
        /// </summary>
        public override void StopAllMotorsExceptFailure()
        {
            foreach (var key in AddressDict.Keys)
            {
                try
                {
                    StopMotor(key, true);
                }
                catch
                {
                    // There was already an unmanaged failure
                    return;
                }
            }
        }
        public override void StopMotor(int motorIndex)
        {
            StopMotor(motorIndex, false);
        }
        /// <summary>
        /// Cancels homing first, then halts the motor. On success it sets the cached target to the
        /// actual position and publishes both positions.
        /// </summary>
        private void StopMotor(int motorIndex, bool silentFailure)
        {
            StopMotorHoming(motorIndex);
            var address = GetMotorAddress(motorIndex);
            try
            {
                SetSpeedZeroAndWaitTillStop(motorIndex);
            }
            catch (Exception ex)
            {
                if (!silentFailure)
                    HandleUnmanagedFailure(ex);
                // After a failure the cache and the position events are left unchanged.
                return;
            }


            var actualPos = GetMotorActualPosition(motorIndex);
            TargetPositions[motorIndex] = actualPos;
            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
        }

        /// <summary>
        /// Saves the maximal velocity, sets it to 0 and waits for the motor to stop. It then pins
        /// the actual and target positions to where the motor stopped and restores the saved
        /// velocity. Exceptions from the board propagate to the caller.
        /// </summary>
        private void SetSpeedZeroAndWaitTillStop(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            var maxVelocity = Boards[address.Board].Motors.GetMaxVelocity(address);
            Boards[address.Board].Motors.SetMaxVelocity(address, 0); // It would generate an FPGA timeout if we just set the speed to zero.
            // Extension motors count as stopped once actual equals target, checked every 10 ms
            // with 100 ms pauses around the board writes. Other motors count as stopped once the
            // actual velocity reads 0, and they are polled without any pause.
            bool isExtension = MotorHelper.IsExtensionMotor(address);
            if (isExtension)
                Thread.Sleep(100);

            var start = DateTime.UtcNow;
            uint target;
            do
            {
                if (isExtension)
                {
                    target = Boards[address.Board].Motors.GetTargetPosition(address);
                    if (Boards[address.Board].Motors.GetActualPosition(address) == target)
                        break;
                    else
                        Thread.Sleep(10);
                }
                else
                {
                    if (Boards[address.Board].Motors.GetActualVelocity(address) == 0)
                        break;
                }

                // After 5 seconds the wait gives up and the remaining steps run whether or not the
                // motor has stopped.
                if ((DateTime.UtcNow - start).TotalSeconds > 5)
                    break;
            } while (true);

            if (isExtension)
                Thread.Sleep(100);

            var actualPosition = Boards[address.Board].Motors.GetActualPosition(address);
            
            if(isExtension)
                Thread.Sleep(100);
            // The target is pinned to the actual position before the old maximal velocity is
            // restored on the next line, so restoring the velocity leaves no distance between
            // them.
            Boards[address.Board].Motors.SetMotorActualAndTargetPosition(address, actualPosition); // SetSpeedZero does not reset velocity.
            Boards[address.Board].Motors.SetMaxVelocity(address, maxVelocity);
        }
        #endregion

        #region Homing

        public override bool GetMotorIsHoming(int motorIndex)
        {
            return IsMotorHomingDict[motorIndex].IsHoming;
        }


        /// <summary>
        /// Returns at once if the motor is already homing. The flag and a new cancellation source
        /// are set before the task starts, so a second call made right after this one is also
        /// rejected.
        /// </summary>
        public override void StartHomingProcedure(int motorIndex, int zeroOffsetMicroStep, int MaxPositionInSteps, int maxMsForFullRangeTravel)
        {
            if (IsMotorHomingDict[motorIndex].IsHoming)
                return;

            IsMotorHomingDict[motorIndex].IsHoming = true;
            IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();

            // The background task publishes that homing started, saves the switch-ignore flags,
            // the velocity and the position, and then makes up to logic.TriesCount() homing
            // attempts. Exceptions other than the two handled below fault the task and are passed
            // to EndFaultedHoming.
            Task.Run(async () =>
            {
                MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, true, null));

                var address = GetMotorAddress(motorIndex);
                // When the address is missing, the task clears the flag and publishes a failed
                // result without moving the motor.
                if (address == null)
                {
                    Serilog.Log.Warning("Motor " + motorIndex + " not found!! Can't home");
                    IsMotorHomingDict[motorIndex].IsHoming = false;
                    MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure failed. Motor " + motorIndex + " not found.", 0)));
                    return;
                }
                var tempSwitches = Boards[address.Board].Motors.GetAreSwitchesIgnored(address); // Whether switches should be ignored are set externally in Initialize and depend on legacy gesting. We should not change these values here.
                var maxVelocityBeforeReset = GetMotorMaximalVelocity(motorIndex); // If we set max velocity to zero, the motor would not move. We need to remember it and restore.
                var positionBeforeReset = GetMotorActualPosition(motorIndex); // We need to know the position before starting the homing procesure, to move to it afterwards. 

                var logic = CustomHomingStates[motorIndex].CustomHomingLogic;
                var tries = logic.TriesCount();
                for (int currentTry = 0; currentTry < tries; ++currentTry)
                {
                    try
                    {

                        // FirstLeftThenRight passes null as the position to return to, because
                        // that logic returns only after its second phase.
                        var latchedPositionDiff = await Homer.HomeAsync(
                            IsMotorHomingDict[motorIndex].Cancel.Token,
                            motorIndex,
                            zeroOffsetMicroStep,
                            MaxPositionInSteps,
                            maxMsForFullRangeTravel,
                            CustomHomingStates[motorIndex].CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight ? null : positionBeforeReset);

                        // Second phase: the position found at the left switch becomes 0, the left
                        // switch is ignored, the right switch is enabled, and Step becomes 1. With
                        // Step at 1 the inputs are mirrored, so the left-switch homer seeks the
                        // right switch.
                        if (CustomHomingStates[motorIndex].CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight)
                        {
                            ((ILeftSwitchHomerInputs)this).SetPositionNoMovement(motorIndex, 0);
                            Boards[address.Board].Motors.SetLeftSwitchIgnore(address, true);
                            Boards[address.Board].Motors.SetRightSwitchIgnore(address, false);

                            CustomHomingStates[motorIndex].Step = 1;

                            // The second phase gets its own cancellation source, and
                            // StopMotorHoming cancels whichever source is current.
                            IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();

                            latchedPositionDiff = await Homer.HomeAsync(
                                IsMotorHomingDict[motorIndex].Cancel.Token,
                                motorIndex,
                                zeroOffsetMicroStep,
                                MaximumNumberOfSteps / 2 - zeroOffsetMicroStep - 10,
                                maxMsForFullRangeTravel
                                );

                            // With Step back at 0, the next SetPositionNoMovement writes 0 without
                            // mirroring, so the board's zero is the point where the second phase
                            // ended.
                            CustomHomingStates[motorIndex].Step = 0;

                            ((ILeftSwitchHomerInputs)this).SetPositionNoMovement(motorIndex, 0);
                            // Only the right-switch flag is restored here. The left switch stays
                            // ignored until Home_RestoreParameters runs.
                            Boards[address.Board].Motors.SetRightSwitchIgnore(address, tempSwitches.Item2);

                            await Homer.MoveToPositionBeforeResetIfApplicable(
                                IsMotorHomingDict[motorIndex].Cancel.Token,
                                motorIndex,
                                MaxPositionInSteps,
                                positionBeforeReset,
                                maxMsForFullRangeTravel);
                        }


                        Home_RestoreParameters(motorIndex, tempSwitches.Item1, tempSwitches.Item2, maxVelocityBeforeReset);
                        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, "", latchedPositionDiff)));
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is never retried: after this block the loop reaches the
                        // break at its end.
                        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure cancelled.", 0)));
                        FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
                        Home_RestoreParameters(motorIndex, tempSwitches.Item1, tempSwitches.Item2, maxVelocityBeforeReset);

                    }
                    catch (MotorHomingException ex)
                    {
                        // ShouldHomingFailNow decides from the try number and the logic whether
                        // this failure is final. Otherwise the loop starts the next attempt
                        // without restoring any parameters.
                        if (ShouldHomingFailNow(currentTry, logic))
                        {
                            var message = $"Reset procedure for motor {motorIndex} failed. Reason: {ex.Message}";
                            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(message, false));
                            MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, message, 0)));
                            FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
                            Home_RestoreParameters(motorIndex, tempSwitches.Item1, tempSwitches.Item2, maxVelocityBeforeReset);
                            break; // break tries
                        }
                        else
                        {
                            Serilog.Log.Debug($"try home motor, retry: {currentTry}");
                        }
                        continue;
                    }
                    // A successful attempt ends the loop.
                    break;
                }
            }).ContinueWith(homing => EndFaultedHoming(homing, motorIndex), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Stops the motor, then sets both the board and the published actual and target positions
        /// to zeroOffsetMicroStep.
        /// </summary>
        private void FailedHomingEnd(int motorIndex, int zeroOffsetMicroStep)
        {
            var address = GetMotorAddress(motorIndex);
            StopMotor(motorIndex);
            Boards[address.Board].Motors.SetMotorActualAndTargetPosition(address, (uint)zeroOffsetMicroStep);
            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
        }


        /// <summary>
        /// Unknown motors and motors without a cancellation source are ignored. The IsHoming flag
        /// is cleared by the homing task, not here.
        /// </summary>
        public override void StopMotorHoming(int motorIndex)
        {
            IsMotorHomingDict.TryGetValue(motorIndex, out var info);
            if (info == null)
                return;

            info?.Cancel?.Cancel();
        }


        /// <summary>
        /// Sections below 4 use the board's latch flag. Other sections fall back to whether the
        /// left switch is pressed.
        /// </summary>
        private bool GetIsEndSwitchLatched(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            if (IsLatchingImplementedForMotor(address))
                return Boards[address.Board].Motors.GetIsLatchedTriggered(address);

            return GetMotorIsLeftSwitchPressed(motorIndex);
        }

        /// <summary>
        /// Step is reset first so that later position writes are not mirrored. StopMotor also syncs
        /// the cached target. IsHoming is cleared last, so polling starts publishing this motor's
        /// position again only after everything is restored.
        /// </summary>
        private void Home_RestoreParameters(int motorIndex, bool ingoreLeftSwitch, bool ignoreRightSwitch, int maxVelocity)
        {
            CustomHomingStates[motorIndex].Step = 0;
            var address = GetMotorAddress(motorIndex);
            StopMotor(motorIndex);
            Boards[address.Board].Motors.SetLeftSwitchIgnore(address, ingoreLeftSwitch);
            Boards[address.Board].Motors.SetRightSwitchIgnore(address, ignoreRightSwitch);
            SetMotorMaximalVelocity(motorIndex, maxVelocity);
            var actualPos = GetMotorActualPosition(motorIndex);
            TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
            ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
            IsMotorHomingDict[motorIndex].IsHoming = false;
        }

        private LeftSwitchHomer Homer { get; }

        #endregion
        #region ILeftSwitchHomerInputs implementation
        /// <summary>
        /// Mirror constant M. While mirroring is on, a board position of 100 reaches the homer as M
        /// - 100, and a homer target of 200 is sent to the board as M - 200.
        /// </summary>
        private int MaximumNumberOfSteps => (int)MotorHelper.MaxValueForPositions; 
        /// <summary>
        /// Mirroring is on only during step 1 of FirstLeftThenRight homing.
        /// </summary>
        private bool IHomerShouldSwitchLeftToRight(int motorIndex) => CustomHomingStates[motorIndex].Step == 1 && CustomHomingStates[motorIndex].CustomHomingLogic == MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight;
        /// <summary>
        /// While mirroring, enabling the homer's left switch enables the board's right switch.
        /// </summary>
        void ILeftSwitchHomerInputs.SetLeftSwitchNoIgnore(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            if (IHomerShouldSwitchLeftToRight(motorIndex))
                Boards[address.Board].Motors.SetRightSwitchIgnore(address, false);
            else
                Boards[address.Board].Motors.SetLeftSwitchIgnore(address, false);
        }

        int ILeftSwitchHomerInputs.GetActualPosition(int motorIndex)
        {
            var currentPosition = GetMotorActualPosition(motorIndex);
            if (IHomerShouldSwitchLeftToRight(motorIndex))
                return MaximumNumberOfSteps - currentPosition;

            return currentPosition;
        }

        /// <summary>
        /// Publishes both switch states on every call. While mirroring, the board's right switch is
        /// returned as the homer's left switch.
        /// </summary>
        bool ILeftSwitchHomerInputs.GetIsLeftSwitchPressed(int motorIndex)
        {
            var ret = GetSwitchesPressed(motorIndex);
            EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, ret.Item1));
            EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, ret.Item2));
            if (IHomerShouldSwitchLeftToRight(motorIndex))
                return ret.Item2;

            return ret.Item1;
        }

        /// <summary>
        /// While mirroring, position 0 is written to the board as MaximumNumberOfSteps.
        /// </summary>
        void ILeftSwitchHomerInputs.SetPositionNoMovement(int motorIndex, int position)
        {
            var address = GetMotorAddress(motorIndex);
            Boards[address.Board].Motors.SetMotorActualAndTargetPosition(address, (uint)(IHomerShouldSwitchLeftToRight(motorIndex) ? (MaximumNumberOfSteps - position) : position)); // SetMotorActualAndTargetPosition preserves speed!! 

        }

        /// <summary>
        /// Motors in sections 4 and above have no latching, so this call does nothing for them.
        /// </summary>
        void ILeftSwitchHomerInputs.SetLatchingOn(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            if (IsLatchingImplementedForMotor(address))
                Boards[address.Board].Motors.SetLatchingOn(address); // This is implemented for MEMS and Zaber
        }

        /// <summary>
        /// Goes through SetMotorTargetPosition, so the cache is updated and any failure is
        /// reported.
        /// </summary>
        void ILeftSwitchHomerInputs.StartMovingToPosition(int motorIndex, int position)
        {
            SetMotorTargetPosition(motorIndex, IHomerShouldSwitchLeftToRight(motorIndex) ? (MaximumNumberOfSteps - position) : position);
        }

        /// <summary>
        /// Returns null for motors without latching, and 0 after a reported failure. Otherwise the
        /// latched position is mirrored like all other positions.
        /// </summary>
        int? ILeftSwitchHomerInputs.GetLatchedPosition(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            if (IsLatchingImplementedForMotor(address))
            {
                try
                {
                    //This is implemented only for MEMS and Zaber
                    var pos = Boards[address.Board].Motors.GetLatchedPosition(address);
                    return (int)(IHomerShouldSwitchLeftToRight(motorIndex) ? (MaximumNumberOfSteps - pos) : pos);
                }
                catch (Exception ex)
                {
                    HandleUnmanagedFailure(ex);
                    return 0;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// While mirroring, the latch is not used: the right switch state, read through the
        /// mirrored GetIsLeftSwitchPressed, is returned instead.
        /// </summary>
        bool ILeftSwitchHomerInputs.GetIsEndSwitchLatched(int motorIndex)
        {
            if (IHomerShouldSwitchLeftToRight(motorIndex))
                return (this as ILeftSwitchHomerInputs).GetIsLeftSwitchPressed(motorIndex);

            return GetIsEndSwitchLatched(motorIndex);
        }



        /// <summary>
        /// Latching is available only for sections 0 to 3.
        /// </summary>
        private bool IsLatchingImplementedForMotor(MotorAddress address)
        {
            if (address.Section < 4)
                return true;
            return false;
        }
        #endregion
        #region Unit conversion
        /// <summary>
        /// additional must expose PulseDivision, RampDivision and StepDivision, which are resolved
        /// at run time. Since stepFactor times 2^StepDivision equals 12000000, the step division
        /// cancels out. With both the pulse and ramp divisions at 0, the exponent is 1 + 1 + 29 =
        /// 31, so 1 board unit ≈ 12e6 / 2^31 × 12e6 ≈ 67055.
        /// </summary>
        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, dynamic additional)
        {
            const double quartzFrequency = 12000000;
            const double baseMultiplier = 2;
            double rampFactor = quartzFrequency / Math.Pow(baseMultiplier, (double)(Math.Pow(2, additional.PulseDivision) + Math.Pow(2, additional.RampDivision) + 29.0));
            double stepFactor = quartzFrequency / Math.Pow(baseMultiplier, (double)additional.StepDivision);
            return acceleration * rampFactor * stepFactor * Math.Pow(2, additional.StepDivision);
        }

        /// <summary>
        /// Reverses ConvertAccelerationToPhysicalUnits and rounds to the nearest board unit, so ≈
        /// 67055 with both divisions at 0 gives 1.
        /// </summary>
        public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, dynamic additional)
        {
            const double quartzFrequency = 12000000;
            const double baseMultiplier = 2;
            double rampFactor = quartzFrequency / Math.Pow(baseMultiplier, (double)(Math.Pow(2, additional.PulseDivision) + Math.Pow(2, additional.RampDivision) + 29.0));
            double stepFactor = quartzFrequency / Math.Pow(baseMultiplier, (double)additional.StepDivision);
            return (int)Math.Round(acceleration / rampFactor / stepFactor / Math.Pow(2, additional.StepDivision));
        }

        /// <summary>
        /// Divides by 2^(2^PulseDivision): with PulseDivision 0 the divisor is 2, so speed 100
        /// becomes 183.1054688 × 100 / 2 ≈ 9155.27. With PulseDivision 2 the divisor is 16.
        /// </summary>
        public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, dynamic additional)
        {
			var baseValue = Math.Pow(2, Math.Pow(2, additional.PulseDivision));
			return (183.1054688 * speed) / baseValue;
        }

        /// <summary>
        /// Reverses ConvertSpeedToPhysicalUnits and rounds: ≈ 9155.27 with PulseDivision 0 gives
        /// 100.
        /// </summary>
        public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, dynamic additional)
        {
            var quartz = Math.Pow(2, Math.Pow(2, additional.PulseDivision));
            return (int)Math.Round(speed * quartz / 183.1054688);
        }

        /// <summary>
        /// Both speed callbacks are empty, so speed changes requested by the homer leave the
        /// board's velocity unchanged.
        /// </summary>
        void ILeftSwitchHomerInputs.SetLowSpeed(int motorIndex)
        {
        }

        void ILeftSwitchHomerInputs.SetNormalSpeed(int motorIndex)
        {
        }
        #endregion
#endregion
    }
}
