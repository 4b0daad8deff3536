/*
 * Simulates a motor board for demo use: each configured motor gets a DemoMotorState that advances
 * its position over wall-clock time, and a 30 ms timer polls every state and publishes the results
 * through the base class's subjects. Motor settings are read from and written to Conf, the object
 * returned by DeepCloneUsingJsonSerialization on the configuration passed in. Velocity and
 * acceleration setters push fresh physical parameters into the matching state. Connect must run
 * before any position, homing or end-switch events are published, and Dispose stops the polling.
 * Homing ends by itself after a random delay and is then reported as successful.
 */
using Mint.Configuration;
using Mint.SmoothWavelengthMover;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace Mint.Hardware.Demo
{
    internal class DemoMotorBoardService : MotorBoardMotorsServiceBase
    {
        /// <summary>
        /// Keyed by MotorConfiguration.Index; a duplicate Index in Conf.Motors makes the
        /// constructor's Add throw, and a method given an index not present here throws
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<int, DemoMotorState> LiveMotors { get; } = new Dictionary<int, DemoMotorState>();

        Configuration.HardwareConfiguration Conf { get; }
        private readonly int ReadMotorsEveryMs = 30;

        public DemoMotorBoardService(HardwareConfiguration hardwareConfiguration, Dictionary<int, int> motorPositions) :
            base(hardwareConfiguration, motorPositions)
        {
            this.Conf = hardwareConfiguration.DeepCloneUsingJsonSerialization();
            foreach (var motor in this.Conf.Motors)
            {
                // Each state starts with physical parameters converted from that motor's
                // configured values.
                this.LiveMotors.Add(motor.Index, new DemoMotorState(this.GetMotorPhysicalParameters(motor.Index), motor.Index));
            }
        }
        MotorConfiguration GetMotor(int index)
        {
            // Single throws if no motor, or more than one, has this index.
            return this.Conf.Motors.Single(x => x.Index == index);
        }

        SmoothWavelengthMover.PhysicalMotorParameters GetMotorPhysicalParameters(int index)
        {
            var motor = this.GetMotor(index);
            // Both velocity bounds go through ConvertSpeedToPhysicalUnits, so a MinimalVelocity of
            // 16 becomes 16 * 183.1054688 / 16 = 183.1054688; the third value goes through
            // ConvertAccelerationToPhysicalUnits.
            return new SmoothWavelengthMover.PhysicalMotorParameters(
                ConvertSpeedToPhysicalUnits(motor.Index, motor.MinimalVelocity, null), ConvertSpeedToPhysicalUnits(motor.Index, motor.MaximalVelocity, null), ConvertAccelerationToPhysicalUnits(motor.Index, motor.MaximalVelocity, null));
        }

        void UpdatePhysicalMotorParameters(int motorIndex)
        {
            // Called after a velocity or acceleration setter so the running simulation uses the
            // new limits on its next Recalculate.
            var physicalParameters = this.GetMotorPhysicalParameters(motorIndex);
            this.LiveMotors[motorIndex].PhysicalParameters = physicalParameters;
        }
        #region Overrides

        private System.Threading.Timer PollBoardsTimer;
        /// <summary>
        /// Set while a poll is running; a tick that finds it set returns without reading.
        /// </summary>
        private bool IsReadingValuesFromBoardNow;
        public override bool Connect()
        {
            // Starts polling at once and then every ReadMotorsEveryMs milliseconds, on thread-pool
            // threads.
            this.PollBoardsTimer = new System.Threading.Timer(this.PollBoardsTimerCallback, null, 0, this.ReadMotorsEveryMs);
            foreach (var motor in this.LiveMotors)
            {
                int motorPosition;
                // Motors with an entry in InitialMotorPositions start at rest there (actual equals
                // target); the others keep position 0.
                var isInInitialMotorPositions = this.InitialMotorPositions.TryGetValue(motor.Key, out motorPosition);
                if (isInInitialMotorPositions)
                {
                    motor.Value.ActualPosition = motorPosition;
                    motor.Value.TargetPosition = motorPosition;
                }
                // Every live motor is reported available, and Connect returns true
                // unconditionally.
                this.MotorAvailableChangedSub.OnNext(new MotorAvailableChangedArgs(motor.Key, true));
            }
            return true;
        }

        /// <summary>
        /// Set by Dispose so timer callbacks that still arrive, or a poll already inside its loop,
        /// stop without publishing.
        /// </summary>
        private bool ingoreTimer;
        private void PollBoardsTimerCallback(object state)
        {
            if (this.ingoreTimer) 
            {
                return;
            }
            if (this.IsReadingValuesFromBoardNow)
                return;
            this.IsReadingValuesFromBoardNow = true;
            this.ReadValuesFromBoardsAndNotify();
            this.IsReadingValuesFromBoardNow = false;
        }


        private void ReadValuesFromBoardsAndNotify()
        {
            foreach (var index in this.LiveMotors.Keys)
            {
                var motor = this.LiveMotors[index];
                // Homing state is sampled before Recalculate so the tick on which homing finishes
                // can be detected.
                var wasHoming = motor.IsHoming;
                motor.Recalculate();
                // Leaves mid-loop if disposal started while this poll was running.
                if (this.ingoreTimer) { return; }
                if (wasHoming)
                {
                    if (!motor.IsHoming)
                    {
                        // Completion is reported once, as a success carrying the latch difference
                        // chosen by the state; a motor still homing publishes nothing.
                        this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(index, motor.IsHoming, 
                            new MotorHomingResult(true, "", motor.HomingLatchDiff)));
                    }
                }
                else
                {
                    // Motors not homing at the start of the tick publish their position and both
                    // end switches released on every tick, whether or not anything changed.
                    this.ActualPositionChangedSub.OnNext(new PositionChangedArgs(index, motor.ActualPosition));
                    this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(index, MotorSwitch.Left, false));
                    this.EndSwitchStatusChangedSub.OnNext(new EndSwitchStatusChangedArgs(index, MotorSwitch.Right, false));
                }
            }
        }

        public override double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object additional)
        {
            // rampFactor is 12000000 / 2^(4 + 8 + 29) = 12000000 / 2^41 and stepFactor is 12000000
            // / 8 = 1500000; the result is acceleration times both and times 8.
            var rampFactor = 12000000 / Math.Pow(2, (Math.Pow(2, 2) + Math.Pow(2, 3) + 29));
            var stepFactor = 12000000 / Math.Pow(2, 3);
            return acceleration * rampFactor * stepFactor * Math.Pow(2, 3);
        }

        public override int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object additional)
        {
            var rampFactor = 12000000 / Math.Pow(2, (Math.Pow(2, 2) + Math.Pow(2, 3) + 29));
            var stepFactor = 12000000 / Math.Pow(2, 3);
            // Divides by the same three factors as ConvertAccelerationToPhysicalUnits and rounds
            // to the nearest integer, so a board value converted to physical units and back
            // returns unchanged.
            return (int)Math.Round(acceleration / rampFactor / stepFactor / Math.Pow(2, 3));
        }

        public override double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object additional)
        {
            // denom is 2^(2^2) * 2^3 = 16 * 8 = 128, so the result is speed * 183.1054688 / 16;
            // speed 32 gives about 366.21.
            double denom = (Math.Pow(2, Math.Pow(2, 2)) * Math.Pow(2, 3));
            return Math.Pow(2, 3) * 183.1054688 * speed / denom;
        }

        public override int ConvertSpeedToBoardUnits(int motorIndex, double speed, object additional)
        {
            double numerator = (Math.Pow(2, Math.Pow(2, 2)) * Math.Pow(2, 3));
            double denom = Math.Pow(2, 3);
            // Inverse of ConvertSpeedToPhysicalUnits: speed * 128 / 8 / 183.1054688, rounded, so
            // 366.21 maps back to 32.
            return (int)Math.Round(speed * numerator / denom / 183.1054688);
        }

        public override int GetMotorAcceleration(int motorIndex)
        {
            return this.GetMotor(motorIndex).Acceleration;
        }

        public override int GetMotorActualPosition(int motorIndex)
        {
            // Recalculates first so the position includes movement since the last poll instead of
            // lagging by up to one period.
            this.LiveMotors[motorIndex].Recalculate();
            return this.LiveMotors[motorIndex].ActualPosition;
        }

        public override int GetMotorCurrent(int motorIndex)
        {
            return this.GetMotor(motorIndex).Current;
        }

        public override bool GetMotorIsHoming(int motorIndex)
        {
            // Read without Recalculate, so a homing run past its planned time still reads true
            // until the next poll or position query.
            return this.LiveMotors[motorIndex].IsHoming;
        }

        /// <summary>
        /// The demo has no end switches; this matches the released state published on every poll.
        /// </summary>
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
            return this.GetMotor(motorIndex).MaximalVelocity;
        }

        public override int GetMotorMinimalVelocity(int motorIndex)
        {
            return this.GetMotor(motorIndex).MinimalVelocity;
        }

        public override int GetMotorStepDivision(int motorIndex)
        {
            return this.GetMotor(motorIndex).StepDivision;
        }

        public override int GetMotorTargetPosition(int motorIndex)
        {
            return this.LiveMotors[motorIndex].TargetPosition;
        }

        public override void SetMotorAcceleration(int motorIndex, int value)
        {
            // Stored in Conf and read back by GetMotorAcceleration; the live state's parameters
            // are refreshed afterwards.
            this.GetMotor(motorIndex).Acceleration = value;
            this.UpdatePhysicalMotorParameters(motorIndex);
        }

        public override void SetMotorCurrent(int motorIndex, int value)
        {
            // Stored only in Conf; the simulation uses neither current, maximal position nor
            // direction.
            this.GetMotor(motorIndex).Current = value;
        }

        public override void SetMotorMaximalPosition(int motorIndex, int value)
        {
            this.GetMotor(motorIndex).MaximalPosition = value;
        }

        public override void SetMotorMaximalVelocity(int motorIndex, int value)
        {
            this.GetMotor(motorIndex).MaximalVelocity = value;
            this.UpdatePhysicalMotorParameters(motorIndex);
        }

        public override void SetMotorMinimalVelocity(int motorIndex, int value)
        {
            this.GetMotor(motorIndex).MinimalVelocity = value;
            this.UpdatePhysicalMotorParameters(motorIndex);
        }

        public override void SetMotorTargetPosition(int motorIndex, int position)
        {
            // The motor starts moving toward this position on the next Recalculate, from the poll
            // or GetMotorActualPosition; during homing the value is stored but not moved to.
            this.LiveMotors[motorIndex].TargetPosition = position;
        }

        /// <summary>
        /// The zero-offset, maximum-position and travel-time arguments are not used; the started
        /// event is published before the state changes, even when the motor is already homing and
        /// DemoMotorState.StartHoming returns without restarting.
        /// </summary>
        public override void StartHomingProcedure(int motorIndex, int ZeroOffsetMicroSteps, int MaxPositionInSteps, int maxMsForFullRangeTravel)
        {
            this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, true, null));
            this.LiveMotors[motorIndex].StartHoming();
        }

        public override void StopMotor(int motorIndex)
        {
            // Brings ActualPosition up to date so the motor stops where it has actually got to.
            this.LiveMotors[motorIndex].Recalculate();

            if (this.LiveMotors[motorIndex].IsHoming)
            {
                this.LiveMotors[motorIndex].StopHoming();
                // An active homing is cancelled and reported as failed with the cancellation
                // message and latch difference 0.
                this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Cancelled by user.", 0)));
            }
            // Target and actual become equal, so the next Recalculate sees no distance and the
            // motor stays put.
            this.TargetPositionChangedSub.OnNext(new PositionChangedArgs(motorIndex, this.LiveMotors[motorIndex].ActualPosition));
            this.LiveMotors[motorIndex].TargetPosition = this.LiveMotors[motorIndex].ActualPosition;

        }

        public override void StopMotorHoming(int motorIndex)
        {
            // Publishes the cancellation even if the motor was not homing.
            this.LiveMotors[motorIndex].StopHoming();
            this.MotorIsHomingChangedSub.OnNext(new MotorIsHomingChangedArgs(motorIndex, false, new MotorHomingResult(false, "Cancelled by user.", 0)));
        }

        public override void StopAllMotorsExceptFailure()
        {
        }

        protected override void Dispose(bool disposeManagedResourcesAlso)
        {
            if (this.alreadyDisposed)
                return;
            if (disposeManagedResourcesAlso)
            {
                // Raised before the timer is disposed because Timer.Dispose does not wait for a
                // callback already running; that callback sees the flag and returns.
                ingoreTimer = true;
                this.PollBoardsTimer?.Dispose();
            }
            this.alreadyDisposed = true;
            base.Dispose(disposeManagedResourcesAlso);
        }
        #endregion

        private bool alreadyDisposed;

        public override void SetMotorReverseDirection(int motorIndex, bool value)
        {
            this.GetMotor(motorIndex).ReverseDirection = value;
        }
    }
}
