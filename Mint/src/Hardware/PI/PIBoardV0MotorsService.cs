/*
 * Drives motors through GCS2 driver calls, one USB connection per motor board. Connect opens each
 * board, sets each of its axes up, references, enables the servo and homes it, then starts a 50 ms
 * timer that publishes actual positions. Every device call resolves its connection through ID, so
 * Connect must have succeeded for a motor's board before that motor is moved or queried.
 * TargetPositions holds the last step target per motor and is shared by SetMotorTargetPosition,
 * the poll, and homing, which restores it afterwards. Driver failures are turned into text by
 * GetLastErrorByID and published through HardwareErrorOccuredSub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware.PI
{
    /// <summary>
    /// A motor driver implementation using PI NEXACT DL5-NEGM Motor Driver.
    /// </summary>
    class PIBoardV0MotorsService : MotorBoardMotorsServiceBase, IDisposable
    {
        /// <summary>
        /// two boards -> two connections -> two ids.
        /// </summary>
        private Dictionary<int, int> BoardIdToPIID { get; } = new Dictionary<int, int>();

        /// <summary>
        /// Created only at the end of a fully successful Connect and disposed in Dispose.
        /// </summary>
        private Timer PollBoardsTimer = null;
        /// <summary>
        /// Set while a poll runs, so a timer tick that arrives during a slow poll returns at once,
        /// and so Dispose can wait for the poll to finish.
        /// </summary>
        private bool IsReadingValuesFromBoardNow = false;
        private bool ingoreTimer;
        private bool alreadyDisposed;
        /// <summary>
        /// Last step target per motor index; Connect fills it with 0 for every configured motor so
        /// the poll and homing can index it without a missing key.
        /// </summary>
        private Dictionary<int, int> TargetPositions = new Dictionary<int, int>();
        private int ReadMotorsEveryMs = 50;

        public PIBoardV0MotorsService(Configuration.HardwareConfiguration hardwareConfiguration,
            Dictionary<int, int> motorPositions) : base(hardwareConfiguration, motorPositions)
        {
        }

        /// <summary>
        /// Maps a motor to its board's connection id; throws KeyNotFoundException when that board
        /// was never connected, which StopAllMotorsExceptFailure uses to skip such motors.
        /// </summary>
        private int ID(int motorIndex)
        {
            return BoardIdToPIID[GetMotorAddress(motorIndex).Board];
        }

        private void PollBoardsTimerCallback(object state)
        {
            // Set by Dispose before the timer is disposed, so ticks already queued do nothing.
            if (ingoreTimer)
                return;

            if (IsReadingValuesFromBoardNow)
                return;

            IsReadingValuesFromBoardNow = true;
            ReadValuesFromBoardsAndNotify();
            IsReadingValuesFromBoardNow = false;
        }

        private void ReadValuesFromBoardsAndNotify()
        {
            // The keys are copied with ToList, so the loop walks a fixed snapshot of motor
            // indexes.
            var lst = AddressDict.Keys.ToList();
            foreach (int index in lst)
            {
                int actualPos = GetMotorActualPosition(index);
                int targetPos = TargetPositions[index];

                // A reading within 2 steps of the target is reported as the target: target 1000,
                // actual 998 reports 1000, while actual 997 reports 997.
                if (Math.Abs(targetPos - actualPos) <= 2)
                    actualPos = targetPos;

                // Publishing after the subject has been disposed throws ObjectDisposedException,
                // which is swallowed so a late poll ends quietly.
                try
                {
                    ActualPositionChangedSub.OnNext(new PositionChangedArgs(index, actualPos));
                }
                catch (ObjectDisposedException)
                {
                }


            }
        }

        /// <summary>
        /// Boards are handled one after another; the first failure returns false without starting
        /// the poll timer or raising availability events.
        /// </summary>
        public override bool Connect()
        {
            foreach (var board in HardwareConfiguration.MotorBoards)
            {
                var motorsPerBoard = HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == board.Index).ToList();

                foreach (var motor in motorsPerBoard)
                {
                    TargetPositions[motor.Index] = 0;
                }

                //enumerate device and store it's string
                var stringBuilder = new StringBuilder(1024);
                // The USB device list is filtered by "SN " plus the board address, and the
                // resulting text is passed to ConnectUSB as the device description.
                GCS2.EnumerateUSB(stringBuilder, stringBuilder.Capacity, "SN " + board.Address);
                int id = GCS2.ConnectUSB(stringBuilder.ToString());

                // A negative id means the connection failed; no board later in the list is
                // attempted.
                if (id < 0)
                {
                    Serilog.Log.Warning("PI_ConnectUSB: " + board.Address + " ERROR " + GetLastErrorByID(id));
                    return false;
                }
                else
                {
                    // Stored before any axis call, because StartHomingProcedure and
                    // SetMotorTargetPosition below reach the board through ID.
                    BoardIdToPIID[board.Index] = id;

                    //configure closed loop
                    int[] servoSystem = { 7, 0, 0 };

                    //configure sockets
                    var axis_string_numbers = motorsPerBoard.Select(d => ((int)d.Socket + 1).ToString()).ToList();

                    //execute commands to configure all motors.
                    foreach (var axis in axis_string_numbers)
                    {
                        // GCS2 calls return 0 on failure; the connection is then closed and
                        // Connect returns false.
                        if (GCS2.CMO(id, axis, servoSystem) == 0)
                        {
                            Serilog.Log.Error("CMO: ERROR " + GetLastErrorByID(id));
                            GCS2.CloseConnection(id);
                            return false;
                        }
                    }


                    //start referencing procedure
                    foreach (var axis in axis_string_numbers)
                    {
                        // An empty string means referencing finished; any other text is the error
                        // and aborts Connect.
                        string answer = ReferenceReturnError(id, axis);
                        if (answer != String.Empty)
                        {
                            Serilog.Log.Debug(answer);
                            GCS2.CloseConnection(id);
                            return false;
                        }
                    }


                    //turn closed loop on
                    foreach (var axis in axis_string_numbers)
                    {
                        int[] servoOn = { 1, 0, 0 };
                        if (GCS2.SVO(id, axis, servoOn) == 0)
                        {
                            Serilog.Log.Error("SVO: ERROR " + GetLastErrorByID(id));
                            GCS2.CloseConnection(id);
                            return false;
                        }
                    }


                    //start homing procedure.
                    foreach (var motor in motorsPerBoard)
                    {
                        // Each call starts a background task; the loop below waits until every
                        // task has cleared its homing flag, and the 5000 ms limit bounds each
                        // task.
                        StartHomingProcedure(motor.Index, 0, 0, 5000);
                    }

                    // Leaves only when every motor of the board reports that it is not homing.
                    while (true)
                    {
                        //When we found any motor that is not homing 
                        //it is working in NOT mode and will find some other motors that is not homing.
                        //NOT mode should only happen when all motors of one device are not homing.
                        // ReSharper disable once PossibleNullReferenceException
                        if (motorsPerBoard.All(d => GetMotorIsHoming(d.Index) == false))
                            break;


                        // Polls every 30 ms; a homing task that fails, times out or is canceled
                        // also clears its flag, so the loop leaves in every one of those cases.
                        Thread.Sleep(30);
                    }

                    //after homing procedure, set the motors if initial target position.
                    foreach (var motor in motorsPerBoard)
                    {
                        // Homing restored each motor to its target from before homing, which is 0
                        // here; motors with a configured initial position are then sent there
                        // instead.
                        if (InitialMotorPositions.ContainsKey(motor.Index))
                        {
                            SetMotorTargetPosition(motor.Index, InitialMotorPositions[motor.Index]);
                        }
                    }


                    Serilog.Log.Debug("PI board SN " + board.Address + " connection ok");

                }
            }

            // Polling starts only after every board has connected and homed.
            PollBoardsTimer = new Timer(PollBoardsTimerCallback, null, 0, ReadMotorsEveryMs);

            foreach (int motorIndex in AddressDict.Keys)
            {
                MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motorIndex, true));
            }

            return true;
        }

        /// <summary>
        /// Starts referencing with FRF and polls IsMoving until the first element drops to 0;
        /// returns the driver error text on a failed call, a timeout message after 10 seconds, or
        /// String.Empty on success.
        /// </summary>
        private string ReferenceReturnError(int id, string axis)
        {
            if (GCS2.FRF(id, axis) == 0)
                return GetLastErrorByID(id);

            int[] isMoving = { 1, 0, 0 };
            var startTime = DateTime.UtcNow;
            while (isMoving[0] == 1)
            {
                if (GCS2.IsMoving(id, axis, isMoving) == 0)
                    return GetLastErrorByID(id);

                if (DateTime.UtcNow - startTime > TimeSpan.FromSeconds(10))
                    return "Reference operation failed to complete within 10 seconds.";
            }

            return String.Empty;
        }

        /// <summary>
        /// Casting to int truncates toward zero, so 2.9 becomes 2.
        /// </summary>
        public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional)
        {
            //maximal acceleration of nexact is 1_000_000 um/s², so no conversion is necessary
            return (int)acceleration; 
        }

        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional)
        {
            return acceleration;
        }

        public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional)
        {
            return (int)speed;
        }

        public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object additional)
        {
            return speed;
        }

        public override int GetMotorAcceleration(int motorIndex)
        {
            return 0;
        }

        /// <summary>
        /// If qPOS fails the error is reported and the still zero buffer is converted, so the
        /// result is the step value of native position 0.
        /// </summary>
        public override int GetMotorActualPosition(int motorIndex)
        {
            var axis = GetMotorAddress(motorIndex);
            double[] position = new double[3];

            if(GCS2.qPOS(ID(motorIndex), axis.Axis(), position) == 0)
                ReportLastError(motorIndex);
            
            return PositionToSteps(motorIndex, position[0]);
        }

        public override int GetMotorCurrent(int motorIndex)
        {
            return 0;
        }

        public override bool GetMotorIsHoming(int motorIndex)
        {
            return IsMotorHomingDict[motorIndex].IsHoming;
        }

        public override bool GetMotorIsLeftSwitchPressed(int motorIndex)
        {
            return false;
        }

        public override bool GetMotorIsRightSwitchPressed(int motorIndex)
        {
            return false;
        }

        public override int GetMotorMaximalVelocity(int motorIndex)
        {
            return 0;
        }

        public override int GetMotorMinimalVelocity(int motorIndex)
        {
            return 0;
        }

        public override int GetMotorStepDivision(int motorIndex)
        {
            return 0;
        }

        public override int GetMotorTargetPosition(int motorIndex)
        {
            var axis = GetMotorAddress(motorIndex);
            double[] target = new double[3];
            if(GCS2.qMOV(ID(motorIndex), axis.Axis(), target) == 0)
                ReportLastError(motorIndex);

            return PositionToSteps(motorIndex, target[0]);
        }

        public override void SetMotorAcceleration(int motorIndex, int value)
        {
            return;
        }

        public override void SetMotorCurrent(int motorIndex, int value)
        {
            return;
        }

        public override void SetMotorReverseDirection(int motorIndex, bool reverseDirection)
        {
            return;
        }

        public override void SetMotorMaximalPosition(int motorIndex, int value)
        {
            return;
        }

        public override void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            return;
        }

        public override void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            return;
        }

        private double StepsToPosition(int motorIndex, int steps)
        {
            // First throws if no motor has this index, and the cast throws if that motor's
            // configuration is not a PIMotorConfiguration.
            var cfg = (Configuration.PIMotorConfiguration)HardwareConfiguration.Motors.First(d => d.Index == motorIndex);
            return steps / cfg.NativeUnitsToStepsMultiplier + cfg.MinimalPositionInNativeUnits;
        }

        /// <summary>
        /// Inverse of StepsToPosition: with MinimalPositionInNativeUnits -5 and multiplier 1000,
        /// native 2.5 gives (2.5 + 5) * 1000 = 7500 steps; Math.Round sends exact halves to the
        /// even neighbour.
        /// </summary>
        private int PositionToSteps(int motorIndex, double position)
        {
            var cfg = (Configuration.PIMotorConfiguration)HardwareConfiguration.Motors.First(d => d.Index == motorIndex);
            return (int)Math.Round((position - cfg.MinimalPositionInNativeUnits) * cfg.NativeUnitsToStepsMultiplier);
        }

        public override void SetMotorTargetPosition(int motorIndex, int position)
        {
            var axis = GetMotorAddress(motorIndex);
            double[] target = new double[3];
            target[0] = StepsToPosition(motorIndex, position);

            // On a failed MOV the stored target is left as it was, so the poll keeps snapping to
            // the previous target.
            if (GCS2.MOV(ID(motorIndex), axis.Axis(), target) == 0)
            {
                ReportLastError(motorIndex);
                return;
            }

            TargetPositions[motorIndex] = position;
        }

        public override void StartHomingProcedure(int motorIndex, int ZeroOffsetMicroSteps, int MaxPositionInSteps, int maxMsForFullRangeTravel)
        {
            // A second call while homing is running does nothing, so at most one homing task runs
            // per motor.
            if (IsMotorHomingDict[motorIndex].IsHoming)
                return;

            IsMotorHomingDict[motorIndex].IsHoming = true;
            // This source also cancels itself after 30000 ms; StopMotorHoming cancels it earlier.
            IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource(30000);

            var axis = GetMotorAddress(motorIndex);
            // Captured before ATZ so the motor can be sent back to this step target once homing
            // ends.
            var beforeTargetPosition = TargetPositions[motorIndex];

            if (GCS2.ATZ(ID(motorIndex), axis.Axis(), new double[3], new int[3] { 1, 0, 0 }) == 0)
            {
                IsMotorHomingDict[motorIndex].IsHoming = false;
                ReportLastError(motorIndex);
                return;
            }

            // The task polls IsControllerReady until it reports all moves finished; every exit
            // clears IsHoming and raises MotorIsHomingChanged, with a failure result on error,
            // timeout or cancel.
            Task.Factory.StartNew(() =>
            {
                var startTime = DateTime.UtcNow;

                int allMovesFinished = 0;
                while (allMovesFinished == 0)
                {
                    if (GCS2.IsControllerReady(ID(motorIndex), ref allMovesFinished) == 0)
                    {
                        IsMotorHomingDict[motorIndex].IsHoming = false;
                        string errMsg = "Reset procedure for motor " + motorIndex.ToString() + " failed. Reason: " + GetLastError(motorIndex);
                        HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(errMsg, false));
                        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, errMsg, 0)));
                        return;
                    }

                    // The limit is maxMsForFullRangeTravel; Connect passes 5000, so the 30 second
                    // token only matters for longer limits or an explicit cancel.
                    if (DateTime.UtcNow - startTime > TimeSpan.FromMilliseconds(maxMsForFullRangeTravel))
                    {
                        IsMotorHomingDict[motorIndex].IsHoming = false;
                        string errMsg = "Reset procedure for motor " + motorIndex.ToString() + " failed. Reason: Timeout.";
                        HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(errMsg, false));
                        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, errMsg, 0)));
                        return;
                    }

                    if (IsMotorHomingDict[motorIndex].Cancel.IsCancellationRequested)
                    {
                        IsMotorHomingDict[motorIndex].IsHoming = false;
                        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Canceled", 0)));
                        return;
                    }


                }

                // On success the motor returns to its pre-homing target and a MotorIsHomingChanged
                // event is raised.
                SetMotorTargetPosition(motorIndex, beforeTargetPosition);

                // Cleared only after the restore move is issued, so Connect's wait loop sees
                // homing end after that move and its initial positions override it.
                IsMotorHomingDict[motorIndex].IsHoming = false;
                MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, String.Empty, 0)));
            });
        }

        public override void StopAllMotorsExceptFailure()
        {
            //when loading configuration, GCS2.STP craches.
            //because of this fact, check if devices were actually initialized.
            var listOfID = new List<int>();

            // One entry is added per motor, so a board with several motors gets STP once per
            // motor.
            foreach (int motorIndex in AddressDict.Keys)
            {
                try
                {
                    // ID throws for motors whose board has no connection; those motors are
                    // skipped.
                    listOfID.Add(ID(motorIndex));
                }
                catch (KeyNotFoundException)
                {//left blank
                }

            }

            foreach (int id in listOfID)
            {
                GCS2.STP(id);
            }
        }

        public override void StopMotor(int motorIndex)
        {
            if (GCS2.STP(ID(motorIndex)) == 0)
            {
                ReportLastError(motorIndex);
            }
        }

        public override void StopMotorHoming(int motorIndex)
        {
            // Cancels the token that the homing task checks on its next loop, which ends it with
            // the "Canceled" result; motors without homing info are ignored.
            IsMotorHomingDict.TryGetValue(motorIndex, out HomingInfo info);
            if (info == null)
                return;
            info?.Cancel?.Cancel();
        }

        private void ReportLastError(int motorIndex, [CallerMemberName] string callingMethod = "")
        {
            // The caller's member name is passed on explicitly, so the message names the method
            // that failed rather than ReportLastError.
            string error = GetLastError(motorIndex, callingMethod);
            // A text starting "Error code: 0, " comes from GetError returning 0 and is not
            // published.
            if (error.StartsWith("Error code: 0, "))
                return;

            HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(error, true));
        }

        private string GetLastError(int motorIndex, [CallerMemberName] string callingMethod = "")
        {
            return GetLastErrorByID(ID(motorIndex), callingMethod);
        }

        /// <summary>
        /// Builds text like "Error code: n, Error message: ... at Connect" from GetError and
        /// TranslateError; CallerMemberName fills in the calling method.
        /// </summary>
        private string GetLastErrorByID(int deviceID, [CallerMemberName] string callingMethod = "")
        {
            var errorCode = GCS2.GetError(deviceID);
            var strBuilder = new StringBuilder(1024);
            GCS2.TranslateError(errorCode, strBuilder, strBuilder.Capacity);
            return "Error code: " + errorCode + ", " + "Error message: " + strBuilder.ToString() + " at " + callingMethod; ;
        }

        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (alreadyDisposed)
                return;

            if (disposeManagedResourcesAlso)
            {
                // Set before the timer is disposed so callbacks already queued return without
                // touching the boards.
                ingoreTimer = true;
                PollBoardsTimer?.Dispose();
                // Waits up to 10 times 20 ms, 200 ms in all, for a running poll to finish before
                // the connections close.
                for (int a = 0; a < 10; a++)
                {
                    if (IsReadingValuesFromBoardNow == false)
                        break;

                    Thread.Sleep(20);
                }

                foreach (int id in BoardIdToPIID.Values)
                {
                    GCS2.CloseConnection(id);
                }
            }

            // Set whether or not managed resources were released, so later calls return at once
            // and base.Dispose runs only once.
            alreadyDisposed = true;
            base.Dispose(disposeManagedResourcesAlso);
        }

    }


    static class PIDelayLineExtensions
    {
        public static string Axis(this MotorAddress address)
        {
            // Socket 0 becomes axis "1", matching the axis strings built in Connect.
            return (address.Socket + 1).ToString();
        }
    }



}
