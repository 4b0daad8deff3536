/*
 * Simulates one motor over wall-clock time: Recalculate either ends a homing run once its random 3
 * to 5 second duration has elapsed, or moves ActualPosition toward TargetPosition at the maximal
 * velocity of PhysicalParameters, carrying fractional steps between calls. Homing and movement
 * never happen in the same call, and every call restarts the elapsed-time measurement.
 */
using Mint.SmoothWavelengthMover;
using System;

namespace Mint.Hardware.Demo
{
    internal class DemoMotorState
    {
        public int Index { get; }
        public int TargetPosition { get; set; }
        public int ActualPosition { get; set; }

        public bool IsHoming { get; private set; }

        public int HomingLatchDiff { get; private set; }
        DateTime HomingStarted { get; set; }

        DateTime LastRecalculation { get; set; }

        /// <summary>
        /// The part of a step travelled since the last whole one, carried to the next call.
        /// </summary>
        double StepFraction { get; set; }
        public PhysicalMotorParameters PhysicalParameters { get; set; }

        TimeSpan PlannedHomingDuration { get; set; }

        Random RandGenerator { get; }
        public DemoMotorState(PhysicalMotorParameters speedInPhysicalUnits, int index)
        {
            this.PhysicalParameters = speedInPhysicalUnits;
            this.Index = index;

            this.LastRecalculation = DateTime.UtcNow;
            // Adding Index gives motors created within the same millisecond different seeds.
            this.RandGenerator = new Random(DateTime.UtcNow.Millisecond + this.Index);
        }

        public void StartHoming()
        {
            if (this.IsHoming)
                return;
            // NextDouble is in [0, 1), so the planned duration is at least 3 and under 5 seconds.
            this.PlannedHomingDuration = TimeSpan.FromSeconds(3 + 2 * this.RandGenerator.NextDouble());
            this.IsHoming = true;
            // Homing snaps the position to the current target, so an unfinished move is dropped.
            this.ActualPosition = this.TargetPosition;
            this.HomingStarted = DateTime.UtcNow;
        }

        public void StopHoming()
        {
            this.IsHoming = false;
        }

        public void Recalculate()
        {
            DateTime currentTimeStamp = DateTime.UtcNow;
            if (this.IsHoming)
            {
                if (currentTimeStamp - this.HomingStarted >= this.PlannedHomingDuration)
                {
                    this.IsHoming = false;
                    // The latch difference is a random whole number from 0 to 6.
                    this.HomingLatchDiff = (int)(this.RandGenerator.NextDouble() * 7);
                }
            }
            else
            {
                int diff = this.TargetPosition - this.ActualPosition;
                if (diff != 0)
                {
                    var typicalPhase = this.PhysicalParameters.MaxVelocity;
                    var typicalSpeed = Math.Sign(diff) * typicalPhase;
                    double stepsSinceLastCycle = (currentTimeStamp - this.LastRecalculation).TotalSeconds;
                    double distance = this.StepFraction + SmoothWavelengthCalculator.CalculateMotorDistance(typicalSpeed, typicalSpeed, stepsSinceLastCycle, this.PhysicalParameters);
                    // Clamping to diff stops the move exactly on target; for example diff 5 with
                    // distance 7.3 moves 5 and leaves StepFraction 0.
                    if (Math.Abs(distance) > Math.Abs(diff))
                        distance = diff;
                    // Whole steps are travelled and the rest is carried, so frequent calls move the
                    // motor at its speed rather than not at all or a step each.
                    this.ActualPosition += (int)distance;
                    // The cast truncates toward zero, so the carry keeps the sign of travel:
                    // distance -2.7 moves -2 and carries -0.7.
                    this.StepFraction = distance - (int)distance;

                }
            }

            // Updated on every call, homing included, so time spent homing never later turns into
            // movement.
            this.LastRecalculation = currentTimeStamp;
        }
    }
}
