/*
 * Runs a smooth wavelength scan by turning a start and end wavelength into a list of wavelengths,
 * letting the calculator split the move into timed stages of per-motor speeds and targets, and
 * feeding those stages to the motors one after another. A service call enters through
 * ExecuteSmoothMovementEntryPoint, which marks a scan as running and snapshots the motors' speed
 * parameters into MotorParamsVault. ExecuteSmoothMovement then runs Prepare for the forward
 * direction, and for the backward one when needed. It starts a background task that moves the
 * motors to the start, runs MoveOneDirection once per pass, and restores the saved parameters. The
 * stop flags, RepeatsLeftForCurrentScan and IsExecutingScanNow are shared between the service
 * methods and that task, and MotorParamsVaultLock guards each replace, backup and restore of the
 * vault. Most methods pass any exception, together with the method and its arguments, to
 * ExceptionAspect.Instance.OnException and then rethrow it.
 */
using Mint.Hardware;
using Mint.Properties;
using Mint.Services;
using Nito.AsyncEx;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Utils;

namespace Mint.SmoothWavelengthMover
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
    UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    internal partial class SmoothWavelengthSetter : INotifyPropertyChanged, ISmoothWavelengthCalculatorInputs, ISmoothWavelengthSetterService, IPublicAPISmoothWavelengthSetterService, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given name. The setters below call it only after storing
        /// the new value, so a throwing handler leaves the new value in place while the exception
        /// is reported and rethrown.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                // Packs this instance, the arguments and the current method into
                // MethodExecutionArgs so that ExceptionAspect can report the failure; the same
                // report-and-rethrow block appears in the methods below.
                MethodExecutionArgs args = new MethodExecutionArgs(this, new Arguments<string>(propertyName))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        #region Fields and Properties

        /// <summary>
        /// Snapshot of the motors' speed parameters, taken before a scan and written back to the
        /// motors after it; the calculator reads PhysicalParameters from it.
        /// </summary>
        private MotorSpeedParametersVault _MotorParamsVault;
        /// <summary>
        /// Backing fields for the properties below; writes go through the properties so that
        /// listeners get PropertyChanged.
        /// </summary>
        private bool _StopScanDueInsanePositions;
        private bool _StopScanImmediately;
        private bool _StopScanOnEndpoint;
        private bool _StopScanOnStartingPosition;
        private int _RepeatsLeftForCurrentScan;
        private double _ActualScanSpeedForCurrentScan;
        private bool _IsExecutingScanNow;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first debug file written always passes the six-hour
        /// cleanup check in FillMissingDebugInfoAndWriteToFile.
        /// </summary>
        private DateTime _LastPositionDebugCleanupTime;
        /// <summary>
        /// Clock used for every stage and scan timing in MoveOneDirection and
        /// DoMotorPositionReadDebug; it is created in the constructor.
        /// </summary>
        private DateTimePrecise PreciseTimer { get; }
        /// <summary>
        /// Built with this instance as its ISmoothWavelengthCalculatorInputs, so it calls back here
        /// for physical motor parameters, step conversion and motor names.
        /// </summary>
        private SmoothWavelengthCalculator Calculator { get; }
        private MotorSpeedParametersVault MotorParamsVault
        {
            get => _MotorParamsVault;
            set
            {
                // An equal vault is ignored, so no change notifications are raised for it.
                if (object.Equals(_MotorParamsVault, value))
                {
                    return;
                }

                _MotorParamsVault = value;
                // Uses the full name of the explicitly implemented interface property, because a
                // replaced vault also changes what PhysicalMotorParameters returns.
                OnPropertyChanged("Mint.SmoothWavelengthMover.ISmoothWavelengthCalculatorInputs.PhysicalMotorParameters");
                OnPropertyChanged(nameof(MotorParamsVault));
            }
        }
        /// <summary>
        /// Source of the motor controllers and of the optical and separation device configurations
        /// used in every wavelength calculation.
        /// </summary>
        private IWavelengthControlInputs Injected { get; }
        /// <summary>
        /// Receives a wavelength result. PrepareMotorStartingPositions and the recovery after a
        /// failed pass pass it with motor positions included, while SetWavelength passes a copy
        /// with positions removed. Its bool return is not read anywhere here.
        /// </summary>
        private System.Func<WavelengthCalculationResult, bool> Setter { get; }

        /// <summary>
        /// Set by MoveOneDirection when stage timing or a motor reading is flagged. It is left out
        /// of StopScan, so GetStatus does not report it as a scheduled stop.
        /// </summary>
        private bool StopScanDueInsanePositions
        {
            get => _StopScanDueInsanePositions;
            set
            {
                if (_StopScanDueInsanePositions == value)
                {
                    return;
                }

                _StopScanDueInsanePositions = value;
                OnPropertyChanged(nameof(StopScanDueInsanePositions));
            }
        }

        /*what happen on Ctrl+Q*/
        private bool StopScanImmediately
        {
            get => _StopScanImmediately;
            // Also raises StopScan, because that value is derived from this flag.
            set
            {
                if (_StopScanImmediately == value)
                {
                    return;
                }

                _StopScanImmediately = value;
                OnPropertyChanged(nameof(StopScan));
                OnPropertyChanged(nameof(StopScanImmediately));
            }
        }

        /*user presses finish on endpoint*/
        private bool StopScanOnEndpoint
        {
            get => _StopScanOnEndpoint;
            // Read only by the repeat loop in ExecuteSmoothMovement after a whole pass ends, so
            // the scan stops at whichever endpoint the current pass reaches.
            set
            {
                if (_StopScanOnEndpoint == value)
                {
                    return;
                }

                _StopScanOnEndpoint = value;
                OnPropertyChanged(nameof(StopScan));
                OnPropertyChanged(nameof(StopScanOnEndpoint));
            }
        }

        /*user presses finish on start pos*/
        private bool StopScanOnStartingPosition
        {
            get => _StopScanOnStartingPosition;
            // The repeat loop honours this only after a backward pass, that is, once the motors
            // are back at the start wavelength.
            set
            {
                if (_StopScanOnStartingPosition == value)
                {
                    return;
                }

                _StopScanOnStartingPosition = value;
                OnPropertyChanged(nameof(StopScan));
                OnPropertyChanged(nameof(StopScanOnStartingPosition));
            }
        }

        /// <summary>
        /// True when any of the three user stop requests is pending.
        /// </summary>
        private bool StopScan => StopScanImmediately || StopScanOnEndpoint || StopScanOnStartingPosition;

        /// <summary>
        /// Passes remaining, set at the start of each pass. With Repeats = 3 it reads 3, 2, 1; with
        /// a negative Repeats it keeps that negative value; it is reset to 0 when the scan ends.
        /// </summary>
        private int RepeatsLeftForCurrentScan
        {
            get => _RepeatsLeftForCurrentScan;
            set
            {
                if (_RepeatsLeftForCurrentScan == value)
                {
                    return;
                }

                _RepeatsLeftForCurrentScan = value;
                OnPropertyChanged(nameof(RepeatsLeftForCurrentScan));
            }
        }

        /// <summary>
        /// Wavelength range divided by the elapsed seconds of the most recent pass. It is not
        /// cleared when a scan ends, so GetStatus keeps reporting the last value.
        /// </summary>
        private double ActualScanSpeedForCurrentScan
        {
            get => _ActualScanSpeedForCurrentScan;
            set
            {
                if (_ActualScanSpeedForCurrentScan == value)
                {
                    return;
                }

                _ActualScanSpeedForCurrentScan = value;
                OnPropertyChanged(nameof(ActualScanSpeedForCurrentScan));
            }
        }

        /// <summary>
        /// Taken wherever the vault is replaced, backed up, restored or read through
        /// PhysicalMotorParameters, because the scan task and service calls reach it from different
        /// threads.
        /// </summary>
        private object MotorParamsVaultLock = new object();

        /// <summary>
        /// The static restore from the backup file runs before the snapshot is taken, so the
        /// snapshot holds whatever parameters that restore puts on the motors.
        /// </summary>
        public SmoothWavelengthSetter(IWavelengthControlInputs injected, System.Func<WavelengthCalculationResult, bool> setter)
        {
            Injected = injected;
            Setter = setter;
            MotorSpeedParametersVault.RestoreFromBackUpFile(Injected.Motors);
            MotorParamsVault = new MotorSpeedParametersVault(Injected.Motors);
            Calculator = new SmoothWavelengthCalculator(this);
            PreciseTimer = new DateTimePrecise(10);
        }


        /// <summary>
        /// Informs that wavelength scan is allowed using this class and is not currently in use.
        /// </summary>
        public bool IsExecutingScanNow
        {
            // Also works as the guard against starting a second scan;
            // ExecuteSmoothMovementEntryPoint checks it before setting it.
            get => _IsExecutingScanNow;
            private set
            {
                if (_IsExecutingScanNow == value)
                {
                    return;
                }

                // Ending a scan clears all stop requests and the repeat counter before the running
                // flag drops, so a listener that sees the scan stopped also sees the cleared
                // flags, and the next scan starts with none pending.
                if (value == false)
                {
                    StopScanImmediately = false;
                    StopScanOnEndpoint = false;
                    StopScanOnStartingPosition = false;
                    StopScanDueInsanePositions = false;
                    RepeatsLeftForCurrentScan = 0;
                }

                _IsExecutingScanNow = value;
                OnPropertyChanged(nameof(IsExecutingScanNow));
            }
        }

        #endregion


        #region Execution methods

        /// <summary>
        /// Move motors to starting positions for scan.
        /// </summary>
        /// <returns>True if wait timeout has not passed and they are at destination</returns>
        private bool PrepareMotorStartingPositions(SmoothWavelengthSetterCalculationResult calc)
        {
            try
            {
                // The first calculation result is the scan's start wavelength. It goes to Setter
                // with its motor positions, and the same positions are then written to the motors
                // directly as step targets.
                var startingWlInfo = calc.CalculationResults.First();
                Setter.Invoke(startingWlInfo);
                // Turns each motor position into whole steps for its own motor, since
                // TargetPosition and the wait below work in steps.
                var positions = startingWlInfo.MotorPositions.Select(x => Tuple.Create(x.Key, ConvertPositionToStepsIfInUnits(Injected.Motors[x.Key], x.Value))).ToList();
                foreach (var position in positions)
                {
                    Injected.Motors[position.Item1].TargetPosition = position.Item2;
                }
                // A false result makes the scan task return before any pass runs.
                var allMotorsReachedTheirPositions = WaitWillAllMotorsReachedTargetDestinations(positions);
                return allMotorsReachedTheirPositions;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculationResult>(calc))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Returns false if timeout has passed and some motor is not moving
        /// </summary>
        private bool WaitWillAllMotorsReachedTargetDestinations(List<Tuple<int, int>> targets)
        {
            // Polls every 5 ms. It returns true once every listed motor reads exactly its target,
            // and false as soon as a motor that is off target reports that it is not moving. There
            // is no time limit: a motor that keeps moving without arriving keeps the loop running.
            try
            {
                bool someMotorProblem = false, allMotorsInPos;
                do
                {
                    Thread.Sleep(5);
                    allMotorsInPos = true;
                    foreach (var motorState in targets)
                    {
                        // Requires an exact match in steps; being one step off still counts as not
                        // in position.
                        if (Injected.Motors[motorState.Item1].GetFreshMotorActualPositon() != motorState.Item2)
                        {
                            allMotorsInPos = false;
                            if (!Injected.Motors[motorState.Item1].IsMoving)
                            {
                                someMotorProblem = true;
                                // This break leaves only the foreach; the do-while condition then
                                // ends the wait because a problem was seen.
                                break;
                            }
                        }
                    }

                } while (!allMotorsInPos && !someMotorProblem);
                return !someMotorProblem;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<List<System.Tuple<int, int>>>(targets))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Takes one fresh reading per motor and does not wait. It is true only when every motor
        /// matches its step target exactly, and true for an empty list.
        /// </summary>
        private bool AllMotorsInPosition(List<Tuple<int, int>> targets)
        {
            try
            {
                var allMotorsInPos = true;
                foreach (var motorState in targets)
                {
                    if (Injected.Motors[motorState.Item1].GetFreshMotorActualPositon() != motorState.Item2)
                    {
                        allMotorsInPos = false;
                        break;
                    }
                }

                return allMotorsInPos;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<List<System.Tuple<int, int>>>(targets))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        private int ConvertPositionToStepsIfInUnits(MotorController motor, MotorPositionCalculationResult pos)
        {
            try
            {
                // Hands the motor's unit-to-steps conversion to the position result, which decides
                // whether a conversion is needed at all.
                var steps = pos.ConvertPositionToStepsIfInUnits(motor.ConvertUnitsToStepsNoRangeCheck);
                return steps;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<MotorController, MotorPositionCalculationResult>(motor, pos))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        int ISmoothWavelengthCalculatorInputs.ConvertPositionToStepsIfInUnits(int motorIndex, MotorPositionCalculationResult pos)
        {
            try
            {
                // Lets the calculator convert by motor index; the index must exist in
                // Injected.Motors.
                var steps = ConvertPositionToStepsIfInUnits(Injected.Motors[motorIndex], pos);
                return steps;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<int, MotorPositionCalculationResult>(motorIndex, pos))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        string ISmoothWavelengthCalculatorInputs.GetMotorNameFromIndex(int index)
        {
            try
            {
                // Gives the calculator the motor's Title for use in its messages.
                var name = Injected.Motors[index].Title;
                return name;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<int>(index))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Applies one stage to each motor named in it. Acceleration and velocity are written
        /// before the target. With avoidDeccleration set, the target is the precomputed overshoot
        /// position; otherwise it is EndPos rounded, so 1234.6 steps becomes 1235.
        /// </summary>
        private void SetMotorSpeedsAndPositions(Dictionary<int, MotorOneStepData> speeds, bool avoidDeccleration = true)
        {
            try
            {
                foreach (var key in speeds.Keys)
                {
                    Injected.Motors[key].Acceleration = speeds[key].AccelerationInBoardUnits;
                    Injected.Motors[key].MaximalVelocity = speeds[key].TargetSpeedInBoardUnits;
                    // The false branch is used only when MoveOneDirection stops immediately, so
                    // the motors head to the stage's own end point and do not run on to the
                    // overshoot.
                    Injected.Motors[key].TargetPosition = avoidDeccleration ? speeds[key].EndPositionAdjustedToAvoidDecceleration : (int)Math.Round(speeds[key].EndPos);
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<Dictionary<int, MotorOneStepData>, bool>(speeds, avoidDeccleration))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        /* Smooth wavelength moves end when you get close to the end, so that we are not  */
        /* moving motors when they are close to end; this way motors don't decellerate in* */
        /* the middle of measuremnt and the whole system (slider & motor) are  more stable*/
        private double _UpdateWhenSecondsLeft = 0.003;
        private double UpdateWhenSecondsLeft
        {
            get => _UpdateWhenSecondsLeft;
            set
            {
                if (_UpdateWhenSecondsLeft == value)
                {
                    return;
                }

                _UpdateWhenSecondsLeft = value;
                OnPropertyChanged(nameof(UpdateWhenSecondsLeft));
            }
        }

        /// <summary>
        /// Read under MotorParamsVaultLock, the same lock used where the vault is replaced or
        /// restored.
        /// </summary>
        Dictionary<int, PhysicalMotorParameters> ISmoothWavelengthCalculatorInputs.PhysicalMotorParameters
        {
            get
            {
                lock (MotorParamsVaultLock)
                {
                    return MotorParamsVault.PhysicalParameters;
                }
            }
        }

        /// <summary>
        /// Time of the last debug-folder size check; FillMissingDebugInfoAndWriteToFile uses it to
        /// run that check at most once every six hours.
        /// </summary>
        private DateTime LastPositionDebugCleanupTime
        {
            get => _LastPositionDebugCleanupTime;
            set
            {
                if (DateTime.Equals(_LastPositionDebugCleanupTime, value))
                {
                    return;
                }

                _LastPositionDebugCleanupTime = value;
                OnPropertyChanged(nameof(LastPositionDebugCleanupTime));
            }
        }

        private void SetWavelength(WavelengthCalculationResult wavelengthInfo)
        {
            try
            {
                // Works on a JSON deep copy because the calculation results are reused on later
                // passes; clearing MotorPositions on the original would remove the positions that
                // PrepareMotorStartingPositions and the recovery path pass to Setter.
                var noMotorInfoClone = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(wavelengthInfo);
                noMotorInfoClone.MotorPositions.Clear();
                // Passes on the wavelength with no motor positions, since the motors are already
                // being driven by SetMotorSpeedsAndPositions.
                Setter.Invoke(noMotorInfoClone);
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<WavelengthCalculationResult>(wavelengthInfo))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Per-pass settings: direction for the debug file name, whether separation devices are
        /// left out of the debug recalculation, and whether positions are recorded.
        /// </summary>
        private class MoveOneDirectionOptions
        {
            internal bool DoMotorPositionsDebug { get; set; } = false;
            internal bool IgnoreSeparation { get; set; } = false;
            internal bool IsForward { get; }
            internal MoveOneDirectionOptions(bool isForward, bool ignoreSeparation)
            {
                IsForward = isForward;
                IgnoreSeparation = ignoreSeparation;
            }
        }

        private void MoveOneDirection(SmoothWavelengthSetterCalculationResult calc, MoveOneDirectionOptions options)
        {
            try
            {
                var data = calc;
                // The moving motors come from the first stage's keys. Each later stage must
                // contain the same keys, or the indexing inside the loop throws.
                var motorsThatMove = data.MotorSpeeds.First().Keys.ToList();
                var movementsCount = data.MotorSpeeds.Count;
                // Recording positions for debug uses 18300 for the second argument here, and 1
                // otherwise.
                var pDebug = new SmoothWavelengthSettingMotorsDebugInfo(motorsThatMove, options.DoMotorPositionsDebug ? 18300 : 1, data.MasterMotorIndex, options.IsForward)
                {
                    IgnoreSeparationConfiguration = options.IgnoreSeparation
                };

                // The pass timing starts before stage 0 is sent, so the measured speed includes
                // getting the motors up to speed.
                var scanStartTime = PreciseTimer.UtcNow;
                SetMotorSpeedsAndPositions(data.MotorSpeeds[0], true);
                // Stage k moves toward wavelength result k + 1, so CalculationResults must hold at
                // least one entry more than MotorSpeeds, and the wavelength reported is the one
                // the stage is heading to.
                SetWavelength(data.CalculationResults[1]);
                var thisSegmentStartTime = PreciseTimer.UtcNow;

                var currentStage = 0;
                bool isInsane = false;
                // Polls without sleeping. Each round reads every moving motor, checks the stage
                // timing, and then advances the stage or exits.
                while (true)
                {
                    DateTime now = PreciseTimer.UtcNow;
                    {
                        if (options.DoMotorPositionsDebug)
                        {
                            pDebug.Times.Add(now);
                        }
                    }

                    var motorIndexInPdebug = -1;
                    /* Master motor is check if is in target position, if it is we consider scan step to be over */
                    var readyForNextStepMasterMotor = false;
                    // Item1 of each state is the motor's readiness and Item2 its position,
                    // recorded for debug. Item3 is compared with 0.001 in
                    // CheckMotorsReachedForLastSegment, and Item4 flags that motor as out of
                    // bounds.
                    var motorStates = new List<Tuple<bool, int, double, bool>>(motorsThatMove.Count);
                    // True while the final stage runs; readiness and timing then use the stricter
                    // arrival check and the looser timing bounds.
                    var isLast = currentStage + 1 == movementsCount;
                    foreach (var motorTouple in motorsThatMove)
                    {
                        motorIndexInPdebug++;
                        var x = ShouldMoveToNextSegmentForMotor(motorTouple, data.MotorSpeeds[currentStage][motorTouple], isLast);
                        motorStates.Add(x);
                        var isReady = x.Item1;
                        // Only the master's readiness advances the stage, and not before the
                        // stage's planned time is up, so a stage in which it moves less than a
                        // whole step still takes its time. The other motors follow the targets
                        // each new stage gives them.
                        if (motorTouple == data.MasterMotorIndex)
                        {
                            // For example, with TimeSpent = 0.05 s, a ready master advances after
                            // 0.048 s, because 0.048 ≥ 0.05 − 0.003.
                            readyForNextStepMasterMotor = isReady && (now - thisSegmentStartTime).TotalSeconds >= data.MotorSpeeds[currentStage][motorTouple].TimeSpent - UpdateWhenSecondsLeft;
                        }
                        var motorPos = x.Item2;

                        {
                            if (options.DoMotorPositionsDebug)
                            {
                                pDebug.ActualMotorPositionsOnTime[motorIndexInPdebug].Add(motorPos);
                            }
                        }

                    }

                    // Compares the time spent in the current stage with the master's plan on every
                    // round, not only when the stage ends.
                    var insaneTime = DecideIfTimingIsInsane(data, thisSegmentStartTime, now, currentStage, isLast);
                    if (insaneTime)
                    {
                        Serilog.Log.Information($"Insane time, ndx: {currentStage}/{movementsCount}");
                    }

                    // One flagged timing or one flagged motor ends the pass at once, without new
                    // targets. The repeat loop then stops and the task sends the start wavelength
                    // to Setter.
                    isInsane = insaneTime || motorStates.Any(x => x.Item4 == true);
                    if (isInsane)
                    {
                        StopScanDueInsanePositions = true;
                        break;
                    }

                    if (readyForNextStepMasterMotor)
                    {
                        // On stages before the last, the master's readiness is enough. On the last
                        // stage every motor must also pass the arrival check; until it does, the
                        // loop keeps polling and the stage clock keeps running against the
                        // last-stage timing bounds.
                        var isReady = isLast ? CheckMotorsReachedForLastSegment(data, currentStage, motorStates) : true;

                        if (isReady)
                        {
                            // After the last stage this makes currentStage equal movementsCount,
                            // which ends the loop below.
                            currentStage++;
                            if (!isLast)
                            {
                                SetMotorSpeedsAndPositions(data.MotorSpeeds[currentStage]);
                                var wavelengthInfo = data.CalculationResults[currentStage + 1];
                                SetWavelength(wavelengthInfo);
                            }
                            // The stage clock restarts only after the new targets and wavelength
                            // have been sent.
                            thisSegmentStartTime = PreciseTimer.UtcNow;
                        }
                    }

                    if (currentStage == movementsCount || StopScanImmediately)
                    {
                        // The guard keeps the index in range. On an immediate stop mid-pass, the
                        // running stage's targets are sent again with rounded EndPos in place of
                        // the overshoot.
                        if (currentStage != movementsCount)
                        {
                            SetMotorSpeedsAndPositions(data.MotorSpeeds[currentStage], false);
                        }
                        break;
                    }
                }

                var scanEndTime = PreciseTimer.UtcNow;
                // Example: a pass from 500 nm to 600 nm that takes 20 s gives 5 nm/s.
                ActualScanSpeedForCurrentScan = Math.Abs(data.CalculationResults.First().Output - data.CalculationResults.Last().Output) / (scanEndTime - scanStartTime).TotalSeconds;

                // Debug data is written only for passes that end without a flag or an immediate
                // stop, and it is written on a separate task so the next pass is not held up.
                if (!isInsane && StopScanImmediately == false && options.DoMotorPositionsDebug)
                {
                    Task.Factory.StartNew(() =>
                    {
                        FillMissingDebugInfoAndWriteToFile(pDebug, data.CalculationResults);
                    });
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculationResult, MoveOneDirectionOptions>(calc, options))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Example for an ordinary stage: planned 5 s and 5.4 s elapsed gives 0.4 s over but a
        /// ratio of 1.08, so it is not flagged; planned 0.2 s and 0.55 s elapsed gives 0.35 s over
        /// and a ratio of 2.75, so it is flagged.
        /// </summary>
        private static bool DecideIfTimingIsInsane(SmoothWavelengthSetterCalculationResult calc, DateTime thisSegmentStartTime, DateTime now, int currentStage, bool isLast)
        {
            try
            {
                var expectedMasterStageTime = calc.MotorSpeeds[currentStage][calc.MasterMotorIndex].TimeSpent;
                var actualTimeSpentInStage = (now - thisSegmentStartTime).TotalSeconds;
                // A stage is flagged only when both hold: elapsed minus planned seconds exceeds
                // 0.3, and elapsed/planned exceeds 1.2. Only the master motor's planned TimeSpent
                // is used.
                var insaneTime = ((actualTimeSpentInStage - expectedMasterStageTime) > 0.3 && (actualTimeSpentInStage / expectedMasterStageTime) > 1.2);
                if (isLast)
                {
                    // The last stage gets wider bounds of 0.6 s and double the plan, because it
                    // also waits for every motor to arrive. The 0.2 s stage with 0.55 s elapsed is
                    // not flagged here, since 0.35 s is not over 0.6 s.
                    insaneTime = ((actualTimeSpentInStage - expectedMasterStageTime) > 0.6 && (actualTimeSpentInStage / expectedMasterStageTime) > 2);
                }

                return insaneTime;
            }
            catch (Exception ex)
            {
                // The instance is null because this method is static.
                var args = new MethodExecutionArgs(null, new Arguments<SmoothWavelengthSetterCalculationResult, DateTime, DateTime, int, bool>(calc, thisSegmentStartTime, now, currentStage, isLast))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        /// <summary>
        /// Last part of slide - it was considered that master motor has reached position
        /// and that we should be all in destination. This method checks that.
        /// </summary>
        private bool CheckMotorsReachedForLastSegment(SmoothWavelengthSetterCalculationResult calc, int currentStage, List<Tuple<bool, int, double, bool>> motorStates)
        {
            try
            {
                // First checks the readings already taken this round; only when every Item3 is
                // below 0.001 are the motors read again. An empty state list counts as arrived.
                bool allMotorsInPos = motorStates.All(x => x.Item3 < 0.001);
                if (allMotorsInPos)
                {/* Just one final check for real to be sure */
                    var first = calc;
                    var stage = currentStage;
                    // The real targets are each motor's ActualEndPos for this stage, rounded to
                    // whole steps, and AllMotorsInPosition demands an exact match.
                    var targets = first.MotorSpeeds[stage].Keys
                        .Select(t => Tuple.Create(t, (int)Math.Round(first.MotorSpeeds[stage][t].ActualEndPos))).ToList();
                    allMotorsInPos = AllMotorsInPosition(targets);
                }

                return allMotorsInPos;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculationResult, int, List<Tuple<bool, int, double, bool>>>(calc, currentStage, motorStates))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        private SmoothWavelengthSetterCalculationResult ExecuteSmoothMovementEntryPoint(SmoothWavelengthSetterParams data)
        {
            try
            {
                // A second request while a scan runs is refused with an error result and leaves
                // the running scan alone.
                if (IsExecutingScanNow)
                {
                    return new SmoothWavelengthSetterCalculationResult
                    {
                        IsSucces = false,
                        ErrorMessage = "Wavelength scan is already running. Stop it first.",
                    };
                }
                IsExecutingScanNow = true;
                {
                    lock (MotorParamsVaultLock)
                    {
                        // Takes the snapshot from the motors as they are now and writes the backup
                        // file, so the parameters restored after the scan are the ones from before
                        // it.
                        MotorParamsVault = new MotorSpeedParametersVault(Injected.Motors);
                        MotorParamsVault.CreateBackupFile();
                    }
                }
                var calcOrFailResult = ExecuteSmoothMovement(data);
                if (!calcOrFailResult.IsSucces)
                {/*this does not start backgroundworker if fail*/
                    // On a failed preparation no task was started, so the running flag must be
                    // cleared here or every later scan would be refused.
                    IsExecutingScanNow = false;
                }
                return calcOrFailResult;
            }
            catch (Exception ex)
            {
                // An exception during setup also clears the flag before it is reported and
                // rethrown.
                IsExecutingScanNow = false;
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(data))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        private SmoothWavelengthSetterCalculationResult ExecuteSmoothMovement(SmoothWavelengthSetterParams data)
        {
            try
            {
                var dataForward = data;

                /* Calculate in forward direction */
                var calcForward = Prepare(dataForward);
                if (!calcForward.IsSucces)
                {
                    return calcForward;
                }

                /* Calculate in backward direction */
                SmoothWavelengthSetterCalculationResult calcBack = null;
                // A backward pass exists only when there is more than one pass or an unlimited
                // number; with Repeats = 1 only the forward calculation is made.
                if (dataForward.Repeats > 1 || dataForward.Repeats < 0)
                {// -1 - infinite repeats

                    // The swapped copy leaves the forward parameters untouched. The scan task
                    // still reads Repeats, IgnoreSeparationConfiguration and
                    // CollectMotorPositionsDebugInfo from them.
                    var dataBackward = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(dataForward);
                    dataBackward.StartWavelength = dataForward.EndWavelength;
                    dataBackward.EndWavelength = dataForward.StartWavelength;
                    calcBack = Prepare(dataBackward);
                    if (!calcBack.IsSucces)
                    {
                        return calcBack;
                    }
                }

                /* Note - no errors after this points - all errors are detected during setup */
                if (dataForward.Repeats == 0)
                {
                    // Zero repeats means calculation only: nothing moves, and the forward result
                    // is returned with the running flag cleared.
                    IsExecutingScanNow = false;
                    return calcForward; /* for debug use*/
                }

                // The passes run on this task while the method returns at once, so callers get the
                // setup result and not the scan's outcome.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        if (!PrepareMotorStartingPositions(calcForward))
                        {
                            // Returning here skips the passes and the restore; the finally block
                            // still clears the running flag.
                            return;
                        }

                        // Even passes run forward and odd ones backward. Repeats = 3 runs forward,
                        // backward, forward and ends at the end wavelength; a negative Repeats
                        // runs until a stop flag breaks the loop.
                        for (int i = 0; dataForward.Repeats < 0 || i < dataForward.Repeats; i++)
                        {
                            RepeatsLeftForCurrentScan = dataForward.Repeats < 0 ? dataForward.Repeats : dataForward.Repeats - i;
                            var isForward = i % 2 == 0;
                            var calc = isForward ? calcForward : calcBack;

                            MoveOneDirection(calc, new MoveOneDirectionOptions(isForward, dataForward.IgnoreSeparationConfiguration)
                            {
                                DoMotorPositionsDebug = dataForward.CollectMotorPositionsDebugInfo
                            });

                            // Checked only between passes. An immediate stop has already cut the
                            // pass short inside MoveOneDirection, while a stop at the starting
                            // position waits for a backward pass to finish.
                            if (StopScanImmediately || StopScanOnEndpoint || StopScanDueInsanePositions || (StopScanOnStartingPosition && !isForward))
                            {
                                break;
                            }
                        }

                        /* Restore calculated motor parameters */
                        lock (MotorParamsVaultLock)
                        {
                            // Puts back the speed parameters saved when the scan began, since
                            // every stage has overwritten acceleration and velocity.
                            MotorParamsVault.Restore(Injected.Motors);
                        }

                        /* If it went badly, move back motors to starting position */
                        if (StopScanDueInsanePositions)
                        {
                            {
                                var first = calcForward.CalculationResults.First();
                                // Passes the forward start wavelength, motor positions included,
                                // to Setter after a flagged pass.
                                Setter.Invoke(first);
                            }
                        }

                        /* Mark scan as not running*/
                        IsExecutingScanNow = false;
                    }
                    catch (Exception ex)
                    {
                        // On failure the exception is logged and the saved parameters are restored
                        // before the exception is rethrown on the task.
                        exceptionLogger.logException(ex);
                        /* Restore calculated motor parameters */
                        lock (MotorParamsVaultLock)
                        {
                            MotorParamsVault.Restore(Injected.Motors);
                        }
                        throw;
                    }
                    finally
                    {
                        /* Mark scan as not running*/
                        IsExecutingScanNow = false;
                    }
                });


                return calcForward; /* for debug use*/
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(data))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        private SmoothWavelengthSetterCalculationResult Prepare(SmoothWavelengthSetterParams data)
        {
            try
            {
                // With server-side selection, the speed is the fast one-way maximum; when that
                // estimate fails, 20 nm/s is used. The passed parameters are changed in place, so
                // the caller's object carries the chosen speed.
                if (data.SelectMaxSpeedFastOnServerSide)
                {
                    // During a scan start IsExecutingScanNow is already true, so this call keeps
                    // the vault snapshot just taken instead of taking a new one.
                    var speedForLastRun = CalculateMaxPossibleSpeedInner(data, isRoundTrip: false, shouldBeFast: true);
                    if (!speedForLastRun.IsSuccess)
                    {
                        data.NanometersPerSeconds = 20;
                    }
                    else
                    {
                        data.NanometersPerSeconds = speedForLastRun.MaxSpeed;
                    }
                }

                var calculationResult = CalculateWavelengthSetInfos(data);
                // CalculateWavelengthSetInfos stops at the first failure, so this list holds at
                // most one entry: the wavelength that failed.
                var errorWl = calculationResult.Where(x => x.IsSuccess == false).ToList();
                if (errorWl.Count > 0)
                {
                    return new SmoothWavelengthSetterCalculationResult(calculationResult, new List<Dictionary<int, MotorOneStepData>>())
                    {
                        IsSucces = false,
                        CantSetWavelength = true,
                        ErrorMessage = "Can't set wavelengths: " + string.Join(", ", errorWl.Select(x => doubleToNiceString.ToNiceString(x.Output, 6, false))) + " nm."
                    };
                }

                // The calculator returns stage data in physical units. It is converted to board
                // units first, and only then are the overshoot targets added, in that order.
                var calculatedData = Calculator.CalculateMovementData(data, calculationResult);
                /* Convert from physical parameters to board parameters */
                SetBoardValuesFromPhysical(calculatedData.MotorSpeeds);
                /* Meanwhile, we have end position for each motor calculated as end position of its last segment.
                 * However, at the end of the scan we will slow down really fast and this may cause motors
                 * to break - motor.TargetPosition will not reach real desired position. So we modify last scan
                 * segment for each motor to end further of the original end position*/
                ModifyMotorTargetPositionsToAvoidDeccelaration(calculatedData.MotorSpeeds);
                return calculatedData;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(data))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }




        /// <summary>
        /// Defines what is higher precision: originally defined step size or calculated neede on number of nanometers per second the server
        /// Can give us
        /// </summary>
        private double CalculateWavelengthStepSize(SmoothWavelengthSetterParams data)
        {
            try
            {
                double stepSize;
                if (data.CustomWavelengthStepSize > 0)
                {
                    stepSize = data.CustomWavelengthStepSize;
                }
                else
                {
                    var auto = Math.Abs(data.StartWavelength - data.EndWavelength) / 80d;
                    stepSize = Math.Max(data.NanometersPerSeconds / 30d, auto);/*max wich provides largest step size*/
                }
                var totalLength = Math.Abs(data.StartWavelength - data.EndWavelength);
                // Edge cases: a zero range gives count 1 and a step of 0, and a custom step longer
                // than the range gives a single step covering the whole range.
                var count = Math.Floor(totalLength / stepSize - 0.1);
                count = Math.Max(count, 1);
                var totalLengthChangeForEachStep = totalLength / count;
                return totalLengthChangeForEachStep;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(data))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        private List<WavelengthCalculationResult> CalculateWavelengthSetInfos(SmoothWavelengthSetterParams data)
        {
            try
            {
                var wavelengthChange = CalculateWavelengthStepSize(data);

                var min = Math.Min(data.StartWavelength, data.EndWavelength);
                var max = Math.Max(data.StartWavelength, data.EndWavelength);

                var wavelengths = new List<double>();
                // Adds steps from the lower end; with a step of 0 it stores the single wavelength
                // once and stops.
                for (double wl = min; wl <= max; wl += wavelengthChange)
                {
                    wavelengths.Add(wl);
                    if (wavelengthChange <= 0)
                    {
                        break;
                    }
                }

                // Repeated floating-point addition may end a little short of max. Max is appended
                // only when the gap is over 0.001, so the last entry may sit within 0.001 below
                // max.
                if (Math.Abs(wavelengths.Last() - max) > 0.001)
                {
                    wavelengths.Add(max);
                }

                // The list is built low to high and reversed for a downward scan, so it always
                // runs from the start wavelength to the end.
                if (data.EndWavelength < data.StartWavelength)
                {
                    wavelengths.Reverse();
                }

                var wavelengthCalcResults = new List<WavelengthCalculationResult>();
                foreach (var wl in wavelengths)
                {
                    // Every wavelength is calculated against the motors' current named positions,
                    // with or without the separation devices as the parameters ask.
                    var x = data.IgnoreSeparationConfiguration ? GrandTopasLogic.CalculateEverythingNoSeparation(
                      Injected.OpticalDevicesConf,
                      Injected.Motors.GetNamedPositions(),
                      data.Interaction,
                       wl) : GrandTopasLogic.CalculateEverything(
                       Injected.OpticalDevicesConf,
                       Injected.SeparationDevicesConf,
                       Injected.Motors.GetNamedPositions(),
                       data.Interaction,
                       wl);
                    wavelengthCalcResults.Add(x);
                    if (x.IsSuccess == false)
                    {/* No point to continue this since it will error out later */
                        return wavelengthCalcResults;
                    }
                }

                return wavelengthCalcResults;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(data))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        private SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedInner(SmoothWavelengthSetterCalculatorParams dataIn, bool isRoundTrip, bool shouldBeFast)
        {
            try
            {
                // Outside a scan, the snapshot is refreshed so the estimate uses the motors'
                // present parameters; during a scan the saved snapshot is kept.
                if (!IsExecutingScanNow)
                {
                    lock (MotorParamsVaultLock)
                    {
                        MotorParamsVault = new MotorSpeedParametersVault(Injected.Motors);
                    }
                }

                var data = new SmoothWavelengthSetterParams();
                // Copies the calculator parameters into a new setter parameter object through a
                // JSON round trip, so only members with matching JSON names carry over.
                Newtonsoft.Json.JsonConvert.PopulateObject(Newtonsoft.Json.JsonConvert.SerializeObject(dataIn), data);
                // Uses a nominal speed that crosses the range in 3 s, for example 33.3 nm/s for
                // 100 nm; without a custom step this speed also sets the step size of the
                // wavelength list checked below.
                data.NanometersPerSeconds = Math.Abs(data.EndWavelength - data.StartWavelength) / 3d;

                var calculationResult = CalculateWavelengthSetInfos(data);
                /* check if all calculations are succesful, if not, error */
                var errorWl = calculationResult.Where(x => x.IsSuccess == false).ToList();
                var toRet = new SmoothWavelengthSetterMaxSpeedCalculationResult();
                if (errorWl.Count > 0)
                {
                    toRet.IsSuccess = false;
                    toRet.LimitingFactorErrorMessage = "Can't set wavelengths: " + string.Join(", ", errorWl.Select(x => doubleToNiceString.ToNiceString(x.Output, 6, false))) + " nm.";
                    return toRet;
                }

                // Each calculator variant gets a callback so it can rebuild the wavelength list
                // for any parameters it tries.
                var maxPossibleSpeedCalculationResult = shouldBeFast
                    ? Calculator.CalculateMaxPossibleSpeedFast(data, x => CalculateWavelengthSetInfos(x))
                    : (isRoundTrip ? Calculator.CalculateMaxPossibleSpeedForRoundTrip(data, x => CalculateWavelengthSetInfos(x)) :
                    Calculator.CalculateMaxPossibleSpeed(data, x => CalculateWavelengthSetInfos(x)));
                // A speed of zero or less counts as failure, and the calculator's text is always
                // passed on as the limiting factor.
                toRet.IsSuccess = maxPossibleSpeedCalculationResult.Item2 > 0;
                toRet.LimitingFactorErrorMessage = maxPossibleSpeedCalculationResult.Item1;
                toRet.MaxSpeed = maxPossibleSpeedCalculationResult.Item2;
                return toRet;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculatorParams, bool,bool>(dataIn, isRoundTrip, shouldBeFast))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Runs on a background task after a completed debug pass: it fills in the theoretical
        /// positions, writes the file, and checks the folder size at most once every six hours.
        /// </summary>
        private void FillMissingDebugInfoAndWriteToFile(SmoothWavelengthSettingMotorsDebugInfo positionDebug, List<WavelengthCalculationResult> wavelengthsInfo)
        {
            try
            {
                CalculateTheoreticalMotorPositionsForDebugInfo(positionDebug, wavelengthsInfo);
                WritePositionDebug(positionDebug);
                if (DateTime.UtcNow - LastPositionDebugCleanupTime > TimeSpan.FromHours(6))
                {
                    LastPositionDebugCleanupTime = DateTime.UtcNow;
                    DeleteOldPositionDebugFilesIfTheyTakeLotsOfSpace();
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSettingMotorsDebugInfo, List<WavelengthCalculationResult>>(positionDebug, wavelengthsInfo))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Every position debug file goes in this subfolder of the application temp folder.
        /// </summary>
        private string PostionDebugFolder => Path.Combine(ApplicationFolders.TempFolder, "SmoothSetterDebug");
        private void WritePositionDebug(SmoothWavelengthSettingMotorsDebugInfo pDebug)
        {
            try
            {
                System.IO.Directory.CreateDirectory(PostionDebugFolder);
                // The name starts with F or B for the pass direction, followed by the first five
                // characters of a new GUID.
                var filePath = Path.Combine(PostionDebugFolder, $"{(pDebug.IsForwardDirection ? "F" : "B")}__{Guid.NewGuid().ToString().Substring(0, 5)}.json");
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(pDebug, Newtonsoft.Json.Formatting.Indented);
                System.IO.File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSettingMotorsDebugInfo>(pDebug))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        private void DeleteOldPositionDebugFilesIfTheyTakeLotsOfSpace()
        {
            try
            {
                // The limit is 100 MiB, or 104,857,600 bytes, counted over the top-level .json
                // files only.
                var mb100 = 1024 * 1024 * 100;
                if (Directory.Exists(PostionDebugFolder))
                {
                    var dirInfo = new DirectoryInfo(PostionDebugFolder);

                    long files = dirInfo
                        .EnumerateFiles("*.json", SearchOption.TopDirectoryOnly)
                        .Sum(fi => fi.Length);

                    if (files > mb100)
                    {
                        // Frees enough to get back to 75 MiB: with 130 MiB on disk, 55 MiB must
                        // go.
                        var mustBeFreed = files - mb100 * .75;
                        double freed = 0;
                        // Oldest files by creation time are deleted first.
                        var toDel = dirInfo
                            .EnumerateFiles("*.json", SearchOption.TopDirectoryOnly)
                            .OrderBy(x => x?.CreationTimeUtc).ToList();
                        for (int fileIndex = 0; fileIndex < toDel.Count; fileIndex++)
                        {
                            var thisFileLength = toDel[fileIndex].Length;
                            try
                            {
                                // A file that cannot be deleted is skipped and not counted as
                                // freed, and deletion moves on to the next oldest file.
                                File.Delete(toDel[fileIndex].FullName);
                                freed += thisFileLength;
                            }
                            catch
                            { }
                            if (freed >= mustBeFreed)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, Arguments.Empty)
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Assumes the wavelength changed linearly with time over the recorded samples. For each
        /// sample time it works out the base wavelength at that moment, recalculates the motor
        /// positions for it, and stores them in steps beside the measured ones. Times must not be
        /// empty.
        /// </summary>
        private void CalculateTheoreticalMotorPositionsForDebugInfo(SmoothWavelengthSettingMotorsDebugInfo positionDebug, List<WavelengthCalculationResult> wavelengthsInfo)
        {
            try
            {
                var firstTime = positionDebug.Times.First();
                var totalTimeOfMovementSeconds = (positionDebug.Times.Last() - firstTime).TotalSeconds;
                var firstWl = wavelengthsInfo.First().Output;
                var wlChange = wavelengthsInfo.Last().Output - firstWl;

                var theoBaseWlOnTime = new List<double>();
                for (int i = 0; i < positionDebug.Times.Count; i++)
                {
                    // Fraction of the pass elapsed at this sample; for example, halfway through a
                    // 500 to 600 nm pass gives 550 nm.
                    var percent = (positionDebug.Times[i] - firstTime).TotalSeconds / totalTimeOfMovementSeconds;
                    var baseWavelength = firstWl + percent * wlChange;
                    theoBaseWlOnTime.Add(baseWavelength);
                }

                foreach (var baseWavelength in theoBaseWlOnTime)
                {
                    // Uses the interaction of the first result and the motors' current named
                    // positions, with or without separation as recorded for the pass.
                    var calc = positionDebug.IgnoreSeparationConfiguration ? GrandTopasLogic.CalculateEverythingNoSeparation(
                                  Injected.OpticalDevicesConf,
                                  Injected.Motors.GetNamedPositions(),
                                  wavelengthsInfo.First().Interaction,
                                  baseWavelength) : GrandTopasLogic.CalculateEverything(
                                  Injected.OpticalDevicesConf,
                                  Injected.SeparationDevicesConf,
                                  Injected.Motors.GetNamedPositions(),
                                  wavelengthsInfo.First().Interaction,
                                  baseWavelength);
                    var motorIndexInPdebug = -1;
                    foreach (var motorTouple in positionDebug.MotorIndexes)
                    {
                        motorIndexInPdebug++;
                        var motorPos = ConvertPositionToStepsIfInUnits(Injected.Motors[motorTouple], calc.MotorPositions[motorTouple]);
                        positionDebug.TheoreticalMotorPositionsOnTime[motorIndexInPdebug].Add(motorPos);
                    }

                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSettingMotorsDebugInfo, List<WavelengthCalculationResult>>(positionDebug, wavelengthsInfo))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Extends the target 5000 steps beyond ActualEndPos in the direction of travel and clamps
        /// it to 0..MaximalPosition. From 1000 to 3000 the target becomes 8000; from 3000 down to
        /// 1000, −4000 becomes 0. When start and end are equal there is no extension.
        /// </summary>
        private int CalculateMotorTargetPositionToAvoidDeceleration(MotorOneStepData current, int motorIndex)
        {
            try
            {
                /* We exceed here the motor target to be sure that motor will never decceleretate near the end of the scan as speed is calculated to be 0 at
                 * that point */
                var overCalculateWithThisSteps = current.ActualEndPos + Math.Sign(current.ActualEndPos - current.StartPos) * 5_000;
                if (overCalculateWithThisSteps < 0)
                {
                    overCalculateWithThisSteps = 0;
                }
                if (overCalculateWithThisSteps > Injected.Motors[motorIndex].MaximalPosition)
                {
                    overCalculateWithThisSteps = Injected.Motors[motorIndex].MaximalPosition;
                }

                // The cast drops any fraction, so 7999.7 becomes 7999.
                var intEndPos = (int)overCalculateWithThisSteps;
                return intEndPos;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<MotorOneStepData, int>(current, motorIndex))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// We exceed here the motor target to be sure that motor will never decceleretate near the end of the scan as speed is calculated to be 0 at
        /// that point
        /// </summary>
        private void ModifyMotorTargetPositionsToAvoidDeccelaration(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            try
            {

                for (int stageIndex = 0; stageIndex < stepsInfos.Count; stageIndex++)
                {
                    var current = stepsInfos[stageIndex];
                    var isLast = stageIndex + 1 == stepsInfos.Count;
                    /* We exceed here the motor target to be sure that motor will never decceleretate near the end of the scan as speed is calculated to be 0 at
                     * that point */
                    foreach (var motorIndex in current.Keys)
                    {
                        var calculateWithThisSteps = isLast ? (int)Math.Round(current[motorIndex].EndPos) :
                            CalculateMotorTargetPositionToAvoidDeceleration(current[motorIndex], motorIndex);
                        current[motorIndex].EndPositionAdjustedToAvoidDecceleration = calculateWithThisSteps;
                    }
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<List<Dictionary<int, MotorOneStepData>>>(stepsInfos))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }
        #endregion


        #region Interface implementation

        /// <summary>
        /// Returns as soon as setup ends, while the scan goes on in the background; only success,
        /// message and CantSetWavelength are passed back.
        /// </summary>
        SmoothWavelengthSetterResult ISmoothWavelengthSetterService.MoveFromAToB(SmoothWavelengthSetterParams wavelengthData)
        {
            try
            {
                var calculationResult = ExecuteSmoothMovementEntryPoint(wavelengthData);
                var toRet = new SmoothWavelengthSetterResult()
                {
                    IsSuccess = calculationResult.IsSucces,
                    ErrorMessage = calculationResult.ErrorMessage,
                    CantSetWavelength = calculationResult.CantSetWavelength
                };
                return toRet;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterParams>(wavelengthData))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }



        /// <summary>
        /// One-way maximum speed using the full calculation, not the fast estimate Prepare uses.
        /// </summary>
        SmoothWavelengthSetterMaxSpeedCalculationResult ISmoothWavelengthSetterService.CalculateMaxPossibleSpeedForSmoothMovement(SmoothWavelengthSetterCalculatorParams wavelengthData)
        {
            try
            {
                return CalculateMaxPossibleSpeedInner(wavelengthData, false, false);
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculatorParams>(wavelengthData))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        /// <summary>
        /// Round-trip variant of the estimate above; it differs only in which calculator method is
        /// called.
        /// </summary>
        SmoothWavelengthSetterMaxSpeedCalculationResult ISmoothWavelengthSetterService.CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(SmoothWavelengthSetterCalculatorParams wavelengthData)
        {
            try
            {
                return CalculateMaxPossibleSpeedInner(wavelengthData, true, false);
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<SmoothWavelengthSetterCalculatorParams>(wavelengthData))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        void ISmoothWavelengthSetterService.StopScanImmediately()
        {
            try
            {
                // A request while no scan runs is ignored, so it cannot carry over into the next
                // scan; the flags are cleared again when the running scan ends.
                if (IsExecutingScanNow)
                {
                    StopScanImmediately = true;
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, Arguments.Empty)
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }


        void ISmoothWavelengthSetterService.StopScanOnEndpoint()
        {
            try
            {
                // Same rule as the immediate stop: recorded only while a scan is running.
                if (IsExecutingScanNow)
                {
                    StopScanOnEndpoint = true;
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, Arguments.Empty)
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        void ISmoothWavelengthSetterService.StopScanOnStartingPosition()
        {
            try
            {
                // Recorded only while a scan is running; it takes effect after the next backward
                // pass.
                if (IsExecutingScanNow)
                {
                    StopScanOnStartingPosition = true;
                }
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, Arguments.Empty)
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }

        SmoothWavelengthSetterStatus ISmoothWavelengthSetterService.GetStatus()
        {
            try
            {
                // IsStopScheduled comes from StopScan, so a stop caused by a flagged pass is not
                // reported here.
                var toRet = new SmoothWavelengthSetterStatus
                {
                    IsRunning = IsExecutingScanNow,
                    IsStopScheduled = StopScan,
                    RepeatsLeft = RepeatsLeftForCurrentScan,
                    NanometersPerSecondIncludingStartStop = ActualScanSpeedForCurrentScan,
                };
                return toRet;
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, Arguments.Empty)
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }




        #region IDisposable Support

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Requests an immediate stop, then waits up to 100 × 20 ms = 2 s for the scan
                    // task to clear the running flag. The saved parameters are restored whether or
                    // not it cleared.
                    StopScanImmediately = true;
                    for (int i = 0; IsExecutingScanNow == true && i < 100; i++)
                    {
                        Thread.Sleep(20);
                    }
                    MotorParamsVault.Restore(Injected.Motors);
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        #region Helper methods 

        /// <summary>
        /// Measures raw motor response. It drives the listed motors to step 4000 and waits for
        /// them, then sets the target to 18000 and reads positions in a tight loop until any motor
        /// passes 12000. After that it sends them back to 4000 and writes the readings to a debug
        /// file.
        /// </summary>
        public void DoMotorPositionReadDebug(List<int> motorIndexes)
        {
            try
            {
                var startPos = 4000;
                var endPos = 18000;
                var measureTill = 12000;
                // The first listed motor is given as master, so an empty list throws here.
                var pDebug = new SmoothWavelengthSettingMotorsDebugInfo(motorIndexes, 10000, motorIndexes.First(), isDirectionForward: true);
                motorIndexes.ForEach(x => Injected.Motors[x].TargetPosition = startPos);
                var startTargets = motorIndexes.Select(x => Tuple.Create(x, startPos)).ToList();
                var reachedStart = WaitWillAllMotorsReachedTargetDestinations(startTargets);
                Thread.Sleep(40);
                var start = PreciseTimer.UtcNow;
                motorIndexes.ForEach(x => Injected.Motors[x].TargetPosition = endPos);
                while (true)
                {
                    var positionsNow = new List<int>();
                    var motorIndex = 0;
                    for (int i = 0; i < motorIndexes.Count; i++)
                    {
                        var motorPos = Injected.Motors[motorIndexes[i]].GetFreshMotorActualPositon();
                        pDebug.ActualMotorPositionsOnTime[motorIndex].Add(motorPos);
                        // The theoretical series just repeats the start position. No time stamps
                        // are recorded in this routine, only positions.
                        pDebug.TheoreticalMotorPositionsOnTime[motorIndex].Add(startPos);
                        motorIndex++;
                        positionsNow.Add(motorPos);
                    }
                    if (positionsNow.Any(x => x > measureTill))
                    {
                        break;
                    }
                }
                motorIndexes.ForEach(x => Injected.Motors[x].TargetPosition = startPos);
                WritePositionDebug(pDebug);
            }
            catch (Exception ex)
            {
                var args = new MethodExecutionArgs(this, new Arguments<List<int>>(motorIndexes))
                {
                    Method = MethodBase.GetCurrentMethod()
                };
                args.Exception = ex;
                ExceptionAspect.Instance.OnException(args);
                throw;
            }
        }
        #endregion

        #endregion

    }
}
