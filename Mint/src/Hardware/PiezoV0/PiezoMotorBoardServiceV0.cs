/*
 * Drives piezo motor boards over CAN and exposes them through the shared motor-board service base
 * and the left-switch homer interface. Connect builds one PiezoMotorBoardV0 per configured board,
 * switches on its fan and high voltage, and writes each motor's starting position. It then starts
 * a timer that polls positions and publishes position and end-switch events. Each motor keeps a
 * StupidMotorState with its piezo type (slip-stick or direct voltage), a direction inverter and
 * cached positions, and every position crossing to or from a board passes through that inverter.
 * The first communication failure stops polling, raises a hardware error and marks all motors
 * unavailable.
 */
using ApplicationInsightsWeaver;
using CommandLine;
using EvmeVia.Abstractions;
using Mint.Configuration;
using MoreLinq;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Utils;
using static System.FormattableString;
using static System.Math;

namespace Mint.Hardware.PiezoV0
{
    /// <summary>
    /// Boards exist only after Connect succeeds, so motion, position and acceleration calls made
    /// before it fail on the Boards lookup.
    /// </summary>
    public class PiezoMotorBoardServiceV0 : MotorBoardMotorsServiceBase, ILeftSwitchHomerInputs
    {
        #region private fields

        /// <summary>
        /// Created in Connect only after initialisation succeeded, fires every ReadMotorsEveryMs,
        /// and is disposed in Dispose.
        /// </summary>
        private Timer PollBoardsTimer;
        /// <summary>
        /// Keyed by the configured board index and filled in Connect; motor calls look a board up
        /// by the Board part of the motor address, so an empty dictionary makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<int, PiezoMotorBoardV0> Boards { get; } = new Dictionary<int, PiezoMotorBoardV0>();
        /// <summary>
        /// Invoked in Connect with each board's address string to obtain the CAN provider for that
        /// board.
        /// </summary>
        private Func<string, ICyvotraCanProvider> CanProviderFactory { get; }
        /// <summary>
        /// The initial 100 is always replaced by the constructor argument, which defaults to 50.
        /// </summary>
        private int ReadMotorsEveryMs = 100;
        /// <summary>
        /// Set while a poll is running so a timer tick that arrives before the previous read
        /// finishes is skipped instead of overlapping it.
        /// </summary>
        private bool IsReadingValuesFromBoardNow = false;
        /// <summary>
        /// Once true, timer ticks return at once and later communication errors are not reported
        /// again; Dispose and the first communication error set it, and nothing shown clears it.
        /// </summary>
        private bool ingoreTimer = false;
        private bool alreadyDisposed = false;
        /// <summary>
        /// One entry per key of AddressDict, created in the constructor; every position, inversion
        /// and type check reads from here.
        /// </summary>
        private Dictionary<int, StupidMotorState> MotorStates = new Dictionary<int, StupidMotorState>();
        /// <summary>
        /// Maps each board index to itself as a byte; Dispose walks it to switch high voltage off
        /// and then clears it.
        /// </summary>
        private Dictionary<int, byte> MotorBoardIndexes = new Dictionary<int, byte>();
        
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;


        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region c-tor

        /// <summary>
        /// Each motor index in AddressDict must have a matching entry in
        /// hardwareConfiguration.Motors, or First throws InvalidOperationException; that entry must
        /// be a PiezoMotorConfiguration, or the `as` cast yields null and reading PiezoType throws
        /// NullReferenceException.
        /// </summary>
        public PiezoMotorBoardServiceV0(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions, Func<string, ICyvotraCanProvider> canProviderFactory,  int readEveryMs = 50) : base(hardwareConfiguration, motorPositions)
        {
            ReadMotorsEveryMs = readEveryMs;
            CanProviderFactory = canProviderFactory;

            foreach (var b in this.MotorBoardConfigurations)
            {
                // The byte cast keeps only the low 8 bits, so an index of 256 would be stored as
                // 0.
                MotorBoardIndexes[b.Index] = (byte)b.Index;
            }

            foreach (var motorIndex in this.AddressDict.Keys)
            {
                var motorConfig = hardwareConfiguration.Motors.First(d => d.Index == motorIndex) as PiezoMotorConfiguration;
                // PiezoType 0 gets 65535 steps (2^16 - 1, direct voltage), any other accepted type
                // gets 16777215 (2^24 - 1, slip-stick); the StupidMotorState constructor rejects
                // types outside 0 and 1.
                MotorStates[motorIndex] = new StupidMotorState(motorConfig.PiezoType)
                {
                    Inverter = new MotorDirectionInverter(hardwareConfiguration.Motors.First(d => d.Index == motorIndex).ReverseDirection)
                    {
                        MaximumNumberOfSteps = motorConfig.PiezoType == 0 ? MaximumNumberOfDirectVoltageSteps : MaximumNumberOfSlipStickSteps,
                        RemapToHalfNegativeHalfPositive = false //this will break things, only for development
                    }
                };
            }
        }


        /// <summary>
        /// Runs on a thread-pool timer thread; both guards make a tick a no-op after an error or
        /// disposal, or while the previous read is still in progress.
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

            IsReadingValuesFromBoardNow = true;
            ReadValuesFromBoardsAndNotify();
            IsReadingValuesFromBoardNow = false;
        }

        /// <summary>
        /// Board creation and setup commands sit outside the try below, so a failure there escapes
        /// Connect as an exception instead of returning false.
        /// </summary>
        public override bool Connect()
        {
            for (int i = 0; i < HardwareConfiguration.MotorBoards.Count; i++)
            {
                var boardIndex = (byte)this.MotorBoardConfigurations[i].Index;
                var addresPrefix = this.MotorBoardConfigurations[i].Address;
                // Hidden motors are left out of the per-board motor list.
                var motorsForThisBoard = this.HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == boardIndex && !d.IsHidden);
                var baseId = PiezoMotorBoardV0.DefaultBoardBaseID;

                // An address beginning with "C" selects SecondaryBoardBaseID, anything else keeps
                // DefaultBoardBaseID; for example "C1" gets the secondary base ID.
                if (addresPrefix.StartsWith("C"))
                {
                    baseId = PiezoMotorBoardV0.SecondaryBoardBaseID;
                }

                PiezoMotorBoardV0 board = new PiezoMotorBoardV0(baseId, CanProviderFactory.Invoke(addresPrefix));
                board.EnableDisableFan(true);
                board.EnableDisableHighVoltage(true);
                // Four axes are enabled on every board, whatever number of motors the
                // configuration assigns to it.
                board.SetNumberOfActiveAxis(4);

                // Add throws ArgumentException if two board configurations share an index.
                Boards.Add(boardIndex, board);

                foreach(PiezoMotorConfiguration motorConfiguration in motorsForThisBoard)
                {
                     GetMotorAddress(motorConfiguration.Index);
                }

                Serilog.Log.Information("Connection to Piezo motor board " + addresPrefix + " successful.");
            }

            try
            {
                //this was put into "try" since then the board can disconnect in the middle of initializing everything. Only the communication (ie. this part) is inside try..catch, rather than everything below..
                foreach (var item in this.AddressDict)
                {
                    var address = item.Value;
                    var motorConfig = this.HardwareConfiguration.Motors.FirstOrDefault(d => d.Index == item.Key);

                    int InitialPosition;
                    // A motor with no stored position keeps the default 0; a stored value outside
                    // 0..MaximalPosition is also reset to 0, e.g. 1200 with a maximum of 1000
                    // becomes 0.
                    this.InitialMotorPositions.TryGetValue(item.Key, out InitialPosition);
                    if (InitialPosition < 0 || InitialPosition > motorConfig.MaximalPosition)
                    {
                        InitialPosition = 0;
                    }

                    // For slip-stick motors this only tells the board its position; for
                    // direct-voltage motors it sets the output voltage.
                    SetPositionNoMovementInternal(item.Key, InitialPosition);

                    if (MotorStates[item.Key].IsSlipStick)
                    {
                        // Reads the position back from the board so the cached positions match
                        // what the board reports after inversion.
                        var pos = GetMotorActualPosition(item.Key);
                        MotorStates[item.Key].SetAllPositions(pos);
                    }
                }
            }
            catch (Exception ex)
            {
                // Returning here leaves the poll timer unstarted and no motor marked available.
                HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Piezo motor board initialization (step 2) failed: ", true, ex));
                return false;
            }

            //board and motors are connected only now, because the above might throw..
            PollBoardsTimer = new Timer(PollBoardsTimerCallback, null, 0, ReadMotorsEveryMs);

            // Availability is announced only after every motor's initial position was written
            // without error.
            foreach (var idx in AddressDict.Keys)
            {
                this.MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(idx, true));
            }
            
            return true;
        }


        /// <summary>
        /// Sets ingoreTimer before disposing the timer so any tick already queued exits at once;
        /// each board's high-voltage switch-off has its own try so one failing board does not stop
        /// the others.
        /// </summary>
        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (alreadyDisposed)
            {
                return;
            }

            ingoreTimer = true;
            PollBoardsTimer?.Dispose();

            // Iterates a copy of the values, which are then cleared below; boards missing from
            // Boards because Connect never ran or stopped early are skipped.
            foreach (var index in MotorBoardIndexes.Values.ToList())
            {
                try
                {
                    PiezoMotorBoardV0 board;
                    if (Boards.TryGetValue(index, out board))
                    {
                        board.EnableDisableHighVoltage(false);
                    }
                }
                catch (Exception ex)
                {
                    exceptionLogger.logException(ex);
                }
            }

            MotorBoardIndexes.Clear();
            alreadyDisposed = true;
            base.Dispose(disposeManagedResourcesAlso);
        }

        #endregion

        private List<MotorBoardConfiguration> MotorBoardConfigurations => HardwareConfiguration.MotorBoards;

        #region called from outside only

        /// <summary>
        /// value == null means function failed
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <param name="methodName"></param>
        private void HandleCommunicationError<T>(T? value, [CallerMemberName] string methodName = null)
            where T : struct
        {
            // For nullable value results only null counts as a failure; any value, including 0,
            // counts as success.
            if (value != null)
            {
                return;
            }

            _HandleCommunicationError(methodName);
        }

        /// <summary>
        /// For reference results an Exception always counts as a failure, null also counts as one,
        /// and any other object is a success; e.g. a status object returns quietly while a caught
        /// exception triggers the error path.
        /// </summary>
        private void HandleCommunicationError<T>(T value, [CallerMemberName] string methodName = null)
            where T: class
        {
            if (value != null && (value is Exception))
            {
                _HandleCommunicationError(methodName);
                return;
            }

            if (value != null)
            {
                return;
            }

            _HandleCommunicationError(methodName);
        }

        /// <summary>
        /// Reports only the first failure: setting ingoreTimer stops polling and silences later
        /// errors, and every motor is announced unavailable.
        /// </summary>
        private void _HandleCommunicationError(string methodName)
        {
            if (ingoreTimer)
            {
                return;
            }

            ingoreTimer = true;
            this.HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Piezo motor board hardware error when calling method " + methodName, true));
            foreach (var idx in AddressDict.Keys)
            {
                this.MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(idx, false));
            }
        }

        #endregion

        /// <summary>
        /// Starts at DateTime's default value, so the first poll already passes the 30-second check
        /// and reads board status.
        /// </summary>
        private DateTime LastBoardsStatusReadUTC { get; set; }

        /// <summary>
        /// Reads every motor's values first, then for each motor, under its reversion lock, updates
        /// the cached actual position and publishes position and switch events.
        /// </summary>
        private void ReadValuesFromBoardsAndNotify()
        {
            try
            {
                var allProps = GetAllProps();

                foreach (var item in AddressDict)
                {
                    var stupidMotorState = MotorStates[item.Key];
                    var address = GetMotorAddress(item.Key);
                    var isMoving = allProps[item.Key].State.Any(d => d == MotorState.Moving);

                    // The same lock is held by SetMotorReverseDirection; a motor whose reversal is
                    // in progress is skipped for this cycle, leaving its cached position and
                    // events untouched.
                    lock (stupidMotorState.ReversionSettingLock)
                    {
                        if (stupidMotorState.IsSettingReversion)
                        {
                            continue;
                        }

                        var ActualPos = allProps[item.Key].ActualPosition;
                        stupidMotorState.ActualPosition = ActualPos;

                        // This return leaves the whole method, not just the loop, so the
                        // temperature tracking below is also skipped.
                        if (ingoreTimer)
                        {
                            return;
                        }
                        // Position events are held back while the motor is homing; switch events
                        // are still sent, and both switch values come from GetAllProps as false.
                        if (!IsMotorHomingDict[item.Key].IsHoming)
                        {
                            this.ActualPositionChangedSub.OnNext(new PositionChangedArgs(item.Key, ActualPos));
                        }
                        this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(item.Key, MotorSwitch.Left, allProps[item.Key].LeftSwitch));
                        this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(item.Key, MotorSwitch.Right, allProps[item.Key].RightSwitch));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while reading goes to the error path, which stops all
                // further polling.
                this.HandleCommunicationError(ex);
            }

            TrackBoardTemperatures();
        }

        /// <summary>
        /// Runs at most once every 30 seconds; a null status from any board counts as a
        /// communication error.
        /// </summary>
        private void TrackBoardTemperatures()
        {
            if (DateTime.UtcNow - LastBoardsStatusReadUTC > TimeSpan.FromSeconds(30))
            {
                LastBoardsStatusReadUTC = DateTime.UtcNow;

                foreach (var b in this.Boards)
                {
                    var status = b.Value.GetStatus();
                    this.HandleCommunicationError(status);
                    if (status != null)
                    {
                        var dict = new Dictionary<string, string> 
                        {
                            { "BoardName", b.Key.ToString() }, { "BoardHW", b.Value.HardwareVersion.ToString() },
                            { "HighVoltageTemperature0", status.HighVoltageTemperature0.ToString("N2") },
                            { "HighVoltageTemperature1", status.HighVoltageTemperature1.ToString("N2") },
                            { "HighVoltageTemperature2", status.HighVoltageTemperature2.ToString("N2") },
                            { "MCUTemperature", status.MCUTemperature.ToString("N2") }
                        };
                        // Sends the highest temperature as the metric value, with the individual
                        // readings and board details as string properties formatted to two
                        // decimals.
                        Logger.Client.TrackMetric("PiezoBoardTemp", status.MaxTemperature, dict);
                        // Above 85.0 a warning is logged with one decimal, e.g. 86.27 is logged as
                        // 86.3.
                        if (status.MaxTemperature > 85.0)
                        {
                            Serilog.Log.Warning("Piezo board temperature is high: " + status.MaxTemperature.ToString("N1"));
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// handles slipstick and normal modes (value < 0 in DC mode)
        /// </summary>
        /// <param name="motorIndex"></param>
        /// <returns></returns>
        public override int GetMotorActualPosition(int motorIndex)
        {
            // Slip-stick motors report their absolute step position and direct-voltage motors
            // their voltage value, both mapped through the inverter; a failed read is reported and
            // returned as 0, so it looks like position 0 to callers.
            var address = GetMotorAddress(motorIndex);

            if (MotorStates[motorIndex].IsSlipStick)
            {
                var ret = Boards[address.Board].GetSlipStickAbsolutePosition(address.Socket);
                this.HandleCommunicationError(ret);
                if (ret == null)
                {
                    return 0;
                }
                return ApplyInversionComingFromBoard(motorIndex, ret.Value);
            }

            var ret2 = Boards[address.Board].GetDirectVoltage(address.Socket);
            this.HandleCommunicationError(ret2);
            if (ret2 == null)
            {
                return 0;
            }

            return ApplyInversionComingFromBoard(motorIndex, ret2.Value);      
        }

        public override int GetMotorCurrent(int motorIndex)
        {
            return 1;
        }

        /// <summary>
        /// Takes one position read per motor plus, for slip-stick motors, a status read; switches
        /// are always false, a failed status read leaves an empty State list, and direct-voltage
        /// motors are always Idle.
        /// </summary>
        private Dictionary<int, ReadOftenBag> GetAllProps()
        {
            var ret = new Dictionary<int, ReadOftenBag>();

            foreach (var item in this.AddressDict)
            {
                var adr = GetMotorAddress(item.Key);
                int actualPosition = GetMotorActualPosition(item.Key);

                ReadOftenBag bag = new ReadOftenBag { LeftSwitch = false, RightSwitch = false, ActualPosition = actualPosition };

                if (MotorStates[item.Key].IsSlipStick)
                {
                    var status = Boards[adr.Board].GetSlipStickStatus(adr.Socket);
                    this.HandleCommunicationError(status);
                    if (status != null)
                    {
                        // Every slip-stick status other than Idle is mapped to Moving.
                        bag.State = new List<MotorState> { status.Value != PiezoMotorBoardV0.SlipStickStatus.Idle ? MotorState.Moving : MotorState.Idle };
                    }
                    else
                    {
                        bag.State = new List<MotorState>();
                    }

                }
                else//dc
                {
                    bag.State = new List<MotorState> { MotorState.Idle};
                }

                ret.Add(item.Key, bag);
            }

            return ret;
        }

        /// <summary>
        /// Every position read from a board goes through here so the rest of the class sees the
        /// configured direction.
        /// </summary>
        private int ApplyInversionComingFromBoard(int motorIndex, int position)
        {
             return MotorStates[motorIndex].Inverter.ApplyComingFromBoard(position);
        }

        /// <summary>
        /// Counterpart of ApplyInversionComingFromBoard for every position written to a board.
        /// </summary>
        private int ApplyInversionGoingToBoard(int motorIndex, int position)
        {
           return  MotorStates[motorIndex].Inverter.ApplyGoingToBoard(position);
        }

        /// <summary>
        /// Always reports both switches as not pressed, so switch queries, the homer's switch
        /// checks and latched-position reads all see released switches.
        /// </summary>
        private Tuple<bool, bool> GetSwitchesPressed(int motorIndex)
        {
            return Tuple.Create(false, false);
        }

        private Tuple<bool, bool> GetSwitchesEnabled(int motorIndex)
        {
            return Tuple.Create(false, false);
        }

        #region implementations

        public override bool GetMotorIsLeftSwitchPressed(int motorIndex)
        {
            var isPressed = GetSwitchesPressed(motorIndex).Item1;
            return isPressed;
        }

        public override bool GetMotorIsRightSwitchPressed(int motorIndex)
        {
            var isPressed = GetSwitchesPressed(motorIndex).Item2;
            return isPressed;
        }

        public override int GetMotorMaximalVelocity(int motorIndex)
        {
            return 100;
        }

        public override int GetMotorMinimalVelocity(int motorIndex)
        {
            return 10;
        }

        /// <summary>
        /// The DAC ramp speed is a board-level setting read without a socket, so all motors on one
        /// board share it.
        /// </summary>
        public override int GetMotorAcceleration(int motorIndex)
        {
            var address = GetMotorAddress(motorIndex);
            var acceleration = this.Boards[address.Board].GetDacRampSpeed();
            return acceleration;
        }

        /// <summary>
        /// Setting the ramp speed for one motor changes it for every motor on the same board.
        /// </summary>
        public override void SetMotorAcceleration(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);
            this.Boards[address.Board].SetDacRampSpeed(value);
        }

        //not implemented on board
        public override void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            return;
        }

        //not implemented on board
        public override void SetMotorMaximalPosition(int motorIndex, int value)
        {
            return;
        }

        //not implemented on board
        public override void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            return;
        }

        /// <summary>
        /// Returns the cached target, not a value read from the board.
        /// </summary>
        public override int GetMotorTargetPosition(int motorIndex)
        {
            return MotorStates[motorIndex].RealTargerPos;
        }

        public override int GetMotorStepDivision(int motorIndex)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region stuff i don't support

        public override void SetMotorCurrent(int motorIndex, int value)
        {
            return;
        }

        #endregion


        /// <summary>
        /// A reversal is applied only while the cached actual and target positions are equal;
        /// otherwise the call returns with nothing changed, and the finally block still clears the
        /// flag.
        /// </summary>
        public override void SetMotorReverseDirection(int motorIndex, bool reverse)
        {
            var address = GetMotorAddress(motorIndex);
            var motorState = MotorStates[motorIndex];

            lock (motorState.ReversionSettingLock)
            {
                try
                {
                    if (motorState.ActualPosition != motorState.RealTargerPos)
                    {
                        return;
                    }

                    motorState.IsSettingReversion = true;
            
                    // Keeps the step range of the old inverter, but turns
                    // RemapToHalfNegativeHalfPositive on, while the constructor builds inverters
                    // with it off.
                    MotorStates[motorIndex].Inverter = new MotorDirectionInverter(reverse)
                    {
                        MaximumNumberOfSteps = motorState.Inverter.MaximumNumberOfSteps,
                        RemapToHalfNegativeHalfPositive = true
                    };

                    // Rewrites the current logical position through the new inverter so the motor
                    // keeps its position while the board value changes; for a direct-voltage motor
                    // this re-sends the voltage.
                    SetPositionNoMovementInternal(motorIndex, motorState.ActualPosition);
                }
                catch (Exception ex)
                {
                    this.HandleCommunicationError(ex);
                }
                finally
                {
                    motorState.IsSettingReversion = false;
                }
            }
        }

        /// <summary>
        /// Both branches set the cached actual and target positions to the requested value at once,
        /// so the motor looks already arrived to GetMotorTargetPosition and to the reversal check
        /// until the next poll updates ActualPosition.
        /// </summary>
        public override void SetMotorTargetPosition(int motorIndex, int value)
        {
            var address = GetMotorAddress(motorIndex);

            if (MotorStates[motorIndex].IsSlipStick)
            {
                var inverted = ApplyInversionGoingToBoard(motorIndex, value);
                Boards[address.Board].MoveToSlipStickPosition(address.Socket, inverted);
                MotorStates[motorIndex].SetAllPositions(value);             
                return;
            }

            var inverted2 = ApplyInversionGoingToBoard(motorIndex, value);
            Boards[address.Board].SetDirectVoltage(address.Socket, inverted2);
            MotorStates[motorIndex].SetAllPositions(value);
        }

        #region stale

        /// <summary>
        /// Each motor is stopped with silent failure and its exceptions swallowed; once disposed
        /// the method returns early and also skips the high-voltage switch-off, which here is not
        /// inside a try.
        /// </summary>
        public override void StopAllMotorsExceptFailure()
        {
            foreach (var item in AddressDict)
            {
                try
                {
                    if (alreadyDisposed)
                    {
                        return;
                    }
                    StopMotor(item.Key, true);
                }
                catch
                {
                    //shut down
                    continue;
                }

            }

            foreach (var b in Boards)
            {
                b.Value.EnableDisableHighVoltage(false);
            }
        }

        #endregion

        /// <summary>
        /// The public stop reports communication errors, unlike the silent stop used by
        /// StopAllMotorsExceptFailure.
        /// </summary>
        public override void StopMotor(int motorIndex) { StopMotor(motorIndex, false); }

        /// <summary>
        /// Cancels homing first; only slip-stick motors get a stop command, and a failed stop
        /// returns without touching cached positions, while success re-reads the position and
        /// publishes it as both actual and target.
        /// </summary>
        private void StopMotor(int motorIndex, bool silentFailure)
        {
            StopMotorHoming(motorIndex);

            var address = GetMotorAddress(motorIndex);
            try
            {
                if (MotorStates[motorIndex].IsSlipStick)
                {
                    Boards[address.Board].StopSlipStick(address.Socket);
                }
            }
            catch (Exception ex)
            {
                if (!silentFailure)
                {
                    this.HandleCommunicationError(ex);
                }
                return;
            }

            var actualPos = GetMotorActualPosition(motorIndex);
            MotorStates[motorIndex].SetAllPositions(actualPos);
            this.ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
            this.TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPos));
        }



        #region homing


        /// <summary>
        /// The indexer throws KeyNotFoundException for a motor without a homing entry.
        /// </summary>
        public override bool GetMotorIsHoming(int motorIndex)
        {
            return IsMotorHomingDict[motorIndex].IsHoming;
        }

        /// <summary>
        /// No homing motion is run: unless a homing is already active, completion is published
        /// immediately with a MotorHomingResult built from true, an empty string and 0.
        /// </summary>
        public override void StartHomingProcedure(int motorIndex, int zeroOffsetMicroStep, int MaxPositionInSteps, int maxMsForFullRangeTravel)
        {
            if (IsMotorHomingDict[motorIndex].IsHoming)
            {
                return;
            }
            
            MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, "", 0)));
        }

        /// <summary>
        /// A motor without a homing entry is ignored; otherwise the entry's Cancel member, when
        /// set, is cancelled.
        /// </summary>
        public override void StopMotorHoming(int motorIndex)
        {
            HomingInfo state;
            IsMotorHomingDict.TryGetValue(motorIndex, out state);
            if (state == null)
                return;

            state?.Cancel?.Cancel();
        }

        #endregion

        /// <summary>
        /// 2^16 - 1 = 65535, the step range given to direct-voltage motors.
        /// </summary>
        private int MaximumNumberOfDirectVoltageSteps => (int)(Math.Pow(2, 16) - 1);
        /// <summary>
        /// 2^24 - 1 = 16777215, the step range given to slip-stick motors.
        /// </summary>
        private int MaximumNumberOfSlipStickSteps => (int)(Math.Pow(2, 24) - 1);


        
        #region ILeftSwitchHomerInputs, used only for homing

        /// <summary>
        /// Always false, so the homer always receives the left switch value.
        /// </summary>
        private bool IHomerShouldSwitchLeftToRight(int motorIndex)
        {
            return false;
        }

        void ILeftSwitchHomerInputs.SetLeftSwitchNoIgnore(int motorIndex)
        {
            
        }

        /// <summary>
        /// Positions pass to and from the homer unchanged here; the motor inverter is still applied
        /// further down.
        /// </summary>
        private int InvertPositionForHomerIfNeeded(int motorIndex, int pos)
        {
            return pos;
        }

        int ILeftSwitchHomerInputs.GetActualPosition(int motorIndex)
        {
            var realPos = GetMotorActualPosition(motorIndex);
            return InvertPositionForHomerIfNeeded(motorIndex, realPos);
        }

        /// <summary>
        /// Publishes both switch states each time the homer polls, before returning the left one.
        /// </summary>
        bool ILeftSwitchHomerInputs.GetIsLeftSwitchPressed(int motorIndex)
        {
            var result = GetSwitchesPressed(motorIndex);
            this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, result.Item1));
            this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, result.Item2));

            if (IHomerShouldSwitchLeftToRight(motorIndex))
            {
                return result.Item2;
            }
            return result.Item1;
        }

        void ILeftSwitchHomerInputs.SetLowSpeed(int motorIndex)
        {
            //nothing
        }

        void ILeftSwitchHomerInputs.SetNormalSpeed(int motorIndex)
        {
            //nothing
        }

        /// <summary>
        /// For slip-stick motors the board is told its current position without moving;
        /// direct-voltage motors have no separate position, so the raw position goes to
        /// SetMotorTargetPosition, which applies the inversion itself, and the value computed here
        /// is used only in the slip-stick branch.
        /// </summary>
        private void SetPositionNoMovementInternal(int motorIndex, int position)
        {
            var address = GetMotorAddress(motorIndex);
            var inverted = ApplyInversionGoingToBoard(motorIndex, position);
            if (MotorStates[motorIndex].IsSlipStick)
            {
                Boards[address.Board].SetSlipStickPositionNoMovement(address.Socket, inverted);
                MotorStates[motorIndex].SetAllPositions(position);
            }
            else
            {
                SetMotorTargetPosition(motorIndex, position);
            }     
        }

        void ILeftSwitchHomerInputs.SetPositionNoMovement(int motorIndex, int position)
        {
            var pos = InvertPositionForHomerIfNeeded(motorIndex, position);
            SetPositionNoMovementInternal(motorIndex, pos);
        }

        void ILeftSwitchHomerInputs.SetLatchingOn(int motorIndex)
        {
           
        }

        void ILeftSwitchHomerInputs.StartMovingToPosition(int motorIndex, int position)
        {
            var pos = InvertPositionForHomerIfNeeded(motorIndex, position);
            SetMotorTargetPosition(motorIndex, pos);
        }

        /// <summary>
        /// Returns the current position only while the left switch reads pressed, otherwise null;
        /// with the switch always reported released, this returns null.
        /// </summary>
        int? ILeftSwitchHomerInputs.GetLatchedPosition(int motorIndex)
        {
            if (GetMotorIsLeftSwitchPressed(motorIndex))
            {
                return GetMotorActualPosition(motorIndex);
            }
            return null;
        }

        /// <summary>
        /// A latched switch is taken to be the switch currently pressed.
        /// </summary>
        bool ILeftSwitchHomerInputs.GetIsEndSwitchLatched(int motorIndex)
        {
            return ((ILeftSwitchHomerInputs)this).GetIsLeftSwitchPressed(motorIndex);
        }

        private bool IsLatchingImplementedForMotor(MotorAddress address)
        {
            return false;
        }


        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional)
        {
            return acceleration;
        }

        /// <summary>
        /// Casting truncates toward zero, e.g. 12.9 becomes 12 and -12.9 becomes -12.
        /// </summary>
        public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional)
        {
            //additional cast to int ok             
            return (int)acceleration;
        }

        public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object additional)
        {
            return speed;
        }

        /// <summary>
        /// Truncates the same way as the acceleration conversion: 7.6 becomes 7.
        /// </summary>
        public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional)
        {
            return (int)speed;
        }

        #endregion

        /// <summary>
        /// Per-motor cache shared by the poll thread and caller threads; ReversionSettingLock and
        /// IsSettingReversion keep polling away from a motor while its inverter is being replaced.
        /// </summary>
        private class StupidMotorState
        {
            public object ReversionSettingLock { get; } = new object();

            public StupidMotorState(PiezoMotorTypeEnum piezoType)
            {
                PiezoType = piezoType;
                // Only enum values 0 and 1 are accepted; any other type throws.
                if ((int)piezoType < 0 || (int)piezoType > 1)
                {
                    throw new NotImplementedException(piezoType.ToString());
                }
            }

            public bool IsSettingReversion { get; set; }

            public MotorDirectionInverter Inverter { get; set; }

            public PiezoMotorTypeEnum PiezoType { get; set; }

            public bool IsSlipStick => PiezoType == PiezoMotorTypeEnum.SlipStick;

            public void SetBothTargetPositions(int value)
            {
                RealTargerPos = value;
                BoardTargetPos = value;
            }

            /// <summary>
            /// Setting all three positions to one value marks the motor as at rest, which
            /// SetMotorReverseDirection requires.
            /// </summary>
            public void SetAllPositions(int value)
            {
                ActualPosition = value;
                RealTargerPos = value;
                BoardTargetPos = value;
            }

            public int BoardTargetPos { get; set; }

            public int RealTargerPos { get; set; }

            /// <summary>
            /// True when the value meant for the board differs from the requested target.
            /// </summary>
            public bool TargetPosNeedUpdate => BoardTargetPos != RealTargerPos;

            public int ActualPosition { get; set; }

            /// <summary>
            /// Signed distance still to travel, e.g. target 500 with actual 320 gives 180, and a
            /// target behind the actual position gives a negative value.
            /// </summary>
            public int StepsLeftTillRealTarget => RealTargerPos - ActualPosition;
        }

        /// <summary>
        /// Snapshot of one motor's values taken per poll by GetAllProps and consumed in
        /// ReadValuesFromBoardsAndNotify.
        /// </summary>
        private class ReadOftenBag
        {
            public int ActualPosition { get; set; }
            public bool LeftSwitch { get; set; }
            public bool RightSwitch { get; set; }
            public List<MotorState> State { get; set; }
        }

        /// <summary>
        /// A motor counts as moving when any entry of its poll snapshot's State list is Moving.
        /// </summary>
        public enum MotorState
        {
            Idle = 0,
            Moving = 1,
        }
    }
}
