using System;
using System.Collections.Generic;

namespace Mint.SmoothWavelengthMover
{
    internal partial class SmoothWavelengthSetter
    {
        /// <summary>
        /// Converts each stage's physical speed and acceleration to board units. A stop stage
        /// (target speed 0) keeps the speed it starts with (speeds are signed by direction), since the board stops the motor at the
        /// target itself. An acceleration never worked out (-1) keeps the motor's own.
        /// </summary>
        private void SetBoardValuesFromPhysical(List<Dictionary<int, MotorOneStepData>> stepsInfos)
        {
            foreach (var stage in stepsInfos)
            {
                foreach (var item in stage)
                {
                    var motor = Injected.Motors[item.Key];
                    var step = item.Value;
                    var speed = step.TargetSpeed != 0 ? Math.Abs(step.TargetSpeed) : Math.Abs(step.InitialSpeed);
                    step.TargetSpeedInBoardUnits = Math.Max(Math.Max(1, motor.MinimalVelocity), motor.ConvertSpeedToBoardUnits(item.Key, speed));
                    step.AccelerationInBoardUnits = step.Acceleration < 0 ? motor.Acceleration : Math.Max(1, motor.ConvertAccelerationToBoardUnits(item.Key, step.Acceleration));
                }
            }
        }

        /// <summary>
        /// Reads the motor once. Item1: the motor is within UpdateWhenSecondsLeft of the stage end
        /// (or past it); Item2: its position; Item3: steps still to go (0 when there); Item4: the
        /// motor cannot follow the scan (unavailable, homing, or further behind the stage start
        /// than the stage is long plus 100 steps). On the last stage the end is the rounded
        /// ActualEndPos, where the motor stops.
        /// </summary>
        private Tuple<bool, int, double, bool> ShouldMoveToNextSegmentForMotor(int motorIndex, MotorOneStepData step, bool isLast)
        {
            var motor = Injected.Motors[motorIndex];
            var position = motor.GetFreshMotorActualPositon();
            var end = isLast ? Math.Round(step.ActualEndPos) : step.ActualEndPos;
            var direction = Math.Sign(step.ActualEndPos - step.StartPos);
            var toGo = direction == 0 ? Math.Abs(end - position) : (end - position) * direction;
            var speed = step.TargetSpeed != 0 ? Math.Abs(step.TargetSpeed) : Math.Abs(step.InitialSpeed);
            var isReady = toGo < 1 || (speed > 0 && toGo / speed <= UpdateWhenSecondsLeft);
            var isInsane = !motor.IsAvailable || motor.IsHoming
                || (direction != 0 && (position - step.StartPos) * direction < -(Math.Abs(step.Diff) + 100));
            return Tuple.Create(isReady, position, Math.Max(0, toGo), isInsane);
        }
    }
}
