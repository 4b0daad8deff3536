/*
 * Drives Harpia V0 stepper motor boards over CAN, exposing them as logical motors through the base
 * motor service. Connect builds one board object per configured board, applies limit-switch ignore
 * and BEMF settings, writes initial positions, then starts a 50 ms timer. Each tick polls status,
 * position and limit switches for every motor, re-sends pending target moves, and publishes
 * changes through the base class subjects. Positions pass through a per-motor
 * MotorDirectionInverter in both directions, so callers see logical coordinates. Homing runs on a
 * background task through LeftSwitchHomer, which calls back into the ILeftSwitchHomerInputs
 * members; a hardware failure sets ingoreTimer, raises a critical error and marks every motor
 * unavailable.
 */
using EvmeVia.Hardware;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CanProviders;
using EvmeVia.Abstractions;

namespace Mint.Hardware.HarpiaV0
{
	internal partial class HarpiaV0MotorBoard : MotorBoardMotorsServiceBase, ILeftSwitchHomerInputs
	{
		/// <summary>
		/// Keyed by motor index and filled in Connect. Step is 1 only during the second stage of
		/// FirstLeftThenRight homing, which makes the homer callbacks mirror positions and read the
		/// right switch instead of the left.
		/// </summary>
		private Dictionary<int, CustomHomingState> CustomHomingStates { get; } = new Dictionary<int, CustomHomingState>();

		/// <summary>
		/// Returns the first entry in the dictionary's enumeration order, or null while Connect has
		/// not added any board.
		/// </summary>
		public BetterMotorBoardExt GetBoard()
		{
			if (Boards.Count == 0)
			{
				return null;
			}
			return Boards.First().Value;
		}

		private ICyvotraCanProvider CyvotraCan { get; }
		private ICyvotraCanSupplier CanHardware { get; }
		private HarpiaMotorBoardLogger Logger { get; }
		/// <summary>
		/// Keyed by the configured motor board index; every hardware call looks a board up through
		/// MotorAddress.Board, so all such calls depend on Connect having filled this.
		/// </summary>
		private Dictionary<int,BetterMotorBoardExt> Boards { get; } = new Dictionary<int, BetterMotorBoardExt>();
		int ReadMotorsEveryMs = 50;
		private System.Threading.Timer PollBoardsTimer;
		/// <summary>
		/// Re-entrancy guard for the timer callback: a tick that arrives while the previous read is
		/// still running returns at once instead of overlapping it.
		/// </summary>
		private bool IsReadingValuesFromBoardNow = false;
		/// <summary>
		/// Software state for each motor index in AddressDict, created in the constructor: the
		/// direction inverter, cached actual position, the target last accepted by the board and
		/// the requested target, plus cached speed values.
		/// </summary>
		Dictionary<int, HarpiaStupidMotorState> MotorStates = new Dictionary<int, HarpiaStupidMotorState>();
		private Dictionary<int, byte> MotorBoardIndexes = new Dictionary<int, byte>();

		/// <summary>
		/// Set by the first reported hardware failure and by Dispose. Once true, timer ticks return
		/// immediately, polling stops publishing, and later failures are not reported again.
		/// </summary>
		private bool ingoreTimer = false;
		private bool alreadyDisposed = false;

		public HarpiaV0MotorBoard(Mint.Configuration.HardwareConfiguration hardwareConfiguration, System.Collections.Generic.Dictionary<int, int> motorPositions, ICyvotraCanSupplier cyvotraCan)
			: base(hardwareConfiguration, motorPositions)
		{
			CanHardware = cyvotraCan;
			CyvotraCan = new UniversalCanProvider(cyvotraCan);
			// Failure messages from the board layer go to HandleMotorBoardFailure, which ends
			// polling and marks motors unavailable; warnings only go to the Serilog log.
			Logger = new HarpiaMotorBoardLogger((string d) => { HandleMotorBoardFailure(d); } , (string d) => { Serilog.Log.Warning(d); });
			foreach (var board in MotorBoardConfigurations)
				MotorBoardIndexes[board.Index] = (byte)board.Index;
			foreach(int motorIndex in AddressDict.Keys)
			{
				// First() throws if a motor in AddressDict has no matching entry in the
				// configuration, so construction fails for such a setup.
				MotorStates[motorIndex] = new HarpiaStupidMotorState()
				{
				  Inverter = new MotorDirectionInverter(hardwareConfiguration.Motors.First(d=> d.Index == motorIndex).ReverseDirection)
				  {
					  MaximumNumberOfSteps = MaximumNumberOfSteps,
					  RemapToHalfNegativeHalfPositive = true,
				  }
				};
            }
			
			// Created last because it receives this instance as its ILeftSwitchHomerInputs source.
			Homer = new LeftSwitchHomer(this);
		}

		/// <summary>
		/// Passes nulls to the base and leaves CyvotraCan, Logger and Homer unset and MotorStates
		/// empty.
		/// </summary>
		public HarpiaV0MotorBoard() : base(null, null)
		{
		}

		private int ApplyInversionComingFromBoard(int motorIndex, int position)
		{
			return MotorStates[motorIndex].Inverter.ApplyComingFromBoard(position);
		}

		private int ApplyInversionGoingToBoard(int motorIndex, int position)
		{
			return MotorStates[motorIndex].Inverter.ApplyGoingToBoard(position);
		}

		private void PollBoardsTimerCallback(object state)
		{
			// After a failure or Dispose, ticks do nothing.
			if (ingoreTimer)
				return;
			if (IsReadingValuesFromBoardNow)
				return;
			IsReadingValuesFromBoardNow = true;
			try
			{
				// Exceptions go to HandleUnmanagedFailure, which sets ingoreTimer, so one failing
				// read ends polling for good.
				ReadValuesFromBoardsAndNotify();
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(ReadValuesFromBoardsAndNotify));
			}
			// Cleared after the catch so the next tick can run even when this one failed.
			IsReadingValuesFromBoardNow = false;
		}

		/// <summary>
		/// Works in two phases. The per-board phase returns false at the first board that is not
		/// connected, leaving boards added before it in Boards. The per-motor phase is wrapped in a
		/// try that publishes a critical error and returns false. Only when both succeed does the
		/// polling timer start and each motor get reported as available.
		/// </summary>
		public override bool Connect()
		{
			// The index p is used on both MotorBoardConfigurations and
			// HardwareConfiguration.MotorBoards, which are the same list.
			for (int p = 0; p < HardwareConfiguration.MotorBoards.Count; p++)
			{
				byte boardIndex = (byte)MotorBoardConfigurations[p].Index;
				BetterMotorBoardExt board = new BetterMotorBoardExt(CanHardware, Logger);
				board.Initialize(448);
				if (!board.Connected)
				{
					HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Harpia motor board failed: ", true));
					return false;
				}
				Boards.Add(HardwareConfiguration.MotorBoards[p].Index, board);
				// FirstLeftThenRight motors start with both switches ignored; homing turns each
				// one on only while it is needed.
				List<Configuration.MotorConfiguration> velocityLeftMotors = HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == boardIndex && d.CustomHomingLogic == Configuration.MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight).ToList();
				foreach (var motor in velocityLeftMotors)
				{
					MotorAddress address = GetMotorAddress(motor.Index);
					Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, true);
					Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, true);
				}
				// TurnOnLeftSwitchForHomingOnly motors start with only the left switch ignored.
				List<Configuration.MotorConfiguration> velocityLeftMotors2 = HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == boardIndex && d.CustomHomingLogic == Configuration.MotorConfiguration.CustomHomingLogicEnum.TurnOnLeftSwitchForHomingOnly).ToList();
				foreach (var motor in velocityLeftMotors2)
				{
					MotorAddress address = GetMotorAddress(motor.Index);
					Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, true);
				}

				// The cast requires every motor of this board to be a HarpiaV0MotorConfiguration. Any
				// other type throws InvalidCastException here, outside the try below.
				foreach (Configuration.HarpiaV0MotorConfiguration motor in HardwareConfiguration.Motors.Where(d => d.MotorBoardIndex == boardIndex))
				{
					MotorAddress address = GetMotorAddress(motor.Index);
					Boards[address.Board].SetBemfCompensationParameters(address.Socket, motor.Int_Speed,
						motor.St_Slp,
						motor.Fn_Slp_Acc,
						motor.Fn_Slp_Dec);
						
				}

                Serilog.Log.Information("Connection to harpiav0 motor board " + board.SerialNumber + " successful.");
			}

            try
            {
                foreach (var item in AddressDict)
                {
                    // Example: MaximalPosition 10000 and a stored position of 12000 gives 0; a
                    // motor with no stored position also gets 0 because TryGetValue leaves the
                    // default.
                    Configuration.MotorConfiguration cfg = HardwareConfiguration.Motors.First(d => d.Index == item.Key);
                    SetMotorStepDivision(item.Key, cfg.StepDivision);
                    MotorAddress address = item.Value;
                    int initialPosition;
                    InitialMotorPositions.TryGetValue(item.Key, out initialPosition);
                    if (initialPosition < 0 || initialPosition > cfg.MaximalPosition)
                        initialPosition = 0;
                    SetPositionNoMovementInternal(item.Key, initialPosition);

                    //we use a different range than 0-42949595 so that we can express negative and positive motor positions
                    //100% is 4194175
                    Boards[address.Board].SetLimitswitchSwapping(address.Socket, MotorStates[item.Key].Inverter.Invert);
					//we don't have to convert to board's direction here as it was done in GetMotorActualPosition that we are using here
                    MotorStates[item.Key].SetAllPositions(GetMotorActualPosition(item.Key));

                    // Entries exist only after this loop, so starting homing before Connect fails
                    // on the dictionary lookup inside the homing task.
                    CustomHomingStates[item.Key] = new CustomHomingState() { CustomHomingLogic = cfg.CustomHomingLogic };
				}
			}
			catch (Exception e)
			{
				HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Harpia motor board initialization (step 2) failed: ", true, e));
				return false;
			}

			// Due time 0 makes the first poll run at once, then every ReadMotorsEveryMs.
			PollBoardsTimer = new System.Threading.Timer(PollBoardsTimerCallback, null, 0, ReadMotorsEveryMs);

			foreach (int motorIndex in AddressDict.Keys)
				MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motorIndex, true));

			return true;
		}

		protected override void Dispose(bool disposeManagedResourcesAlso)
		{
			// Repeated calls return here.
			if (alreadyDisposed)
				return;

			// Set before the timer is disposed so a tick already queued on the thread pool returns
			// without touching the boards.
			ingoreTimer = true;
			PollBoardsTimer?.Dispose();
			foreach (var boardIndex in MotorBoardIndexes.Values.ToList())
			{
				try
				{
					BetterMotorBoardExt board = null;
					Boards.TryGetValue(boardIndex, out board);
				}
				catch (Exception e)
				{
					Utils.exceptionLogger.logException(e);
				}
			}

			MotorBoardIndexes.Clear();
			alreadyDisposed = true;

			base.Dispose(disposeManagedResourcesAlso);
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		private List<Mint.Configuration.MotorBoardConfiguration> MotorBoardConfigurations
		{
			get
			{
				return HardwareConfiguration.MotorBoards;
			}
		}

		/// <summary>
		/// Reports only the first failure: a null exception or an already set ingoreTimer returns
		/// without publishing. The error is critical and names the failing method, and every motor
		/// is then reported unavailable.
		/// </summary>
		private void HandleUnmanagedFailure(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string methodName = null)
		{
			if (ex == null)
				return;
			if (ingoreTimer)
				return;
			ingoreTimer = true;
			HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Harpia hardware error when calling method " + methodName, isCritical: true, ex));
			foreach (int motorIndex in AddressDict.Keys)
				MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motorIndex, false));
		}

		/// <summary>
		/// Same handling as HandleUnmanagedFailure, but triggered by a message from the board
		/// logger instead of an exception.
		/// </summary>
		private void HandleMotorBoardFailure(string message)
		{
			if (ingoreTimer)
				return;
			ingoreTimer = true;
			HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Harpia motor board hardware error " + message, isCritical: true));
			foreach (int motorIndex in AddressDict.Keys)
				MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motorIndex, false));
		}

		/// <summary>
		/// For each motor: handles a pending target change, refreshes the cached position, then
		/// publishes position and both switch states. A re-sent GoTo counts as accepted unless the
		/// status right after it shows Moving without WantsToMove; in that case BoardTargetPos
		/// keeps its old value so a later tick tries again.
		/// </summary>
		private void ReadValuesFromBoardsAndNotify()
		{
			foreach (var motorIndex in AddressDict.Keys)
			{
				var internalState = MotorStates[motorIndex];
				var address = GetMotorAddress(motorIndex);
				var stati = Boards[address.Board].GetStepperStatus(address.Socket);
				bool isBusy = stati.Any(d => d == EvmeVia.Hardware.MotorState.MotorBusy);

				if (internalState.TargetPosNeedUpdate)
				{

					// A deferred stop set by SetMotorTargetPosition is still pending while the
					// motor runs and has not reached the board target; ShouldStartStopingNow
					// decides the tick on which the soft stop is sent.
					if (internalState.IsWatingForTimeToStop && internalState.ActualPosition != internalState.BoardTargetPos && isBusy)
					{
						if (internalState.ShouldStartStopingNow()) 
						{
							internalState.IsWatingForTimeToStop = false;
							//stop the motor
							Boards[address.Board].SoftStop(address.Socket);
						}
					}
					else if (!isBusy)
					{
						//this will fix the situation when we request the motor to move before the previous move was done
						SetMotorTargetPositionNoBusyCheck(motorIndex, internalState.RealTargerPos);
						var stati24 = Boards[address.Board].GetStepperStatus(address.Socket);
						bool pos = stati24.Any(d => d == EvmeVia.Hardware.MotorState.Moving)
							&&
							!stati24.Any(d => d == EvmeVia.Hardware.MotorState.WantsToMove);
						if (!pos)
							internalState.BoardTargetPos = internalState.RealTargerPos;
					}
				}

				//update position
				int pos1 = GetMotorActualPosition(motorIndex);
				// Position unchanged since the last tick while the board target differs from it
				// means the motor is standing still short of the target, so the requested target
				// is sent again.
				if(internalState.ActualPosition == pos1 && internalState.BoardTargetPos != internalState.ActualPosition)
				{
					//because the board doesn't want to move now
					SetMotorTargetPositionNoBusyCheck(motorIndex, internalState.RealTargerPos);
					var stati24 = Boards[address.Board].GetStepperStatus(address.Socket);
					bool pos = stati24.Any(d => d == EvmeVia.Hardware.MotorState.Moving)
						&&
						!stati24.Any(d => d == EvmeVia.Hardware.MotorState.WantsToMove);
					if (!pos)
						internalState.BoardTargetPos = internalState.RealTargerPos;
				}
				internalState.ActualPosition = pos1;

				// Returns rather than continues, so a failure during this loop skips the remaining
				// motors for this tick.
				if (ingoreTimer) //done manually, don't notify anyone
					return;
				// Positions are not published while the motor is homing; switch states still are.
				if(!IsMotorHomingDict[motorIndex].IsHoming)
					ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos1));

				Tuple<bool, bool> switches = GetSwitchesPressed(motorIndex);
				EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, switches.Item1));
				EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, switches.Item2));
			}
		}

		/// <summary>
		/// Returns 0 when the read fails.
		/// </summary>
		public override int GetMotorAcceleration(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			uint ret = 0;
			try
			{
				ret = Boards[address.Board].GetAcceleration(address.Socket);
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(GetMotorAcceleration));
			}

			return (int)ret;
		}

		/// <summary>
		/// When the read fails, the raw 0 still goes through the inverter, so the result is the
		/// inverter's mapping of 0, not necessarily 0.
		/// </summary>
		public override int GetMotorActualPosition(int motorIndex)
		{
			var address = GetMotorAddress(motorIndex);
			int retVal = 0;
			try
			{
				retVal = Boards[address.Board].GetCurrentPosition(address.Socket);
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(GetMotorActualPosition));
			}
			return ApplyInversionComingFromBoard(motorIndex, retVal);
		}

		/// <summary>
		/// Always throws NotSupportedException to the caller; the exception filter excludes that
		/// type, so HandleUnmanagedFailure is not called.
		/// </summary>
		public override int GetMotorCurrent(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
            uint ret = 0;
            try
            {
				throw new NotSupportedException();
			}
            catch (Exception ex) when (!(ex is NotSupportedException))
            {
                HandleUnmanagedFailure(ex, nameof(GetMotorCurrent));
            }

            return (int)ret;
		}

		/// <summary>
		/// Raw status bit 1 is the left switch and bit 0 the right; they are swapped when the
		/// inverter inverts. Example: status 2 gives (true, false), or (false, true) when inverted.
		/// A failed read gives 0, so both report not pressed.
		/// </summary>
		private Tuple<bool, bool> GetSwitchesPressed(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			int ret = 0;
			try
			{
				ret = Boards[address.Board].GetLimitswitchStatus(address.Socket);
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(GetSwitchesPressed));
			}

			var outp = Tuple.Create((ret & 0x2) == 0x2, (ret & 0x1) == 0x1);
			if (MotorStates[motorIndex].Inverter.Invert)
				return Tuple.Create(outp.Item2, outp.Item1);
			return outp;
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
			// Read from the cached CurrentSpeed rather than from the board; it is 0 until
			// SetMotorMaximalVelocity has run.
			return (int)MotorStates[motorIndex].CurrentSpeed;
		}

		public override int GetMotorMinimalVelocity(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			int value = 0;
			try
			{
				bool ignoreMinimumSpeedSettings;
				// The ignore flag returned by the board is discarded; 0 is returned when the read
				// fails.
				value = (int)Boards[address.Board].GetMinimumSpeed(address.Socket, out ignoreMinimumSpeedSettings);
			}
			catch (Exception exception)
			{
				HandleUnmanagedFailure(exception, nameof(GetMotorMinimalVelocity));
			}
			return value;
		}

		public override int GetMotorTargetPosition(int motorIndex)
		{
			// The requested logical target, which may not yet be what the board was last sent.
			return MotorStates[motorIndex].RealTargerPos;
        }

		public override int GetMotorStepDivision(int motorIndex)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Example: 8 gives 3, 16 gives 4.
		/// </summary>
		private int DivisionToPowerOfTwo(byte value)
		{
			return (int)Math.Round(Math.Log(value, 2));
		}

		/// <summary>
		/// Example: 3 gives 8.
		/// </summary>
		private byte PowerOfTwoToDivision(int value)
		{
			return (byte)(Math.Pow(2, value));
		}

		/// <summary>
		/// Acceleration and deceleration are always set to the same value; only the deceleration is
		/// cached in MotorStates.
		/// </summary>
		public override void SetMotorAcceleration(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				Boards[address.Board].SetAcceleration(address.Socket, value);
				Boards[address.Board].SetDeceleration(address.Socket, value);
				MotorStates[motorIndex].Deceleration = value;
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorAcceleration));
			}
		}

		/// <summary>
		/// Caps at 3000 and scales to 0-250. Example: 1500 gives floor(250 * 1500 / 3000) = 125 for
		/// the running and holding values, and 62 for the holding-speed value after integer
		/// division.
		/// </summary>
		public override void SetMotorCurrent(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			int maxCurrent = 3000;
			// rescale
			if (value > maxCurrent)
				value = maxCurrent;

			uint cur = (uint)Math.Floor(250 * (double)value / maxCurrent); //current is in milliamps
			uint holdingCurrent = cur;
			uint runningCurrent = cur;
			uint holdingCurrentSpeed = runningCurrent / 2;
			try
			{
				Boards[address.Board].SetVoltageCoefficients(address.Socket, holdingCurrentSpeed, runningCurrent, cur, holdingCurrent);
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorCurrent));
			}
		}

		/// <summary>
		/// Only acts when the motor is at rest at its requested target; otherwise it returns
		/// without a change. It replaces the inverter, updates limit-switch swapping, then rewrites
		/// the board position so the logical position stays the same under the new direction.
		/// </summary>
		public override void SetMotorReverseDirection(int motorIndex, bool reverse)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				HarpiaStupidMotorState internalState = MotorStates[motorIndex];
				if (internalState.ActualPosition != internalState.RealTargerPos)
					return;


                MotorStates[motorIndex].Inverter = new MotorDirectionInverter(reverse)
                {
                
                    MaximumNumberOfSteps = MaximumNumberOfSteps,
                    RemapToHalfNegativeHalfPositive = true,
                };
				Boards[address.Board].SetLimitswitchSwapping(address.Socket, MotorStates[motorIndex].Inverter.Invert);
				SetPositionNoMovementInternal(motorIndex, internalState.ActualPosition);
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorReverseDirection));
			}
		}

		public override void SetMotorMaximalVelocity(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				// Integer division: 6400 gives 100, and anything below 64 gives 0. The undivided
				// value is what gets cached.
				int speedvalue = value / 64;
				Boards[address.Board].SetMaximumSpeed(address.Socket, speedvalue);
				MotorStates[motorIndex].CurrentSpeed = value;
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorMaximalVelocity));
			}
		}

		/// <summary>
		/// No-op.
		/// </summary>
		public override void SetMotorMaximalPosition(int motorIndex, int value)
		{
		}

		public override void SetMotorMinimalVelocity(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				// The board receives the value plus 4096 with the flag set; the cache keeps the
				// value as given.
				Boards[address.Board].SetMinimumSpeed(address.Socket, value + 4096, true);
				MotorStates[motorIndex].MinSpeed = value;
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorMinimalVelocity));
			}
		}

		/// <summary>
		/// Compares the wanted logical direction with the board's current direction: 1 when
		/// BackwardShaftDirection is reported, otherwise -1, and 0 when WantsToMove is set. An idle
		/// motor gets the GoTo at once. A busy motor heading the same way is left running and the
		/// stop is deferred to polling; a busy motor heading the other way gets a soft stop now.
		/// RealTargerPos is always recorded, so polling can re-send it. Example: actual 1000,
		/// target 500, busy and no BackwardShaftDirection gives -1 == -1, so the stop is deferred.
		/// </summary>
		public override void SetMotorTargetPosition(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			HarpiaStupidMotorState internalState = MotorStates[motorIndex];

			try
			{
				int directionWanted = Math.Sign(value - internalState.ActualPosition);
				List<MotorState> stati = Boards[address.Board].GetStepperStatus(address.Socket);
				bool isBusy = stati.Any(d => d == EvmeVia.Hardware.MotorState.MotorBusy);

				int normalOrBackwards = stati.Any(d => d == EvmeVia.Hardware.MotorState.BackwardShaftDirection) ? 1 : -1;
				if (stati.Any(d => d == EvmeVia.Hardware.MotorState.WantsToMove))
				{
					normalOrBackwards = 0;
				}

				bool failedSet = false;
				if (!isBusy)
				{
					SetMotorTargetPositionNoBusyCheck(motorIndex, value);
					var stati2 = Boards[address.Board].GetStepperStatus(address.Socket);
					failedSet = stati2.Any(d => d == EvmeVia.Hardware.MotorState.Moving)
						&&
						!stati2.Any(d => d == EvmeVia.Hardware.MotorState.WantsToMove);
				}
				else
				{
					if (normalOrBackwards == directionWanted)
					{
						//we're still going in our direction, wait for the time to stop
						internalState.IsWatingForTimeToStop = true;
					}
					else
					{
						Boards[address.Board].SoftStop(address.Socket);
						//we have to stop now as we're going in the wrong direction
					}

				}
				internalState.RealTargerPos = value;
				if (failedSet)
					Serilog.Log.Debug("set motor target pos not performed");
				// BoardTargetPos advances only when the command went out on an idle motor and was
				// taken.
				if (!isBusy && !failedSet)
					internalState.BoardTargetPos = value;
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorTargetPosition));
			}
		}

		/// <summary>
		/// Converts both the target and the cached actual position to board coordinates. A gap of
		/// more than 5000 board steps gets an explicit direction; a smaller gap leaves the
		/// direction to the board. Example: from 10000 to 2000 the gap is 8000, so GoTo is sent
		/// with reverse true; from 10000 to 12000 the gap is 2000, so GoTo has no direction.
		/// </summary>
		private void SetMotorTargetPositionNoBusyCheck(int motorIndex, int value)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				int acpos = MotorStates[motorIndex].ActualPosition;
				int value2 = ApplyInversionGoingToBoard(motorIndex, value);
				int acpos2 = ApplyInversionGoingToBoard(motorIndex, acpos);

				bool needsDirection = Math.Abs(value2 - acpos2) > 5000;
				bool reverse = value2 < acpos2;
				if (needsDirection)
				{
					Serilog.Log.Debug("go to board pos: " + value2 + (reverse ? " reverse" : " forward") + ", previous position: " + acpos2);
					Boards[address.Board].GoTo(address.Socket, value2, reverse);
				}
				else
				{
					Serilog.Log.Debug("go to board pos: " + value2 + " undirectional");
					Boards[address.Board].GoTo(address.Socket, value2);
				}
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorTargetPositionNoBusyCheck));
			}
		}

		/// <summary>
		/// Stops each motor with silent failure. Stop errors are already swallowed inside
		/// StopMotor, so this catch only sees other exceptions; it then ends the loop, leaving
		/// later motors unstopped.
		/// </summary>
		public override void StopAllMotorsExceptFailure()
		{
			foreach (int motorIndex in AddressDict.Keys)
			{
				try
				{
					StopMotor(motorIndex, true);
				}
				catch (Exception)
				{
					//ignored
					return;
				}
			}
		}

		public override void StopMotor(int motorIndex)
		{
			StopMotor(motorIndex, silentFailure: false);
		}
		/// <summary>
		/// Cancels any homing first, then soft stops and waits. Afterwards it syncs every cached
		/// position to the position read back and publishes that value as both actual and target.
		/// If stopping fails it returns before the resync.
		/// </summary>
		private void StopMotor(int motorIndex, bool silentFailure)
		{
			StopMotorHoming(motorIndex);
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				SetSpeedZeroAndWaitTillStop(motorIndex);
			}
			catch (Exception ex)
			{
				if(!silentFailure)
					HandleUnmanagedFailure(ex, nameof(StopMotor));
				return;
			}

			int posnow = GetMotorActualPosition(motorIndex);
			MotorStates[motorIndex].SetAllPositions(posnow);
			ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, posnow));
			TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, posnow));
		}



		/// <summary>
		/// Sends a soft stop, then keeps reading the board speed without sleeping until it reads 0
		/// or 5 seconds pass. Exceptions from the board go to the caller.
		/// </summary>
		private void SetSpeedZeroAndWaitTillStop(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);

			Boards[address.Board].SoftStop(address.Socket);
			DateTime endU4 = DateTime.UtcNow;
			while (Boards[address.Board].GetCurrentSpeed(address.Socket) != 0)
			{
				TimeSpan delta = DateTime.UtcNow - endU4;
				if (delta.TotalSeconds > 5)
					break;
			}
		}

		private void SetMotorStepDivision(int motorIndex, int stepDivision)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			try
			{
				// The configured value is an exponent: 4 gives step mode 16.
				Boards[address.Board].SetStepMode(address.Socket, (uint)(Math.Pow(2, stepDivision)));
			}
			catch (Exception ex)
			{
				HandleUnmanagedFailure(ex, nameof(SetMotorStepDivision));
			}
		}


		#region harpiav1


		public override bool GetMotorIsHoming(int motorIndex)
		{
			return IsMotorHomingDict[motorIndex].IsHoming;
		}

		/// <summary>
		/// This method starts a background stepper motor homing procedure. If the motor is already homing, it does nothing. This method Stops the motor if it is running and it changes its configuration during the homing procedure.
		/// he method spawns exceptions on missuse. It means calling it without a hardware connection. 
		/// </summary>
		/// <param name="motorIndex"></param>
		/// <param name="zeroOffsetMicroStep"></param>
		/// <param name="MaxPositionInSteps"></param>
		/// <param name="maxMsForFullRangeTravel"></param>
		public override void StartHomingProcedure(int motorIndex, int zeroOffsetMicroStep, int MaxPositionInSteps, int maxMsForFullRangeTravel)
		{
			// A second call while homing returns here. IsHoming is set synchronously before the
			// task starts so concurrent callers see it.
			if (IsMotorHomingDict[motorIndex].IsHoming)
				return;

			IsMotorHomingDict[motorIndex].IsHoming = true;
			IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();
			// The rest runs on the thread pool; exceptions not caught inside reach
			// EndFaultedHoming through the OnlyOnFaulted continuation.
			Task.Run(async () =>
			{
				MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, true, null));

				MotorAddress address = GetMotorAddress(motorIndex);
				if (address == null)
				{
					Serilog.Log.Warning("Motor " + motorIndex + " not found!! Can't home");
					IsMotorHomingDict[motorIndex].IsHoming = false;
					MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure failed. Motor " + motorIndex + " not found.")));
					return;
				}

				// A cleared bit 0 means the left switch is ignored and a cleared bit 1 the right;
				// these are put back by Home_RestoreParameters on every exit path inside the loop.
				int switchEnable = (Boards[address.Board].GetLimitswitchEnable(address.Socket));
				Tuple<bool, bool> tempSwitchesIgnored = Tuple.Create((switchEnable & 0x1) == 0, (switchEnable & 0x2) == 0);
				int maxVelocityBeforeReset = GetMotorMaximalVelocity(motorIndex);
				int positionBeforeReset = GetMotorActualPosition(motorIndex);
				IsMotorHomingDict[motorIndex].NormalMaxSpeed = maxVelocityBeforeReset;
				// Example: a normal speed of 8000 gives a slow homing speed of 1000.
				IsMotorHomingDict[motorIndex].SmallMaxSpeed = maxVelocityBeforeReset / 8;

				int tries = CustomHomingStates[motorIndex].CustomHomingLogic.TriesCount();
				Configuration.MotorConfiguration.CustomHomingLogicEnum logic = CustomHomingStates[motorIndex].CustomHomingLogic;

				// Success and cancellation both reach the break below. A MotorHomingException
				// either ends homing when ShouldHomingFailNow says so, or starts the next try.
				for (int currentTry = 0; currentTry < tries; currentTry++)
				{
					try
					{
						//home
						bool isSingleSwitchHoming = !(logic == Configuration.MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight);
						// Single-switch logic hands the homer the position from before homing so
						// it can return there; FirstLeftThenRight passes null and returns later
						// through MoveToPositionBeforeResetIfApplicable.
						var latchedPositionDiff = await Homer.HomeAsync(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, zeroOffsetMicroStep, MaxPositionInSteps, maxMsForFullRangeTravel,
						(isSingleSwitchHoming ? positionBeforeReset : null));

						// Second stage: zero at the left switch, ignore left and enable right, and
						// set Step to 1 so the homer callbacks mirror positions and read the right
						// switch. Travel is limited to MaximumNumberOfSteps / 2 -
						// zeroOffsetMicroStep - 10; with an offset of 100 that is 2097087 - 110 =
						// 2096977.
						if (CustomHomingStates[motorIndex].CustomHomingLogic == Configuration.MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight)
						{
							//with two switches we now have to latch the second one
							Serilog.Log.Debug("first left then right step 2");
							//set actual position to 0
							SetPositionNoMovementInternal(motorIndex, 0);
							//set switches to ignore before moving
							Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, true);
							Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, false);

							CustomHomingStates[motorIndex].Step = 1;
							// Stage two gets its own token source; StopMotorHoming cancels
							// whichever source is current.
							IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();
							latchedPositionDiff = await Homer.HomeAsync(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, zeroOffsetMicroStep, MaximumNumberOfSteps / 2 - zeroOffsetMicroStep - 10, maxMsForFullRangeTravel);
							CustomHomingStates[motorIndex].Step = 0;

							SetPositionNoMovementInternal(motorIndex, 0);

							// Only the right switch is restored here; Home_RestoreParameters
							// restores both afterwards.
							Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, tempSwitchesIgnored.Item2);
							//Now move the stage to previous position (calculated before reset was started).
							await Homer.MoveToPositionBeforeResetIfApplicable(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, MaxPositionInSteps, positionBeforeReset, maxMsForFullRangeTravel);
						}

						Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);
						MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, "", latchedPositionDiff)));
					}
					catch (OperationCanceledException)
					{
						//when reset fails the angle value/adc must also be invalid as it depends on the begining
						FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
						// After a cancellation the position is reset to the zero offset before the
						// saved parameters are restored.
						Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);
						MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure cancelled.")));
					}
					catch (MotorHomingException e)
					{

						if (ShouldHomingFailNow(currentTry, logic))
						{
							//mark reset as failed
							string msg = "Reset procedure for motor " + motorIndex + " failed. Reason: " + e.Message;
							HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(msg, isCritical: false));
							FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
							Home_RestoreParameters(motorIndex, tempSwitchesIgnored.Item1, tempSwitchesIgnored.Item2, maxVelocityBeforeReset);
							MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, msg, 0)));

							return;
						}
						else
						{
							Serilog.Log.Debug("try home motor, retry: " + currentTry);
							continue;
						}
					}
					break;
				}
			}).ContinueWith(homing => EndFaultedHoming(homing, motorIndex), TaskContinuationOptions.OnlyOnFaulted);
		}
		/// <summary>
		/// Stops the motor, sets the logical position to zeroOffsetMicroStep, and publishes it as
		/// both target and actual.
		/// </summary>
		private void FailedHomingEnd(int motorIndex, int zeroOffsetMicroStep)
		{
			MotorAddress address = GetMotorAddress(motorIndex);
			StopMotor(motorIndex);
			SetPositionNoMovementInternal(motorIndex, zeroOffsetMicroStep);
			TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
			ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
		}
		/// <summary>
		/// Cancels the current homing token if there is one; motors without an entry are ignored.
		/// IsHoming is not cleared here.
		/// </summary>
		public override void StopMotorHoming(int motorIndex)
		{
			IsMotorHomingDict.TryGetValue(motorIndex, out HomingInfo v);
			if (v == null)
				return;
			v?.Cancel?.Cancel();
		}

		private bool GetIsEndSwitchLatched(int motorIndex)
		{
			return GetMotorIsLeftSwitchPressed(motorIndex);
		}

		/// <summary>
		/// Resets Step, stops the motor, restores the saved switch ignores and speed, then
		/// publishes the position. IsHoming is cleared last, so GetMotorIsHoming stays true until
		/// the parameters are back.
		/// </summary>
		private void Home_RestoreParameters(int motorIndex, bool ingoreLeftSwitch, bool ignoreRightSwitch, int maxVelocity)
		{
			CustomHomingStates[motorIndex].Step = 0;

			MotorAddress address = GetMotorAddress(motorIndex);
			StopMotor(motorIndex);

			Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, ingoreLeftSwitch);
			Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, ignoreRightSwitch);
			SetMotorMaximalVelocity(motorIndex, maxVelocity);
			int pos = GetMotorActualPosition(motorIndex);
			TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));
			ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, pos));
			IsMotorHomingDict[motorIndex].IsHoming = false;
		}

		#region ILeftSwitchHomerInputs

		private LeftSwitchHomer Homer { get; }
		/// <summary>
		/// Full board range, shared by every inverter and by the mirroring used in stage two of
		/// homing.
		/// </summary>
		private int MaximumNumberOfSteps
		{
			get { return 4194175; }
		}

		/// <summary>
		/// True only during stage two of FirstLeftThenRight homing.
		/// </summary>
		private bool IHomerShouldSwitchLeftToRight(int motorIndex)
		{
			return CustomHomingStates[motorIndex].Step == 1 && CustomHomingStates[motorIndex].CustomHomingLogic == Configuration.MotorConfiguration.CustomHomingLogicEnum.FirstLeftThenRight;
		}

		/// <summary>
		/// In stage two the homer's left switch is the physical right switch, so that one is
		/// enabled instead.
		/// </summary>
		void ILeftSwitchHomerInputs.SetLeftSwitchNoIgnore(int motorIndex)
		{
			MotorAddress address = GetMotorAddress(motorIndex);

			if (IHomerShouldSwitchLeftToRight(motorIndex))
			{
				Boards[address.Board].SetRightLimitSwitchIgnore(address.Socket, false);
			}
			else
			{
				Boards[address.Board].SetLeftLimitSwitchIgnore(address.Socket, false);
			}
		}

		/// <summary>
		/// Example: 1000 becomes 4193175. Mirroring is its own inverse, so the same method serves
		/// both reads and writes.
		/// </summary>
		private int InvertPositionForHomerIfNeeded(int motorIndex, int pos)
		{
			if (IHomerShouldSwitchLeftToRight(motorIndex))
			{
				return MaximumNumberOfSteps - pos;
			}
			else
			{
				return pos;
			}
		}
		int ILeftSwitchHomerInputs.GetActualPosition(int motorIndex)
		{
			int pos = GetMotorActualPosition(motorIndex);
			return InvertPositionForHomerIfNeeded(motorIndex, pos);
		}

		/// <summary>
		/// Also publishes both switch states, so subscribers see switch changes during homing even
		/// though position updates are suppressed.
		/// </summary>
		bool ILeftSwitchHomerInputs.GetIsLeftSwitchPressed(int motorIndex)
		{
			var rets = GetSwitchesPressed(motorIndex);
			EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, rets.Item1));
			EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, rets.Item2));
			if (IHomerShouldSwitchLeftToRight(motorIndex))
				return rets.Item2;

			return rets.Item1;
		}

		/// <summary>
		/// Uses the slow speed saved when homing started.
		/// </summary>
		void ILeftSwitchHomerInputs.SetLowSpeed(int motorIndex)
		{
			SetMotorMaximalVelocity(motorIndex, IsMotorHomingDict[motorIndex].SmallMaxSpeed);
		}

		void ILeftSwitchHomerInputs.SetNormalSpeed(int motorIndex)
		{
			SetMotorMaximalVelocity(motorIndex, IsMotorHomingDict[motorIndex].NormalMaxSpeed);
		}

		

		/// <summary>
		/// Blocking. It first polls status up to 100 times, 100 ms apart (about 10 s), for
		/// MotorBusy to clear, and carries on if it never does. It then checks the read-back
		/// logical position up to 300 times, 30 ms apart, rewriting the board position on
		/// iterations 0, 10, 20 and so on. The cache is updated only on a match; a failure is only
		/// logged.
		/// </summary>
		private void SetPositionNoMovementInternal(int motorIndex, int position)
		{
			MotorAddress address = GetMotorAddress(motorIndex);

			int targetPos = position;
			int updatePos = ApplyInversionGoingToBoard(motorIndex,targetPos);
			bool success = false;
			bool isBeingSet = true;
			int i = 0;
			List<MotorState> stat = null;
			for (i = 0; i < 100; i++)
			{
				stat = Boards[address.Board].GetStepperStatus(address.Socket);
				isBeingSet = stat.Any(d => d == MotorState.MotorBusy);
				Thread.Sleep(100);
				if (!isBeingSet)
					break;
			}

			
			if (isBeingSet)
			{
				Serilog.Log.Debug("harpia SetPositionNoMovementInternal still busy");
			}
			int j = 0;
			for (j = 0; j < 300; j++)
			{

                if (j % 10 == 0) //proper handling is on firmware level but seems to sometimes fail, ugly fix for Harpia
				{
					Boards[address.Board].SetCurrentPosition(address.Socket, updatePos);
				}
				// Compared in logical coordinates, because GetMotorActualPosition applies the
				// inverter.
				if (GetMotorActualPosition(motorIndex) == targetPos)
				{
					success = true;
					break;
				}
				Thread.Sleep(30);
			}

			if (!success)
			{
				Serilog.Log.Debug("harpia SetPositionNoMovementInternal failed. iterations: " + j + " ok? " + success + " target pos was: " + updatePos + " preit: " + i + " state " + string.Join(",",stat.Select(d=>d.ToString()).ToArray()));
			}
			else
			{
				MotorStates[motorIndex].SetAllPositions(position);
			}
		}
        void ILeftSwitchHomerInputs.SetPositionNoMovement(int motorIndex, int position)
        {
			// Mirrored during stage two before being written.
			int posToSet = InvertPositionForHomerIfNeeded(motorIndex, position);
			SetPositionNoMovementInternal(motorIndex, posToSet);
        }

		/// <summary>
		/// No-op.
		/// </summary>
		void ILeftSwitchHomerInputs.SetLatchingOn(int motorIndex)
		{
		}

		void ILeftSwitchHomerInputs.StartMovingToPosition(int motorIndex, int position)
		{
			int posToSet = InvertPositionForHomerIfNeeded(motorIndex, position);
			// Goes through SetMotorTargetPosition, so its busy and direction handling applies to
			// homer moves too.
			SetMotorTargetPosition(motorIndex, posToSet);
		}

		/// <summary>
		/// Always null.
		/// </summary>
		int? ILeftSwitchHomerInputs.GetLatchedPosition(int motorIndex) { return null; }

		bool ILeftSwitchHomerInputs.GetIsEndSwitchLatched(int motorIndex)
		{
			// Goes through the interface method, so the result follows the stage-two switch swap
			// and switch events are published.
			return ((ILeftSwitchHomerInputs)this).GetIsLeftSwitchPressed(motorIndex);
		}


		#endregion


		#endregion

		#region conversion
        #region to physical units
        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional)
		{
			// Board units are passed through unchanged as physical units.
			return acceleration;
		}

		public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object additional)
		{
			return speed;
		}
        #endregion
        #region to board units
		public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional)
		{
			// The cast truncates toward zero: 12.9 gives 12.
			return (int)acceleration;
		}
		public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional)
		{
			return (int)speed;
		}
        #endregion
        #endregion
    }
}
