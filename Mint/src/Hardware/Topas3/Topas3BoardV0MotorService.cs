/*
 * Drives motors on Topas3 motor boards through Topas3UnmanagedCalls and turns return codes and
 * readings into the base class's change and error notifications. Connect writes one INI file per
 * board, opens each board, seeds every motor's position and division settings, then starts a 50 ms
 * timer whose callback publishes positions and end-switch states for every motor. Every unmanaged
 * call funnels its uint result into HandleUnmanagedFailure, where 0 means success and anything
 * else raises a hardware error and marks all motors unavailable. Homing runs on a background task
 * through LeftSwitchHomer, which calls back into this class through ILeftSwitchHomerInputs.
 * Dispose sets ingoreTimer first, which silences both polling and error reporting before the
 * boards are closed.
 */
#region

using EvmeVia.Hardware.Topas3Board;
using Mint.Configuration;
using Mint.Services;
using PropertyChanged;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Utils;

#endregion

namespace Mint.Hardware.Topas3 {
  /// <summary>
  /// Besides single-motor control, it reports per-socket module state for each board section and
  /// supplies the switch, position and latch primitives the homer needs.
  /// </summary>
  class Topas3BoardV0MotorService : MotorBoardMotorsServiceBase, INotifyPropertyChanged, ILeftSwitchHomerInputs, ICanGetTopas3ModulesState {
    /// <summary>
    /// Created only by a successful Connect, so it stays null after a failed connect and Dispose
    /// has to null-check it.
    /// </summary>
    private Timer PollBoardsTimer;
    /// <summary>
    /// Set while a poll is running so that a timer tick arriving before the previous read finishes
    /// is skipped rather than run alongside it.
    /// </summary>
    private bool IsReadingValuesFromBoardNow;


    /// <summary>
    /// Makes one raw state call per board section and then asks the extractor for one state per
    /// configured socket from that section's two switch masks.
    /// </summary>
    public List<Topas3MotorModuleState> GetMotorModulesStatus() {
      var ret = new List<Topas3MotorModuleState>();

      // Extension motors are left out; the key combines board and section, so board 1, section 3
      // becomes 1003, which stays unique as long as section is below 1000.
      var groups = HardwareConfiguration.Motors
                                        .Where(d => !MotorHelper.IsExtensionMotor((byte)d.SectionIndex))
                                        .GroupBy(x => x.MotorBoardIndex * 1000 + x.SectionIndex).ToList();

      foreach (var group in groups) {
        // The group size, meaning the number of configured motors in the section, goes to the
        // extractor along with the socket.
        var num = group.Count();
        var first = group.First();
        var board = (byte)first.MotorBoardIndex;
        var section = (byte)first.SectionIndex;

        ulong liftLowSwitchMask = 0;
        ulong liftHighSwitchMask = 0;
        var ret2 = Topas3UnmanagedCalls.GetMotorSectionStateRaw(board, section, ref liftLowSwitchMask, ref liftHighSwitchMask);
        // A failure is reported, but the loop still goes on and extracts states from whatever the
        // masks hold, which is 0 if the call never set them.
        HandleUnmanagedFailure(ret2);

        foreach (var motorConfiguration in group) {
          // The extractor takes the high mask before the low mask, which is the reverse of the
          // order GetMotorSectionStateRaw returns them in.
          var motorModuleState = Topas3BoardModulesStateExtractor.GetModuleState(num, (byte)motorConfiguration.Socket, liftHighSwitchMask, liftLowSwitchMask);
          motorModuleState.Index = motorConfiguration.Index;
          motorModuleState.Address = new MotorAddress(board, section, (byte)motorConfiguration.Socket);
          ret.Add(motorModuleState);
        }
      }

      // Sorted by full address, so the result does not depend on the order that grouping produced.
      ret = ret.OrderBy(x => x.Address.Board)
               .ThenBy(x => x.Address.Section)
               .ThenBy(x => x.Address.Socket).ToList();

      return ret;
    }

    /// <summary>
    /// Poll period of the timer started in Connect.
    /// </summary>
    private int ReadMotorsEveryMs = 50;
    /// <summary>
    /// Maps each board's configured index to itself as a byte; Dispose closes one device per entry.
    /// </summary>
    private Dictionary<int, byte> MotorBoardIndexes = new Dictionary<int, byte>();
    /// <summary>
    /// The last target accepted by a board, or the position read back after a stop or connect;
    /// GetMotorTargetPosition returns this cached value instead of asking the board.
    /// </summary>
    private Dictionary<int, int> TargetPositions = new Dictionary<int, int>();

    public Topas3BoardV0MotorService(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions) :base(hardwareConfiguration, motorPositions) {

      // Runs before any board is opened, so only configuration is read here.
      foreach (var motorConfiguration in MotorBoardConfigurations)
        MotorBoardIndexes[motorConfiguration.Index] = (byte)motorConfiguration.Index;

      // Seeding 0 for every motor in AddressDict lets GetMotorTargetPosition answer before Connect
      // has run.
      foreach (var key in AddressDict.Keys) {
        TargetPositions[key] = 0;
      }

      // The homer receives this instance as its ILeftSwitchHomerInputs, so every homing step goes
      // back through the methods below.
      Homer = new LeftSwitchHomer(this);
    }

    /// <summary>
    /// Passes null for both arguments and skips all of the setup above, so TargetPositions and
    /// MotorBoardIndexes are empty and Homer is null.
    /// </summary>
    public Topas3BoardV0MotorService() : base(null, null) {
    }

    /// <summary>
    /// this is equal to HardwareConfiguration.MotorBoards.
    /// </summary>
    private List<MotorBoardConfiguration> MotorBoardConfigurations => HardwareConfiguration.MotorBoards;

    /// <summary>
    /// Runs on a timer thread; after Dispose sets ingoreTimer, every later tick returns at once.
    /// </summary>
    private void PollBoardsTimerCallback(object state) {
      if (ingoreTimer)
        return;

      if (IsReadingValuesFromBoardNow)
        return;

      IsReadingValuesFromBoardNow = true;
      ReadValuesFromBoardsAndNotify();
      IsReadingValuesFromBoardNow = false;
    }

    public override bool Connect() {

      // Files come back in board order, so iniFiles[i] belongs to MotorBoardConfigurations[i].
      var iniFiles = WriteTopasIniFiles();
      var ret = new List<uint>();

      for (var i = 0; i < iniFiles.Count; i++) {
        var board = (byte)MotorBoardConfigurations[i].Index;

        var ret2 = Topas3UnmanagedCalls.OpenDevice(board, iniFiles[i]);

        // A non-zero open result gets exactly one retry, with a close first; the retry's result is
        // the one recorded.
        if (ret2 != 0) {
          Topas3UnmanagedCalls.CloseDevice(board);
          ret2 = Topas3UnmanagedCalls.OpenDevice(board, iniFiles[i]);
        }

        ret.Add(ret2);

        if (ret2 == 0) {
          // The shutter is opened only on boards that opened successfully.
          Topas3UnmanagedCalls.OpenShutter(board, true);
        }

        Log.Information("Topas3 connection to board index {index} result: {result}",
                      board,
                        Topas3UnmanagedCalls.ErrorCodeToMessage(ret.Last()));
      }

      // Codes are unsigned, so a sum of 0 means every board returned 0; if even one board fails,
      // no motor is initialised and no polling starts.
      if (ret.Sum(x => x) == 0) {
        foreach (var kvp in AddressDict) {
          var item = kvp.Value;
          // The as-cast gives null for a motor configuration of another type, and the property
          // reads below would then throw.
          var motorConfig = HardwareConfiguration.Motors.First(d => d.Index == kvp.Key) as Topas3MotorConfiguration;

          // A motor with no stored position keeps the default 0; an out-of-range value also
          // becomes 0, so with MaximalPosition 50000 a stored 60000 starts at 0.
          InitialMotorPositions.TryGetValue(kvp.Key, out var initialPosition);
          if (initialPosition < 0 || initialPosition > motorConfig.MaximalPosition)
            initialPosition = 0;

          Topas3UnmanagedCalls.SetMotorPosition(item.Board,
                                                item.GetIndex(),
                                                (uint)initialPosition);
          // Step division is written as given, while ramp and pulse division are turned into 2 to
          // the power of the configured value before being written.
          SetMotorStepDivision(kvp.Key, motorConfig.StepDivision);
          SetMotorRampDivision(kvp.Key, motorConfig.RampDivision);
          SetMotorPulseDivision(kvp.Key, motorConfig.PulseDivision);

          // Reading back the board's position keeps the cached target in line with where the motor
          // really is before polling begins.
          TargetPositions[kvp.Key] = GetMotorActualPosition(kvp.Key);
        }

        // A due time of 0 makes the first poll run at once, and after that every
        // ReadMotorsEveryMs.
        PollBoardsTimer = new Timer(PollBoardsTimerCallback, null, 0, ReadMotorsEveryMs);

        foreach (var key in AddressDict.Keys)
          MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key, true));
        
        return true;
      } else {
        // Gives one message per board, in board order, including those that succeeded.
        HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 Hardware connection failed. Errors while connecting to board(s): " + string.Join(", ", ret.Select(Topas3UnmanagedCalls.ErrorCodeToMessage))));
        return false;
      }
    }

    /// <summary>
    /// Writes one INI file per configured board into a Topas3IniFiles folder under the application
    /// temp folder and overwrites any earlier file with the same name.
    /// </summary>
    private List<string> WriteTopasIniFiles() {
      var ret = new List<string>();

      var tempFolder = Path.Combine(ApplicationFolders.TempFolder, "Topas3IniFiles");
      Directory.CreateDirectory(tempFolder);

      for (var i = 0; i < MotorBoardConfigurations.Count; i++) {
        // Each board's file is built from that board's configuration together with every motor
        // whose hardware type is Topas3_V0, whatever board that motor is on.
        var iniGenerator = new Topas3BoardIniFileGenerator();
        var motorConfigs = new List<Topas3MotorConfiguration>();

        foreach (var motorConfiguration in HardwareConfiguration.Motors.Where(x => x.HardwareType == MotorsHardwareType.Topas3_V0)) {
          motorConfigs.Add((Topas3MotorConfiguration)motorConfiguration);
        }

        var iniFileContents = iniGenerator.GenerateINIFileContents(MotorBoardConfigurations[i],
                                                                   motorConfigs);
        // The file name is the board's Address, so two boards sharing an address would write to
        // the same file.
        var filename = Path.Combine(tempFolder, MotorBoardConfigurations[i].Address + ".ini");

        File.WriteAllText(filename, iniFileContents);
        ret.Add(filename);
      }

      return ret;
    }

    /// <summary>
    /// Set once disposal starts; it stops the poll callback, the publishing of positions by the
    /// read loop, and all error reporting in HandleUnmanagedFailure.
    /// </summary>
    bool ingoreTimer;
    /// <summary>
    /// Makes a second Dispose do nothing.
    /// </summary>
    bool alreadyDisposed;
    protected override void Dispose(bool disposeManagedResourcesAlso) {
      if (alreadyDisposed)
        return;

      if (disposeManagedResourcesAlso) {
        // Set before the timer is disposed, so a callback that is already running stops publishing
        // and reports no failures from boards that are being closed.
        ingoreTimer = true;
        PollBoardsTimer?.Dispose();

        foreach (var board in MotorBoardIndexes.Values) {
          try {
            // Each close is wrapped so that an exception on one board is logged and the rest are
            // still closed.
            Topas3UnmanagedCalls.CloseDevice(board);
          } catch (Exception e) {
            Utils.exceptionLogger.logException(e);
          }
        }

        MotorBoardIndexes.Clear();
      }

      alreadyDisposed = true;
      base.Dispose(disposeManagedResourcesAlso);
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged with the calling member's name when no name is given.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null) {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

    #region Topas3 implementation

    /// <summary>
    /// A code of 0 means success. methodName defaults to the caller's member name; callers inside
    /// the homing lambda or calling more than one native function pass the native call's name
    /// instead.
    /// </summary>
    private void HandleUnmanagedFailure(uint errorCode, [CallerMemberName] string methodName = null) {
      if (errorCode == 0 || ingoreTimer)
        return;

      HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 hardware error when calling method " + methodName
                                                          + ", description: " + Topas3UnmanagedCalls.ErrorCodeToMessage(errorCode)));

      // A single failing call marks every motor unavailable, not just the one that was addressed.
      foreach (var key in AddressDict.Keys)
        MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key, false));
    }

    /// <summary>
    /// For each motor it publishes the position, unless that motor is homing, and then both
    /// end-switch states; these are separate native calls per motor on every tick.
    /// </summary>
    private void ReadValuesFromBoardsAndNotify() {
      foreach (var key in AddressDict.Keys) {
        // While homing, the homer owns the position readings, so the poll leaves position events
        // to the homing flow.
        if (!IsMotorHomingDict[key].IsHoming) {
          var position = GetMotorActualPosition(key);
          // If disposal began during the read, the method stops before it publishes anything else.
          if (ingoreTimer)
            return;

          ActualPositionChangedSub.OnNext(new PositionChangedArgs(key, position));
        }

        var (leftSwitch, rightSwitch) = GetSwitchesPressed(key);
        EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(key, MotorSwitch.Left, leftSwitch));
        EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(key, MotorSwitch.Right, rightSwitch));

        // Both switches at once is treated as a board fault and is reported again on every tick
        // for as long as it lasts.
        if (leftSwitch && rightSwitch) {
          HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs("Topas3 hardware error. Motor control board is "
                                                              + "malfunctioning (motor " + key + ")."));
          foreach (var key2 in AddressDict.Keys)
            MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(key2, false));
        }
      }
    }


    #region SetParametersMethods

    /// <summary>
    /// Holds the three values that GetSpeedParams and SetSpeedParams exchange together; the board
    /// has no separate setter for each one.
    /// </summary>
    struct SpeedParameters {
      public ushort MinVelocity;
      public ushort MaxVelocity;
      public ushort Acceleration;
    }

    /// <summary>
    /// If the call fails, any field it did not fill stays 0.
    /// </summary>
    private SpeedParameters GetSpeedParameters(int motorIndex) {
      var address = GetMotorAddress(motorIndex);
      var ret = new SpeedParameters();
      uint ret2 = 0;

      ret2 = Topas3UnmanagedCalls.GetSpeedParams(address.Board,
                                                  address.GetIndex(),
                                                  ref ret.MinVelocity,
                                                  ref ret.MaxVelocity,
                                                  ref ret.Acceleration);
      HandleUnmanagedFailure(ret2);

      return ret;
    }

    /// <summary>
    /// Returns true only for a 0 result; failures are also reported through HandleUnmanagedFailure.
    /// </summary>
    private bool SetSpeedParameters(int motorIndex, SpeedParameters parameters) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetSpeedParams(address.Board,
                                           address.GetIndex(),
                                           parameters.MinVelocity,
                                           parameters.MaxVelocity,
                                           parameters.Acceleration);
      HandleUnmanagedFailure(ret);

      return ret == 0;
    }

    public override int GetMotorAcceleration(int motorIndex) {
      return GetSpeedParameters(motorIndex).Acceleration;
    }

    /// <summary>
    /// Returns 0 when the call throws or fails before writing pos; an exception is reported with
    /// the pseudo code so that the motors get marked unavailable the same way a non-zero result
    /// does.
    /// </summary>
    public override int GetMotorActualPosition(int motorIndex) {
      var address = GetMotorAddress(motorIndex);
      uint pos = 0;
      uint ret2 = 0;

      try {
        ret2 = Topas3UnmanagedCalls.GetMotorPosition(address.Board,
                                                      address.GetIndex(),
                                                      ref pos);
      } catch (Exception e) {
        Utils.exceptionLogger.logException(e);
        HandleUnmanagedFailure(Topas3UnmanagedCalls.UnManagedExceptionPseudoCode);

        return (int)pos;
      }

      HandleUnmanagedFailure(ret2);

      return (int)pos;
    }

    /// <summary>
    /// The board reports a double, and the cast truncates toward zero, so 1.9 becomes 1.
    /// </summary>
    public override int GetMotorCurrent(int motorIndex) {
      var address = GetMotorAddress(motorIndex);
      double current = 0;
      uint ret = 0;

      ret = Topas3UnmanagedCalls.GetMotorCurrent(address.Board,
                                                  address.GetIndex(),
                                                  ref current);
      HandleUnmanagedFailure(ret);

      return (int)current;
    }

    /// <summary>
    /// Every non-zero byte counts as pressed; after an exception, switches the call did not set
    /// read as released.
    /// </summary>
    private Tuple<bool, bool> GetSwitchesPressed(int motorIndex) {
      var address = GetMotorAddress(motorIndex);
      byte leftSwitch = 0;
      byte rightSwitch = 0;
      var tmpIndex = address.GetIndex();
      uint ret = 0;

      try {
        ret = Topas3UnmanagedCalls.GetReferenceSwitchStatus(address.Board,
                                                             tmpIndex,
                                                             ref leftSwitch,
                                                             ref rightSwitch);
      } catch (Exception e) {
        Utils.exceptionLogger.logException(e);
        HandleUnmanagedFailure(Topas3UnmanagedCalls.UnManagedExceptionPseudoCode);

        return new Tuple<bool, bool>(leftSwitch != 0, rightSwitch != 0);
      }

      HandleUnmanagedFailure(ret);

      return new Tuple<bool, bool>(leftSwitch != 0, rightSwitch != 0);
    }

    public override bool GetMotorIsLeftSwitchPressed(int motorIndex) {
      return GetSwitchesPressed(motorIndex).Item1;
    }

    public override bool GetMotorIsRightSwitchPressed(int motorIndex) {
      return GetSwitchesPressed(motorIndex).Item2;
    }

    public override int GetMotorMaximalVelocity(int motorIndex) {
      return GetSpeedParameters(motorIndex).MaxVelocity;
    }

    public override int GetMotorMinimalVelocity(int motorIndex) {
      return GetSpeedParameters(motorIndex).MinVelocity;
    }

    /// <summary>
    /// Returns the cached target and never asks the board; an index that was never seeded throws
    /// KeyNotFoundException.
    /// </summary>
    public override int GetMotorTargetPosition(int motorIndex) {
      return TargetPositions[motorIndex];
    }

    /// <summary>
    /// Returns the raw divisor byte, the same form SetMotorStepDivision writes, and 0 when the call
    /// fails.
    /// </summary>
    public override int GetMotorStepDivision(int motorIndex) {
      byte divisor = 0;
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.GetStepDiv(address.Board, address.GetIndex(), ref divisor);
      HandleUnmanagedFailure(ret);

      if (ret == 0)
        return divisor;

      return 0;
    }

    /// <summary>
    /// Rounded base-2 logarithm, so 8 gives 3 and 6 gives 3 (log2 of 6 is about 2.58).
    /// </summary>
    private int DivisionToPowerOfTwo(byte value) =>
      (int)Math.Round(Math.Log(value, 2));

    /// <summary>
    /// The inverse: 3 gives 8; the byte result holds exponents from 0 to 7.
    /// </summary>
    private byte PowerOfTwoToDivision(int value) =>
      (byte)Math.Pow(2, value);

    /// <summary>
    /// A read-modify-write, so the other two speed values are kept; each speed setter makes two
    /// native calls.
    /// </summary>
    public override void SetMotorAcceleration(int motorIndex, int value) {
      var parameters = GetSpeedParameters(motorIndex);
      parameters.Acceleration = (ushort)value;
      SetSpeedParameters(motorIndex, parameters);
    }

    public override void SetMotorCurrent(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetMotorCurrent(address.Board, address.GetIndex(), value);
      HandleUnmanagedFailure(ret);
    }

    public override void SetMotorMaximalVelocity(int motorIndex, int value) {
      var parameters = GetSpeedParameters(motorIndex);
      parameters.MaxVelocity = (ushort)value;
      SetSpeedParameters(motorIndex, parameters);
    }

    /// <summary>
    /// The range always starts at 0, with value as the upper bound.
    /// </summary>
    public override void SetMotorMaximalPosition(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetMotorPositionsRange(address.Board, address.GetIndex(), 0, (uint)value);
      HandleUnmanagedFailure(ret);
    }

    public override void SetMotorMinimalVelocity(int motorIndex, int value) {
      var parameters = GetSpeedParameters(motorIndex);
      parameters.MinVelocity = (ushort)value;
      SetSpeedParameters(motorIndex, parameters);
    }

    private void SetMotorPulseDivision(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      var div = PowerOfTwoToDivision(value);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetPulseDiv(address.Board, address.GetIndex(), div);
      HandleUnmanagedFailure(ret);
    }

    private void SetMotorRampDivision(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      var div = PowerOfTwoToDivision(value);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetRampDiv(address.Board, address.GetIndex(), div);
      HandleUnmanagedFailure(ret);
    }

    /// <summary>
    /// The cached target is updated only when the board accepts the motion, so a rejected move
    /// keeps the previous target.
    /// </summary>
    public override void SetMotorTargetPosition(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      var index = address.GetIndex();
      uint ret = 0;

      ret = Topas3UnmanagedCalls.StartMotorMotion(address.Board, index, (uint)value);
      if (ret == 0)
        TargetPositions[motorIndex] = value;

      HandleUnmanagedFailure(ret);
    }

    /// <summary>
    /// Each native result is ignored, and the empty catch swallows every exception, so a failing
    /// motor does not stop the others from being stopped.
    /// </summary>
    public override void StopAllMotorsExceptFailure() {
      foreach (var key in AddressDict.Keys) {
        try {

          StopMotorHoming(key);
          var address = GetMotorAddress(key);
          Topas3UnmanagedCalls.StopMotor(address.Board, address.GetIndex());

        } catch { }  //if false, then the program has probably failed, but anyway, we should not overwrite the exception, which caused the shutdown.

      }
    }

    /// <summary>
    /// Homing is cancelled first so the homer does not restart motion after this stop.
    /// </summary>
    public override void StopMotor(int motorIndex) {
      StopMotorHoming(motorIndex);
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.StopMotor(address.Board, address.GetIndex());
      HandleUnmanagedFailure(ret);

      // Refreshes the board's positions before the read below, so the position published is where
      // the motor stopped.
      ret = Topas3UnmanagedCalls.UpdateMotorsPositions(address.Board);
      HandleUnmanagedFailure(ret, "UpdateMotorsPositions");

      var actualPosition = GetMotorActualPosition(motorIndex);
      // Target is set equal to actual so that a stopped motor does not look like it still has a
      // move pending.
      TargetPositions[motorIndex] = actualPosition;
      ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPosition));
      TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPosition));
    }

    public override void SetMotorReverseDirection(int motorIndex, bool reverseDirection) {
      //not supported on this hardware.
    }

    #endregion

    public void SetMotorStepDivision(int motorIndex, int value) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetStepDiv(address.Board, address.GetIndex(), (byte)value);
      HandleUnmanagedFailure(ret);
    }

    /// <summary>
    /// Reads the shared flag that the poll loop also checks, not the board.
    /// </summary>
    public override bool GetMotorIsHoming(int motorIndex) {
      return IsMotorHomingDict[motorIndex].IsHoming;
    }

    /// <summary>
    /// Returns at once if that motor is already homing. Otherwise it sets the flag and a new
    /// cancellation source on the calling thread before the task starts, so a second call made
    /// right away is refused.
    /// </summary>
    public override void StartHomingProcedure(int motorIndex, int zeroOffsetMicroStep, int MaxPositionInSteps, int maxMsForFullRangeTravel) {
      if (IsMotorHomingDict[motorIndex].IsHoming)
        return;

      IsMotorHomingDict[motorIndex].IsHoming = true;
      IsMotorHomingDict[motorIndex].Cancel = new CancellationTokenSource();

      Task.Run(async () => {
        MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, true, null));

        var address = GetMotorAddress(motorIndex);
        // Checked inside the task, so this path clears the flag and emits its own failure result
        // itself.
        if (address == null) {
          Log.Warning("Motor " + motorIndex.ToString() + " not found! Can't be reset.");
          IsMotorHomingDict[motorIndex].IsHoming = false;
          MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure failed. Motor " + motorIndex.ToString() + " not found.", 0)));
          return;
        }


        // The ignore flag, position and maximal velocity are captured before homing so the finally
        // block can put them back.
        byte leftSwitchIgnoreBeforeReset = 0;
        uint ret = 0;

        ret = Topas3UnmanagedCalls.GetLeftSwitchIgnoreFlag(address.Board,
                                                             address.GetIndex(),
                                                             ref leftSwitchIgnoreBeforeReset);
        HandleUnmanagedFailure(ret, "GetLeftSwitchIgnoreFlag");


        var motorPositionBeforeHome = GetMotorActualPosition(motorIndex);
        var maxVelocityBeforeReset = GetMotorMaximalVelocity(motorIndex);
        try {
          var stepsPerSecond = await Homer.HomeAsync(IsMotorHomingDict[motorIndex].Cancel.Token, motorIndex, zeroOffsetMicroStep, MaxPositionInSteps, maxMsForFullRangeTravel, motorPositionBeforeHome);
          // The success result is emitted before the finally block runs, so IsHoming is still true
          // when subscribers see it.
          MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(true, "", stepsPerSecond)));
          return;
        } catch (OperationCanceledException) {
          MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Reset procedure cancelled.", 0)));
          // Cancellation and homing failures both define the current position as
          // zeroOffsetMicroStep; the finally block then stops the motor again and publishes the
          // position it reads back.
          FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
          return;
        } catch (MotorHomingException e) {
          var message = "Reset procedure for motor " + motorIndex.ToString() + " failed. Reason: " + e.Message;
          // The false argument is passed with this error message; the catch for cancellation
          // raises no hardware error.
          HardwareErrorOccuredSub.OnNext(new HardwareErrorOccuredArgs(message, false));
          MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, message, 0)));
          FailedHomingEnd(motorIndex, zeroOffsetMicroStep);
          return;
        } finally {
          Home_RestoreParameters(motorIndex, leftSwitchIgnoreBeforeReset, maxVelocityBeforeReset);
        }
      });
    }

    /// <summary>
    /// Overwrites the board's position counter without moving, so the motor ends up with a known
    /// coordinate after an incomplete homing run.
    /// </summary>
    private void FailedHomingEnd(int motorIndex, int zeroOffsetMicroStep) {
      var address = GetMotorAddress(motorIndex);

      StopMotor(motorIndex);
      uint ret = 0;
      ret = Topas3UnmanagedCalls.SetMotorPosition(address.Board, address.GetIndex(), (uint)zeroOffsetMicroStep);
      HandleUnmanagedFailure(ret, "SetMotorPosition");

      TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
      ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, zeroOffsetMicroStep));
    }

    /// <summary>
    /// Does nothing for an unknown motor index. It only requests cancellation, and the homing task
    /// finishes and restores parameters on its own.
    /// </summary>
    public override void StopMotorHoming(int motorIndex) {
      IsMotorHomingDict.TryGetValue(motorIndex, out var item);
      if (item == null)
        return;

      item?.Cancel?.Cancel();
    }

    /// <summary>
    /// On sections that support latching it returns true only when the native call succeeded and
    /// reported 0; the starting value 2 is left unchanged if the call writes nothing, and then it
    /// yields false.
    /// </summary>
    private bool GetIsEndSwitchLatched(int motorIndex) {
      var address = GetMotorAddress(motorIndex);

      if (IsLatchingImplementedForMotor(address)) {
        byte latched = 2; //invalid value. "true is 1" and "false is 0".
        uint ret = 0;

        ret = Topas3UnmanagedCalls.GetMotorLatchedPositionStatus(address.Board,
                                                                  address.GetIndex(),
                                                                  ref latched);
        HandleUnmanagedFailure(ret);
        return (latched == 0) && (ret == 0);
      } else {
        // Sections without latching use the live left-switch state.
        return GetMotorIsLeftSwitchPressed(motorIndex);
      }
    }

    /// <summary>
    /// Runs in the homing task's finally block on every exit after the homer is called; IsHoming is
    /// cleared last, so polling resumes position reads only once the motor is stopped and its
    /// settings are restored.
    /// </summary>
    private void Home_RestoreParameters(int motorIndex, byte ingoreLeftSwitch, int maxVelocity) {
      var address = GetMotorAddress(motorIndex);
      StopMotor(motorIndex);

      uint ret = 0;
      ret = Topas3UnmanagedCalls.SetLeftSwitchIgnoreFlag(address.Board, address.GetIndex(), ingoreLeftSwitch);
      HandleUnmanagedFailure(ret, "SetLeftSwitchIgnoreFlag");
      SetMotorMaximalVelocity(motorIndex, maxVelocity);

      var actualPosition = GetMotorActualPosition(motorIndex);
      TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPosition));
      ActualPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, actualPosition));

      IsMotorHomingDict[motorIndex].IsHoming = false;
    }

    #endregion

    #region ILeftSwitchHomerInputs

    /// <summary>
    /// Set only by the configuring constructor.
    /// </summary>
    LeftSwitchHomer Homer { get; }

    void ILeftSwitchHomerInputs.SetLeftSwitchNoIgnore(int motorIndex) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetLeftSwitchIgnoreFlag(address.Board, address.GetIndex(), 0);
      HandleUnmanagedFailure(ret);
    }

    int ILeftSwitchHomerInputs.GetActualPosition(int motorIndex) {
      return GetMotorActualPosition(motorIndex);
    }

    /// <summary>
    /// Publishes both switch states as a side effect, so listeners still see switch changes while
    /// polling is skipping this motor's position.
    /// </summary>
    bool ILeftSwitchHomerInputs.GetIsLeftSwitchPressed(int motorIndex) {
      var switches = GetSwitchesPressed(motorIndex);
      EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Left, switches.Item1));
      EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(motorIndex, MotorSwitch.Right, switches.Item2));
      return switches.Item1;
    }

    /// <summary>
    /// Sets the board's position counter only; the motor does not move.
    /// </summary>
    void ILeftSwitchHomerInputs.SetPositionNoMovement(int motorIndex, int position) {
      var address = GetMotorAddress(motorIndex);
      uint ret = 0;

      ret = Topas3UnmanagedCalls.SetMotorPosition(address.Board, address.GetIndex(), (uint)position);
      HandleUnmanagedFailure(ret);
    }

    /// <summary>
    /// A no-op on sections without latching.
    /// </summary>
    void ILeftSwitchHomerInputs.SetLatchingOn(int motorIndex) {
      var address = GetMotorAddress(motorIndex);

      if (IsLatchingImplementedForMotor(address)) {

        uint ret = 0;
        ret = Topas3UnmanagedCalls.SetMotorXLatched(address.Board, address.GetIndex());
        HandleUnmanagedFailure(ret);

      } else { }
    }

    /// <summary>
    /// Goes through SetMotorTargetPosition, so a homing move also updates the cached target.
    /// </summary>
    void ILeftSwitchHomerInputs.StartMovingToPosition(int motorIndex, int position) {
      SetMotorTargetPosition(motorIndex, position);
    }

    /// <summary>
    /// Returns null on sections without latching. The position is returned even when the call
    /// fails, in which case it is 0.
    /// </summary>
    int? ILeftSwitchHomerInputs.GetLatchedPosition(int motorIndex) {
      var address = GetMotorAddress(motorIndex);

      if (IsLatchingImplementedForMotor(address)) {

        uint position = 0;
        uint ret = 0;
        ret = Topas3UnmanagedCalls.GetMotorLatchedPosition(address.Board, address.GetIndex(), ref position);
        HandleUnmanagedFailure(ret);

        return (int)position;
      } else {
        return null;
      }
    }

    bool ILeftSwitchHomerInputs.GetIsEndSwitchLatched(int motorIndex) {
      return GetIsEndSwitchLatched(motorIndex);
    }

    #endregion

    #region Latching

    /// <summary>
    /// Only sections 0 to 3 support latching; every other section uses the plain left-switch
    /// fallbacks above.
    /// </summary>
    private bool IsLatchingImplementedForMotor(MotorAddress address) {
      if (address.Section < 4)
        return true;
      else
        return false;
    }

    #endregion

    #region Unit conversions

    /// <summary>
    /// The additional argument is dynamic and has to expose PulseDivision, RampDivision and
    /// StepDivision; a missing member throws at runtime. StepDivision cancels out, because
    /// stepFactor times 2^StepDivision equals motorCrystalFreq.
    /// </summary>
    public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, dynamic additional) {
      double motorCrystalFreq = 12000000;
      double baseMultiplier = 2;
      // The exponent is 2^PulseDivision + 2^RampDivision + 29; with both divisions 0 it is 31, so
      // one board unit is about 12e6 * 12e6 / 2^31, roughly 67055.2.
      var clockFactor = motorCrystalFreq / Math.Pow(baseMultiplier, (double)(Math.Pow(2, additional.PulseDivision) + Math.Pow(2, additional.RampDivision) + 29.0));
      var stepFactor = motorCrystalFreq / Math.Pow(baseMultiplier, (double)additional.StepDivision);

      return acceleration * clockFactor * stepFactor * Math.Pow(2, additional.StepDivision);
    }

    /// <summary>
    /// The exact inverse of ConvertAccelerationToPhysicalUnits, rounded to the nearest board unit.
    /// </summary>
    public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, dynamic additional) {
      double motorCrystalFreq = 12000000;
      double baseMultiplier = 2;
      var clockFactor = motorCrystalFreq / Math.Pow(baseMultiplier, (double)(Math.Pow(2, additional.PulseDivision) + Math.Pow(2, additional.RampDivision) + 29.0));
      var stepFactor = motorCrystalFreq / Math.Pow(baseMultiplier, (double)additional.StepDivision);

      return (int)Math.Round(acceleration / clockFactor / stepFactor / Math.Pow(2, additional.StepDivision));
    }

    /// <summary>
    /// Divides by 2 raised to 2^PulseDivision; with PulseDivision 1 the divisor is 4, so a board
    /// speed of 100 gives about 4577.64.
    /// </summary>
    public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, dynamic additional) {
      return 183.1054688 * speed / Math.Pow(2, Math.Pow(2, additional.PulseDivision));
    }

    /// <summary>
    /// The inverse of ConvertSpeedToPhysicalUnits, rounded to the nearest board unit.
    /// </summary>
    public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, dynamic additional) {
      return (int)Math.Round(speed * Math.Pow(2, Math.Pow(2, additional.PulseDivision)) / 183.1054688);
    }

    #endregion

    #region Interface stubs
    /// <summary>
    /// Does nothing on this board, so the homer runs at the current velocity; maximal velocity is
    /// restored after homing in any case.
    /// </summary>
    void ILeftSwitchHomerInputs.SetLowSpeed(int motorIndex) {

    }

    void ILeftSwitchHomerInputs.SetNormalSpeed(int motorIndex) {

    }

  }
  #endregion


}
