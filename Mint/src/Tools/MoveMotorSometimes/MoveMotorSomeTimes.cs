/*
 * Moves a motor by a configured number of steps each time output has been enabled for a configured
 * number of hours at one position. The motor reverses at the ends of its range and steps past
 * forbidden ranges. SingleMotorConfiguration holds the observable settings, SingleMotorMover does
 * the work on a periodic UpdateStateHelper, and the status and persist classes carry its state out
 * for display and for restoring it later. Each tick adds the tick period to the open-output time,
 * resets that time when the motor target was changed elsewhere, and moves the motor and resets the
 * time once the configured hours are reached.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Utils;
using Utils.Telemetry;

namespace Mint.Tools.MoveMotorSometimes
{
    /// <summary>
    /// Data-contract settings for one motor; each setter raises PropertyChanged only when the value
    /// actually changes.
    /// </summary>
    [DataContract]
    public class SingleMotorConfiguration : INotifyPropertyChanged
    {
        [DataMember]
        public int Index
        {
            get => index;
            set
            {
                if (index == value) return;
                index = value;
                OnPropertyChanged(nameof(Index));
            }
        }
        private int index;

        /// <summary>
        /// Derived from MoveEveryNHours and not serialized: 1 hour gives 3,600,000 and 0.5 hours
        /// gives 1,800,000.
        /// </summary>
        public int MoveEveryNMillisecods => (int)(MoveEveryNHours * 3600 * 1000);

        [DataMember]
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
        private bool isEnabled;

        [DataMember]
        public int StepsToMove
        {
            get => stepsToMove;
            set
            {
                if (stepsToMove == value) return;
                stepsToMove = value;
                OnPropertyChanged(nameof(StepsToMove));
            }
        }
        private int stepsToMove = 1;

        [DataMember]
        public double MoveEveryNHours
        {
            get => moveEveryNHours;
            set
            {
                if (moveEveryNHours == value) return;
                moveEveryNHours = value;
                // The derived millisecond value changes with the hours, so its change is raised
                // too.
                OnPropertyChanged(nameof(MoveEveryNMillisecods));
                OnPropertyChanged(nameof(MoveEveryNHours));
            }
        }
        private double moveEveryNHours = 1;

        [DataMember]
        public FullyObservableCollection<RangeToAvoid> ForbiddenRanges
        {
            get => forbiddenRanges;
            set
            {
                // Equals compares the current and new collections; an equal collection leaves the
                // field alone and raises nothing.
                if (Equals(ForbiddenRanges, value)) return;
                forbiddenRanges = value;
                OnPropertyChanged(nameof(ForbiddenRanges));
            }
        }
        private FullyObservableCollection<RangeToAvoid> forbiddenRanges = new FullyObservableCollection<RangeToAvoid>();

        /// <summary>
        /// Not a DataMember, so it is not part of the data contract; MoveMotorStepSize fills it
        /// from the motor title.
        /// </summary>
        public string MotorTitle
        {
            get => motorTitle;
            set
            {
                if (string.Equals(motorTitle, value, StringComparison.Ordinal)) return;
                motorTitle = value;
                OnPropertyChanged(nameof(MotorTitle));
            }
        }
        private string motorTitle;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MotorMoversStatus
    {
        public List<SingleMotorMoverStatus> Motors { get; set; } = new List<SingleMotorMoverStatus>();
    }

    public class SingleMotorMoverStatus
    {
        public bool IsDirectionUp { get; set; } 

        public double TimeOnThisPositionWithShutterOpenSeconds { get; set; }
        /// <summary>
        /// The hh\:mm\:ss format shows only the hours component, so whole days are dropped: 90000
        /// seconds (one day and one hour) reads 01:00:00.
        /// </summary>
        public string TimeOnThisPositionWithShutterOpenFormatted => TimeSpan.FromSeconds(TimeOnThisPositionWithShutterOpenSeconds).ToString("hh\\:mm\\:ss");

        public bool IsEnabled { get; set; }

        public int Index { get; set; }
    }

    /// <summary>
    /// Saved state of one mover; SingleMotorMover restores the open-output time only when
    /// MotorPosition matches the motor's current target.
    /// </summary>
    public class SingleMotorMoverPersistData
    {
        public double TimeOnThisPositionWithShutterOpenSeconds { get; set; } = TimeSpan.FromSeconds(0).TotalSeconds;

        public int MotorPosition { get; set; }

        public int MotorIndex { get; set; }

        public bool IsDirectionUp { get; set; }
    }

    public class MoveMotorsPersistData
    {
        public List<SingleMotorMoverPersistData> Motors { get; set; } = new List<SingleMotorMoverPersistData>();
    }

    /// <summary>
    /// Drives one motor from the configuration returned by GetConfig, which is called again on each
    /// use, so edits apply on the next tick.
    /// </summary>
    internal class SingleMotorMover : IDisposable, INotifyPropertyChanged
    {
        private UpdateStateHelper Looper
        {
            get => looper;
            set
            {
                if (Equals(looper, value)) return;
                looper = value;
                OnPropertyChanged();
            }
        }
        private UpdateStateHelper looper;

        private Func<SingleMotorConfiguration> GetConfig { get; } 

        /// <summary>
        /// Captured from the configuration once in the constructor; the tick and move paths read
        /// Index from the configuration again instead.
        /// </summary>
        public int MotorIndex { get; }

        private Func<int, CommonMotorClientBase> GetMotor { get; }
        private Func<bool> GetIsOutputEnabled { get; }

        public bool IsDirectionUp
        {
            get => isDirectionUp;
            private set
            {
                if (isDirectionUp == value) return;
                isDirectionUp = value;
                OnPropertyChanged(nameof(IsDirectionUp));
            }
        }
        private bool isDirectionUp;

        public TimeSpan TimeOnThisPositionWithShutterOpen
        {
            get => timeOnThisPositionWithShutterOpen;
            private set
            {
                if (TimeSpan.Equals(timeOnThisPositionWithShutterOpen, value)) return;
                timeOnThisPositionWithShutterOpen = value;
                OnPropertyChanged(nameof(TimeOnThisPositionWithShutterOpen));
            }
        }
        private TimeSpan timeOnThisPositionWithShutterOpen = TimeSpan.FromSeconds(0);

        /// <summary>
        /// Period of the current looper, which is also the amount added to the open-output time per
        /// tick.
        /// </summary>
        private int LastTimerPeriodMilliseconds 
        {
            get => lastCalculatedPeriodMilliseconds;
            set
            {
                if (lastCalculatedPeriodMilliseconds == value) return;
                lastCalculatedPeriodMilliseconds = value;
                OnPropertyChanged(nameof(LastTimerPeriodMilliseconds));
            }
        }
        private int lastCalculatedPeriodMilliseconds;

        /// <summary>
        /// Motor target recorded at the end of the last tick; a different target on the next tick
        /// means the motor was moved elsewhere, and the open-output time starts over.
        /// </summary>
        private int LastSeenTargetPosition
        {
            get => lastSeenTargetPosition;
            set
            {
                if (lastSeenTargetPosition == value) return;
                lastSeenTargetPosition = value;
                OnPropertyChanged(nameof(LastSeenTargetPosition));
            }
        }
        private int lastSeenTargetPosition;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public SingleMotorMoverStatus GetStatus()
        {
            return new SingleMotorMoverStatus()
            {
                IsDirectionUp = IsDirectionUp,
                IsEnabled = GetConfig().IsEnabled,
                TimeOnThisPositionWithShutterOpenSeconds = TimeOnThisPositionWithShutterOpen.TotalSeconds,
                Index = MotorIndex
            };
        }

        /// <summary>
        /// MotorPosition is the last seen target, the same value the constructor later compares
        /// with the motor's target.
        /// </summary>
        public SingleMotorMoverPersistData GetPersistData()
        {
            return new SingleMotorMoverPersistData()
            {
                MotorIndex = MotorIndex,
                MotorPosition = LastSeenTargetPosition,
                TimeOnThisPositionWithShutterOpenSeconds = TimeOnThisPositionWithShutterOpen.TotalSeconds,
                IsDirectionUp = IsDirectionUp
            };
        }

        /// <summary>
        /// initData must be non-null, because IsDirectionUp is read from it in every case. The
        /// open-output time is restored only when the motor exists, is not homing, is available and
        /// has a target equal to the saved position; otherwise it starts at zero, and the saved
        /// direction is still applied.
        /// </summary>
        public SingleMotorMover(
            Func<SingleMotorConfiguration> getConfig,
            Func<int, CommonMotorClientBase> getMotor,
            Func<bool> getIsOutputEnabled,
            SingleMotorMoverPersistData initData)
        {
            if (getConfig == null)
                throw new ArgumentNullException(nameof(getConfig));
            if (getMotor == null)
                throw new ArgumentNullException(nameof(getMotor));
            if (getIsOutputEnabled == null)
                throw new ArgumentNullException(nameof(getIsOutputEnabled));

            GetConfig = getConfig;
            GetMotor = getMotor;
            GetIsOutputEnabled = getIsOutputEnabled;

            MotorIndex = getConfig().Index;

            var motor = this.GetMotor(MotorIndex);
            if (motor != null && motor.IsHoming == false && motor.IsAvailable)
            {
                LastSeenTargetPosition = motor.TargetPosition;
                if (initData.MotorPosition == motor.TargetPosition)
                {
                    TimeOnThisPositionWithShutterOpen = TimeSpan.FromSeconds(initData.TimeOnThisPositionWithShutterOpenSeconds);
                }
            }
            IsDirectionUp = initData.IsDirectionUp;

            SetupLooper();
        }

        /// <summary>
        /// Called from the constructor and from a tick when the period changed; the previous looper
        /// is disposed before a new one with the recalculated period replaces it.
        /// </summary>
        private void SetupLooper()
        {
            LastTimerPeriodMilliseconds = CalcualteTimerPeriod();

            Looper?.Dispose();

            Looper = new UpdateStateHelper(TimeSpan.FromMilliseconds(LastTimerPeriodMilliseconds), MoveMotorTimerCallback)
            {
                IgnoreExceptions = true, LogExceptions = true, ExceptionLogCountLimit = 5
            };
        }

        /// <summary>
        /// One fifth of the move interval, clamped to 50..2000 ms. For example, 1 hour gives
        /// 720000, clamped to 2000; 0.0001 hours gives 360 / 5 = 72; a zero interval gives 50.
        /// </summary>
        private int CalcualteTimerPeriod()
        {
            return Math.Min(
                2000,
                Math.Max(
                    50, 
                    (int)(GetConfig().MoveEveryNMillisecods / 5d)
                    )
                );
        }

        /// <summary>
        /// The metric value is the last seen target, and TimeSpent is the tick period in seconds in
        /// invariant culture; for example, 2000 ms gives "2".
        /// </summary>
        private void LogCurrentPosition()
        {
            var metric = new Microsoft.ApplicationInsights.DataContracts.MetricTelemetry(
                metricName: "MotorPosForMotorMover",
                metricValue: LastSeenTargetPosition);
            metric.Properties.Add(
                key: "TimeSpent",
                value: (LastTimerPeriodMilliseconds / 1000d).ToString(System.Globalization.CultureInfo.InvariantCulture));
            metric.Properties.Add(
                key: "MotorIndex",
                value: MotorIndex.ToString());
            ApplicationInsightsWeaver.Logger.Client.TrackMetric(metric);
        }

        /// <summary>
        /// Copies the motor title into the configuration and then sets the new target; a missing
        /// motor means no move.
        /// </summary>
        private void MoveMotorStepSize()
        {
            var motor = this.GetMotor(GetConfig().Index);
            if (motor == null)
                return;

            GetConfig().MotorTitle = motor.Title;

            var newPositionToSet = CalculateNextPositionAndMaybeChangeDirection(motor);
            motor.TargetPosition = newPositionToSet;
        }

        /// <summary>
        /// Starts from the target plus one signed step. Past the end in the travel direction, the
        /// direction flips and the next pass takes a full step back from the current target,
        /// clamped to the motor range. A position inside a forbidden range is advanced one step at
        /// a time in the travel direction until it is outside. Example: range 0..1000, step 10,
        /// moving up from target 995: 1005 is past the end, so the direction turns down and 995 -
        /// 10 gives 985.
        /// </summary>
        private int CalculateNextPositionAndMaybeChangeDirection(CommonMotorClientBase motor)
        {
            SingleMotorConfiguration config = GetConfig();

            var motorRange = new Mint.Abstractions.Generic.DoubleRange(0, motor.MaximalPosition);

            if (config.ForbiddenRanges.Any())
            {
                // The forbidden ranges are joined; if any joined range, intersected with
                // 0..MaximalPosition, equals that whole range (compared as strings), no position
                // is allowed, so it throws, since the loop below would otherwise never end.
                if (config.ForbiddenRanges.First().Range.JoinMultipleRanges(config.ForbiddenRanges.Select(d => d.Range)).Any(d => d.FindIntersection(motorRange).ToString() == motorRange.ToString()))
                {  // this means that forbbiden ranges cover motor range entirely
                    throw new ArgumentOutOfRangeException("Forbidden ranges conver entire motor range");
                }
            }

            int difAmount = GetStep();
            int minStep = GetMinStep();

            int nextPos = motor.TargetPosition + difAmount;
            while (true)
            {
                bool hasBeenOutOfRange = false;
                bool hasJumpedOverForbidden = false;
                // Out of range on the side being travelled: reverse and retry from the current
                // target; hasJumpedOverForbidden forces another pass even if that target is
                // allowed.
                if (this.IsDirectionUp && nextPos > motorRange.To ||
                    !this.IsDirectionUp && nextPos < motorRange.From)
                {
                    IsDirectionUp = !IsDirectionUp;
                    hasJumpedOverForbidden = true;
                    hasBeenOutOfRange = true;
                    nextPos = motor.TargetPosition;
                }
                else if (nextPos > motorRange.To || nextPos < motorRange.From)
                {
                    nextPos = (int)motorRange.From;
                    IsDirectionUp = true;
                }

                // Recomputed because the direction may have just flipped.
                difAmount = GetStep();
                minStep = GetMinStep();

                // Accepts nextPos only when no forbidden range contains it and no reversal
                // happened on this pass. Example: forbidden 20..30, step 10, moving up from target
                // 15: 25 is inside, so it tries 26, 27 and so on until IsValueInRange is false.
                if (!(
                    config.ForbiddenRanges.Any(d =>
                        //  See is this value inside a forbidden range 
                        d.Range.IsValueInRange(nextPos)) ||
                    // or has it been out of range
                    hasJumpedOverForbidden)
                    )
                    break;
                // After a reversal a full step is taken from the current target, kept within the
                // motor range. Inside a forbidden range the position advances by one.
                nextPos += hasBeenOutOfRange ? difAmount : minStep;
                if (hasBeenOutOfRange)
                    nextPos = (int)Math.Min(motorRange.To, Math.Max(motorRange.From, nextPos));
            }

            return nextPos;
        }

        /// <summary>
        /// StepsToMove signed by the direction, so 5 gives +5 moving up and -5 moving down.
        /// </summary>
        private int GetStep()
        {
            if (!this.IsDirectionUp)
            {
                return -1 * GetConfig().StepsToMove;
            }
            return GetConfig().StepsToMove;
        }

        private int GetMinStep()
        {
            if (!IsDirectionUp)
            {
                return -1;
            }
            return 1;
        }

        /// <summary>
        /// Returns early after disposal or when disabled. Open-output time grows before the motor
        /// check, so it also grows while the motor is homing or unavailable. With the motor usable,
        /// a changed target discards the time, and reaching MoveEveryNHours moves the motor and
        /// starts over. Example: 1 hour with a 2000 ms period needs 1800 ticks with output enabled.
        /// </summary>
        private void MoveMotorTimerCallback()
        {
            if (disposedValue)
                return;

            if (!GetConfig().IsEnabled)
                return;

            if (GetIsOutputEnabled())
            {
                TimeOnThisPositionWithShutterOpen =
                    TimeOnThisPositionWithShutterOpen.Add(TimeSpan.FromMilliseconds(LastTimerPeriodMilliseconds));

                LogCurrentPosition();
            }

            var motor = this.GetMotor(GetConfig().Index);

            if (motor == null || motor.IsHoming || !motor.IsAvailable)
                return;

            if (LastSeenTargetPosition != motor.TargetPosition)
            {
                TimeOnThisPositionWithShutterOpen = TimeSpan.FromSeconds(0);
            }

            if (GetConfig().MoveEveryNHours <= TimeOnThisPositionWithShutterOpen.TotalHours)
            {
                MoveMotorStepSize();
                TimeOnThisPositionWithShutterOpen = TimeSpan.FromSeconds(0);
            }

            // Recorded after a possible move, so the target set by MoveMotorStepSize is not taken
            // for an outside change on the next tick.
            LastSeenTargetPosition = motor.TargetPosition;

            // An edited MoveEveryNHours changes the period, so the looper is rebuilt to run at the
            // new period.
            if (this.CalcualteTimerPeriod() != LastTimerPeriodMilliseconds)
            {
                SetupLooper();
            }
        }


        #region IDisposable Support
        private bool disposedValue = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets disposedValue, which the tick checks first, so a tick that still runs after
        /// disposal does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Looper?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
