/*
 * Closes a control loop between a stream of power meter readings and a motor. Each reading for the
 * configured meter index goes to NewPowerArrived, which averages it over a time window, compares
 * it with the setpoint and refreshes status flags that raise PropertyChanged. When every readiness
 * and sanity check passes, a PID correction scaled by SheduleGain moves the motor target. If power
 * strays 20% or more from the setpoint, feedback turns off, the motor goes to the best recorded
 * earlier position and a message is published on GeneralMessageOccured. _Calibrate sweeps the
 * motor out from its start position in growing steps and records power at each step.
 */
#nullable enable
using EvmeVia.Software.PIDController;
using Mint.Services;
using MoreLinq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Cyotek.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Mint.Sensing
{
    public partial class PowerFeedback : INotifyPropertyChanged, IDisposable
    {
        #region data members
        /// <summary>
        /// Set by the first Dispose call; NewPowerArrived checks it so readings that arrive after
        /// disposal are dropped.
        /// </summary>
        private bool disposedValue;
        private double _LastMeasuredPower;
        private double _LastCorrection;
        /// <summary>
        /// Backing field of _Setpoint; write it only through _Setpoint so the Setpoint and
        /// HasValidSetpoint notifications fire.
        /// </summary>
        private double _Setpoint_;
        /// <summary>
        /// Setpoint expressed before the out-of-band multiplier; NewPowerArrived derives the
        /// working setpoint from it as this value times Injected.MeasuredPowerOutOfBandMultiplier.
        /// </summary>
        private double _SetpointNormalizedToFullOutputPower;
        private PowerMeterData? _LastMeasured;
        private PowerMeterData? _LastMeasuredForSetpoint;
        private PowerMeterData? _LastSetpointSnapshot;
        private bool _IsOutputMatch;
        private bool _IsPowerSane;
        private bool _IsAveragingBufferSane;
        private bool _IsGoodEnough;
        private bool _IsMotorReady;
        private bool _IsMotorTargetPositionInRange;
        private bool _IsFeedbackEnabled_;
        /// <summary>
        /// Starts at default(DateTime), so SinceMotorLastMoved is very large until the first move,
        /// and the settle wait in NewPowerArrived passes at once.
        /// </summary>
        private DateTime _MotorLastMovedUTC;
        #endregion
        #region events
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propertyName with the calling member, so property setters can
        /// call OnPropertyChanged() with no argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Messages are pushed here with OnNext; outside code sees them only through the read-only
        /// GeneralMessageOccured view.
        /// </summary>
        protected readonly Subject<GeneralPurposeMessage> GeneralMessageOccuredSub = new Subject<GeneralPurposeMessage>();

        #endregion
        #region private data
        /// <summary>
        /// One record per correction step, holding the averaged power, setpoint and motor position
        /// at that moment; the fallback search in NewPowerArrived scans these.
        /// </summary>
        private class PowerMeterStateBag
        {
            public double MeasuredPower { get; set; }
            public double Setpoint { get; set; }
            public double MotorPosition { get; set; }
            public DateTime TimeStampUTC { get; set; }
        }

        /// <summary>
        /// Ring of 1024 entries; with overwrite allowed, Put on a full buffer replaces the oldest
        /// record instead of failing.
        /// </summary>
        private CircularBuffer<PowerMeterStateBag> PreviousStates { get; } = new(1024, true);
        /// <summary>
        /// Point recorded by _Calibrate: the motor target, the power of the last reading and the
        /// local time.
        /// </summary>
        private class CalibrationSnapshot
        {
            public DateTime Time { get; set; }
            public double Power { get; set; }
            public double MotorPosition { get; set; }
        }

        /// <summary>
        /// Completed by GetCurrentPowerForNewSetpoint with the first usable reading; once
        /// completed, further readings are ignored until a new instance replaces it.
        /// </summary>
        private TaskCompletionSource<bool> _SetpointAveragerCompletion = new TaskCompletionSource<bool>();
        /// <summary>
        /// Rolling mean and standard deviation over a time window; it starts at 3 s and
        /// NewPowerArrived resizes it to Configuration.SecondsToAverage.
        /// </summary>
        private Utils.TimedStdAvgCalc _AveragingBuffer = new Utils.TimedStdAvgCalc(TimeSpan.FromSeconds(3));
        public IObservable<GeneralPurposeMessage> GeneralMessageOccured => GeneralMessageOccuredSub.AsObservable();

        /// <summary>
        /// Subscriptions collected here are disposed together in Dispose.
        /// </summary>
        private List<IDisposable> StuffToDispose { get; } = new List<IDisposable>();
        #endregion

        #region ctors
        /// <summary>
        /// Injected must be assigned before PID is built, because Configuration reads through
        /// Injected.
        /// </summary>
        internal PowerFeedback(IPowerFeedbackInjection injected, int index, IObservable<PowerMeterData> powerObservable)
        {
            this.Index = index;
            this.PowerMeter = powerObservable;
            this.Injected = injected;
            PID = new PIDController()
            {
                Settings = Configuration.PID
            };

            // The Where predicate reads Configuration.PowerMeterIndex for every item, so a changed
            // index applies to the next reading. Only matching readings reach NewPowerArrived.
            StuffToDispose.Add(this.PowerMeter.Where(x => x.Index == Configuration.PowerMeterIndex).Subscribe(this.NewPowerArrived));
        }

        /// <summary>
        /// Leaves Index at 0 and Injected, PID and PowerMeter null, and subscribes to nothing.
        /// </summary>
        public PowerFeedback()
        {
        }

        private IPowerFeedbackInjection Injected { get; }

        #endregion
        #region public props

        public int Index { get; }

        /// <summary>
        /// Looked up through Injected on every access, so configuration edits take effect on the
        /// next reading; the result can be null.
        /// </summary>
        public PowerFeedbackConfiguration? Configuration { get => Injected.Configuration(Index); }

        public double LastMeasuredPower
        {
            get { return _LastMeasuredPower; }
            // Like the other setters here, it skips equal values, so PropertyChanged fires only on
            // a real change.
            private set { if (_LastMeasuredPower == value) return; _LastMeasuredPower = value; OnPropertyChanged(); }
        }

        public double LastCorrection
        {
            get { return _LastCorrection; }
            private set { if (_LastCorrection == value) return; _LastCorrection = value; OnPropertyChanged(); }
        }

        private TaskCompletionSource<bool> SetpointAveragerCompletion
        {
            get { return _SetpointAveragerCompletion; }
            set { if (Equals(_SetpointAveragerCompletion, value)) return; _SetpointAveragerCompletion = value; OnPropertyChanged(); }
        }

        private Utils.TimedStdAvgCalc AveragingBuffer
        {
            get { return _AveragingBuffer; }
            set { if (Equals(_AveragingBuffer, value)) return; _AveragingBuffer = value; OnPropertyChanged(); }
        }

        public async Task SetCurrentPowerAsSetpoint()
        {
            // NaN stands in for the explicit target because currentPower selects the measured
            // value.
            await _SetNewSetpoint(currentPower: true, explicitTarget: double.NaN);
        }

        public async Task SetExplicitSetpoint(double power)
        {
            await _SetNewSetpoint(currentPower: false, explicitTarget: power);
        }

        public double Setpoint
        {
            get { return _Setpoint; }
        }

        private double _Setpoint
        {
            get { return _Setpoint_; }
            // HasValidSetpoint is notified too because it changes together with the setpoint.
            set { if (_Setpoint_ == value) return; _Setpoint_ = value; OnPropertyChanged(nameof(Setpoint)); OnPropertyChanged(nameof(HasValidSetpoint)); OnPropertyChanged(nameof(_Setpoint)); }
        }

        private double SetpointNormalizedToFullOutputPower
        {
            get { return _SetpointNormalizedToFullOutputPower; }
            set { if (_SetpointNormalizedToFullOutputPower == value) return; _SetpointNormalizedToFullOutputPower = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Takes only readings that are unlatched, valid and carry a value, and only the first one
        /// after the completion source is reset. The IsCompleted check keeps SetResult from being
        /// called twice, which would throw.
        /// </summary>
        private void GetCurrentPowerForNewSetpoint(PowerMeterData data)
        {
            if (data.IsLastValidLatched)
                return;
            if (!data.LastMeasured.IsValid)
                return;

            if (!data.LastMeasured.HasValue)
                return;

            if (SetpointAveragerCompletion.Task.IsCompleted)
                return;

            LastMeasuredForSetpoint = data;

            SetpointAveragerCompletion.SetResult(true);
        }

        /// <summary>
        /// Feedback is off while the new setpoint is captured, so NewPowerArrived moves nothing in
        /// between. The re-enable is refused by IsFeedbackEnabled when no valid setpoint resulted.
        /// </summary>
        public async Task LockToCurrent()
        {
            this.IsFeedbackEnabled = false;
            await SetCurrentPowerAsSetpoint();
            this.IsFeedbackEnabled = true;
        }

        private PowerMeterData? LastMeasured
        {
            get { return _LastMeasured; }
            set { if (Equals(_LastMeasured, value)) return; _LastMeasured = value; OnPropertyChanged(); }
        }

        private PowerMeterData? LastMeasuredForSetpoint
        {
            get { return _LastMeasuredForSetpoint; }
            set { if (Equals(_LastMeasuredForSetpoint, value)) return; _LastMeasuredForSetpoint = value; OnPropertyChanged(); }
        }

        private PowerMeterData? LastSetpointSnapshot
        {
            get { return _LastSetpointSnapshot; }
            set { if (Equals(_LastSetpointSnapshot, value)) return; _LastSetpointSnapshot = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Runs once per matching reading and is the only place where feedback corrections move the
        /// motor.
        /// </summary>
        private void NewPowerArrived(PowerMeterData data)
        {
            if (this.disposedValue)
                return;

            if (Configuration?.IsEnabled != true)
                return;

            LastMeasured = data;

            // The window is replaced only when it differs by more than 0.01 s, not on every
            // reading.
            if (Math.Abs(Configuration.SecondsToAverage - AveragingBuffer.RangeAsSeconds) > 0.01)
            {
                AveragingBuffer.Range = TimeSpan.FromSeconds(Configuration.SecondsToAverage);
            }

            // The setpoint is re-derived from the normalized value times the out-of-band
            // multiplier when it is more than 1% away from the current one, and the integral
            // restarts because the target moved. When both are zero, 0/0 gives NaN and the block is
            // skipped.
            if (Math.Abs(SetpointNormalizedToFullOutputPower * Injected.MeasuredPowerOutOfBandMultiplier / Setpoint - 1) > 0.01)
            {
                _Setpoint = SetpointNormalizedToFullOutputPower * Injected.MeasuredPowerOutOfBandMultiplier;
                PID.ResetIntegral();
            }

            // PID settings are re-read on every reading, so tuning changes apply at once.
            PID.Settings = Configuration.PID;

            // Latched, invalid or empty readings, or a setpoint that is not positive, take the
            // else branch and report zero power.
            if (!data.IsLastValidLatched && data.LastMeasured.IsValid && data.LastMeasured.HasValue && Setpoint > 0)
            {
                double measured = data.LastMeasured.Value;

                AveragingBuffer.Add(DateTime.UtcNow, measured);

                // A reading from a different source than the setpoint snapshot clears both
                // setpoint forms and disables feedback. Setpoint is then 0, so later readings take
                // the else branch until a new setpoint is set.
                IsOutputMatch = CheckCurrentOutputMatchesSetpointSource(data);
                if (!IsOutputMatch)
                {
                    _Setpoint = 0;
                    SetpointNormalizedToFullOutputPower = 0;
                    IsFeedbackEnabled = false;
                }

                IsMotorReady = CheckIsMotorReady();
                IsGoodEnough = GetIsGoodEnough(measured);
                IsPowerSane = CheckIsPowerSane(measured);
                IsAveragingBufferSane = CheckIsAveragingBufferSane();

                // Acts only after the motor has been still for a full averaging window, so the
                // average reflects the current position. Example: with SecondsToAverage 2 and a
                // move 1.5 s ago, nothing happens.
                if (SinceMotorLastMoved.TotalSeconds >= Configuration.SecondsToAverage)
                {
                    LastMeasuredPower = AveragingBuffer.LastAverage;
                    // Fallback path: the average is steady but power is 20% or more from the
                    // setpoint.
                    if (this.IsFeedbackEnabled && IsOutputMatch && IsAveragingBufferSane && !IsPowerSane)
                    {
                        var lst = PreviousStates.ToArray().ToList();
                        var now = DateTime.UtcNow;
#pragma warning disable CS8604 // Possible null reference argument.
                        // Picks a past record with the same setpoint and a position strictly
                        // inside the valid range, maximizing power discounted by age as
                        // power/(1+minutes/15). Example: 10 recorded 15 minutes ago scores 5,
                        // which loses to 6 recorded now. FirstOrDefault yields null if nothing
                        // matches.
                        var mostProb = lst.Where(d => d.Setpoint == Setpoint && d.MotorPosition > Configuration.ValidMotorRange.Start && d.MotorPosition < Configuration.ValidMotorRange.End)
                                          .MaxBy(d => d.MeasuredPower / (1 + (now - d.TimeStampUTC).TotalMinutes / 3 / 5))
                                          .FirstOrDefault();
                        if (mostProb != null)
                            Motor.TargetPositionInSuperUnits = mostProb.MotorPosition;

#pragma warning restore CS8604 // Possible null reference argument.
                        IsFeedbackEnabled = false;//power too far away from the setpoint, motor can't work with such big difference
                        GeneralMessageOccuredSub.OnNext(new GeneralPurposeMessage($"Power feedback for motor {Motor.Title} has been disabled, power is too far away from the setpoint."));
                    }
                    else if (IsOutputMatch && IsFeedbackEnabled && IsMotorReady && !IsGoodEnough && IsPowerSane && IsAveragingBufferSane)
                    {
                        // Every correction step is recorded, so it can later serve as a fallback
                        // position.
                        PreviousStates.Put(new PowerMeterStateBag()
                        {
                            MeasuredPower = LastMeasuredPower,
                            MotorPosition = Motor.ActualPositionInSuperUnits,
                            Setpoint = Setpoint,
                            TimeStampUTC = DateTime.UtcNow
                        });

                        // The PID receives the measured/setpoint ratio, not the raw power.
                        // Example: 97 against a setpoint of 100 gives 0.97.
                        double delta = LastMeasuredPower / Setpoint;
                        double corr = PID.NewValueMeasured(delta);
                        if (Configuration.Invert)
                            corr *= -1;
                        // Near the target the correction is scaled down further; see SheduleGain.
                        corr = corr * SheduleGain();
                        double newPos = Motor.ActualPositionInSuperUnits + corr;

                        // A target outside ValidMotorRange is not sent to the motor; instead the
                        // integral is reset.
                        IsMotorTargetPositionInRange = Configuration.ValidMotorRange.IsValueInRange(newPos);

                        if (IsMotorTargetPositionInRange)
                        {
                            // Compared in motor steps, so a correction smaller than one step
                            // issues no move, leaves MotorLastMovedUTC unchanged and reports a
                            // correction of 0.
                            var targetSteps = Motor.ConvertUnitsToSteps(Motor.ConvertSuperUnitsToUnits(newPos));
                            var currentTargetSteps = Motor.TargetPosition;
                            if (targetSteps != currentTargetSteps)
                            {
                                LastCorrection = corr;
                                Motor.TargetPositionInSuperUnits = newPos;
                                this.MotorLastMovedUTC = DateTime.UtcNow;
                            }
                            else
                                LastCorrection = 0.0;
                        }
                        else
                        {
                            LastCorrection = 0.0;
                            PID.ResetIntegral();
                        }
                    }
                }
            }
            else
            {
                LastMeasuredPower = 0;
            }
        }

        /// <summary>
        /// Returns 1 when the PID absolute error is above 0.003; otherwise returns
        /// 1/(1+2·error/0.003). Example: error 0 gives 1, error 0.0015 gives 0.5, and error 0.003
        /// gives 1/3.
        /// </summary>
        private double SheduleGain()
        {
            var comparisonValue = (0.003);
            if (PID.CurrentAbsoluteError > comparisonValue)
                return 1;
            int maxDeceleration = 3;
            var extraDeceleration = 1 + ((maxDeceleration - 1) * PID.CurrentAbsoluteError / comparisonValue);

            return 1.0 / (extraDeceleration);
        }

        public bool IsOutputMatch
        {
            get { return _IsOutputMatch; }
            private set { if (_IsOutputMatch == value) return; _IsOutputMatch = value; OnPropertyChanged(); }
        }


        public bool IsPowerSane
        {
            get { return _IsPowerSane; }
            private set { if (_IsPowerSane == value) return; _IsPowerSane = value; OnPropertyChanged(); }
        }
        public bool IsAveragingBufferSane
        {
            get { return _IsAveragingBufferSane; }
            private set { if (_IsAveragingBufferSane == value) return; _IsAveragingBufferSane = value; OnPropertyChanged(); }
        }
        public bool IsGoodEnough
        {
            get { return _IsGoodEnough; }
            private set { if (_IsGoodEnough == value) return; _IsGoodEnough = value; OnPropertyChanged(); }
        }
        public bool IsMotorReady
        {
            get { return _IsMotorReady; }
            private set { if (_IsMotorReady == value) return; _IsMotorReady = value; OnPropertyChanged(); }
        }

        public bool IsMotorTargetPositionInRange
        {
            get { return _IsMotorTargetPositionInRange; }
            private set { if (_IsMotorTargetPositionInRange == value) return; _IsMotorTargetPositionInRange = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Not ready when the motor is missing, unavailable, moving, homing, or has any switch
        /// pressed.
        /// </summary>
        private bool CheckIsMotorReady()
        {
            var m = this.Motor;
            if (m == null)
                return false;
            if (!m.IsAvailable || m.IsMoving || m.IsAnySwitchPressed || m.IsHoming)
                return false;
            return true;
        }

        /// <summary>
        /// Compares a reading with the snapshot taken when the setpoint was set. A missing snapshot
        /// or an invalid value on either side fails. Interaction and wavelength are compared only
        /// when the snapshot carries that information; otherwise any valid reading matches.
        /// </summary>
        private bool CheckCurrentOutputMatchesSetpointSource(PowerMeterData powerData)
        {
            if (LastSetpointSnapshot == null)
                return false;   //should not be the case

            var last = LastSetpointSnapshot.LastMeasured;
            var current = powerData.LastMeasured;
            if (!last.IsValid || !current.IsValid)
                return false;

            if (last.HasInteractionOrWavelengthInfo)
            {
                if (last.Interaction != current.Interaction)
                    return false;
                if (!last.Wavelength.Equals(current.Wavelength))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Sane means: the buffer has data, the standard deviation is at most 5%, the full window
        /// is filled unless the window is shorter than 1 s, and it holds no NaN.
        /// </summary>
        private bool CheckIsAveragingBufferSane()
        {
            var buffer = AveragingBuffer;
            if (buffer.DataCount == 0)
                return false;
            if (buffer.LastStandardDeviationPercent > 5)
                return false;
            if (!buffer.IsFullRangeFilled && buffer.RangeAsSeconds >= 1)
                return false;
            if (buffer.NumberOfNaNs != 0)
                return false;

            return true;
        }
        private bool CheckIsPowerSane(double measured)
        {
            // Example: with a setpoint of 100, a reading of 85 (15%) is sane, while 80 (exactly
            // 20%) is not, because the comparison is strict.
            return Math.Abs((measured - Setpoint) / Setpoint) * 100 < 20;//power has to be within 20% from setpoint to allow some feedback
        }
        private bool GetIsGoodEnough(double measured)
        {
            // Inclusive bound. Example: with MaxDiffOkPercent 1 and a setpoint of 100, a reading
            // of 99 counts as good enough, so no correction step runs.
            return (Math.Abs((measured - Setpoint) / Setpoint) * 100) <= Configuration.MaxDiffOkPercent;
        }

        /// <summary>
        /// Reads the motor target rather than its actual position; LastMeasured must be non-null
        /// and carry a value.
        /// </summary>
        CalibrationSnapshot GetCurrentSnapshot()
        {
            return new CalibrationSnapshot()
            {
                MotorPosition = Motor.TargetPositionInSuperUnits,
                Power = this.LastMeasured.LastMeasured.Value,
                Time = DateTime.Now
            };
        }
        /// <summary>
        /// Each probe position is startupPos ± 1e-3·stepBase^iteration, measured from the start
        /// position rather than added to the previous probe. Example: with stepBase 2 the offsets
        /// are 0.001, 0.002, 0.004 and so on. The sweep goes up first, then down, and stops on the
        /// second break-away.
        /// </summary>
        private async Task<System.Collections.Generic.List<CalibrationSnapshot>> _Calibrate(double breakAwayRelativePowerChange,
                                                                                             double stepBase,
                                                                                             CancellationToken cancel)
        {
            var startup = GetCurrentSnapshot();

            var startupPos = this.Motor.ActualPositionInSuperUnits;

            bool directionUp = true;
            double minStepSize = 1e-3;
            int iteration = 0;

            var snapshots = new List<CalibrationSnapshot>();
            snapshots.Add(startup);

            while (true)
            {
                var step = (directionUp ? 1 : -1) * minStepSize * Math.Pow(stepBase, iteration);

                var newMotorPos = startupPos + step;
                var canSetPos = Configuration.ValidMotorRange.IsValueInRange(newMotorPos);
                if (canSetPos)
                {
                    Motor.TargetPositionInSuperUnits = newMotorPos;
                    await WaitTillMotorReachedPosition(TimeSpan.FromSeconds(10), cancel);
                    await Task.Delay(100);//allow power to equalize
                }

                var current = GetCurrentSnapshot();

                // Example: with breakAwayRelativePowerChange 0.1, a power ratio outside 0.9 to 1.1
                // against the start, or an out-of-range position, ends the current direction. The
                // failing point is not added to the list.
                if (!canSetPos || (current.Power / startup.Power < (1.0 - breakAwayRelativePowerChange)) || (current.Power / startup.Power > (1.0 + breakAwayRelativePowerChange)))
                {
                    if (!directionUp)
                        break;
                    else
                    {
                        // Reversal restarts at iteration 0, so the downward sweep begins again
                        // with the smallest step.
                        directionUp = false; //change direction, still have some extra space on the other side probably
                        iteration = 0;
                        continue;
                    }
                }

                snapshots.Add(current);

                iteration++;
            }

            // After both directions the motor returns to the start position, with up to 20 s to
            // arrive.
            this.Motor.TargetPositionInSuperUnits = startupPos;
            await WaitTillMotorReachedPosition(TimeSpan.FromSeconds(20), cancel);

            return snapshots;
        }
        /// <summary>
        /// IsMoving is first checked 500 ms after the call, then polled every 50 ms. Returns true
        /// once the motor is still, false after the timeout, and throws TaskCanceledException on
        /// cancellation. _Calibrate ignores the result.
        /// </summary>
        private async Task<bool> WaitTillMotorReachedPosition(TimeSpan timeout, CancellationToken cancel)
        {
            DateTime start = DateTime.UtcNow;
            await Task.Delay(500);
            while (true)
            {
                if (!this.Motor.IsMoving)
                    return true;

                if ((DateTime.UtcNow - start) > timeout)
                    return false;

                if (cancel.IsCancellationRequested)
                    throw new TaskCanceledException();

                await Task.Delay(50);
            }
        }
        private bool _IsFeedbackEnabled
        {
            get { return _IsFeedbackEnabled_; }
            set { if (_IsFeedbackEnabled_ == value) return; _IsFeedbackEnabled_ = value; OnPropertyChanged(nameof(IsFeedbackEnabled)); OnPropertyChanged(nameof(_IsFeedbackEnabled)); }
        }
        /// <summary>
        /// Enabling is refused without a valid setpoint; any accepted change resets the PID
        /// integral. The notification fires even when the change is refused, so listeners re-read
        /// the unchanged value.
        /// </summary>
        public bool IsFeedbackEnabled { get => _IsFeedbackEnabled; set { if (IsFeedbackEnabled == value) return; if (!(value && !HasValidSetpoint)) { _IsFeedbackEnabled = value; PID.ResetIntegral(); } OnPropertyChanged(nameof(IsFeedbackEnabled)); } }

        private DateTime MotorLastMovedUTC
        {
            get { return _MotorLastMovedUTC; }
            // SinceMotorLastMoved is derived from this value, so it is notified as well.
            set { if (DateTime.Equals(_MotorLastMovedUTC, value)) return; _MotorLastMovedUTC = value; OnPropertyChanged(nameof(SinceMotorLastMoved)); OnPropertyChanged(nameof(MotorLastMovedUTC)); }
        }

        public TimeSpan SinceMotorLastMoved { get => DateTime.UtcNow - MotorLastMovedUTC; }

        public PIDController PID { get; }
        /// <summary>
        /// Resolved from Configuration.MotorIndex on every access; the result is nullable.
        /// </summary>
        private CommonMotorClientBase? Motor { get => Injected.MaybeGetMotor(Configuration!.MotorIndex); }

        /// <summary>
        /// Reports 0 when no motor is resolved.
        /// </summary>
        public double Position { get => Motor?.ActualPositionInSuperUnits ?? 0; }

        private IObservable<PowerMeterData> PowerMeter { get; }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call disposes the subscriptions; setting disposedValue also makes
            // NewPowerArrived drop later readings.
            if (!disposedValue)
            {
                if (disposing)
                {
                    StuffToDispose.ForEach(d => d?.Dispose());
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
