using System;

namespace Mint
{
    partial class WavelengthControl
    {
        /// <summary>
        /// A motor has reached its target (in units) when its actual position is the target's
        /// step. A missing motor or an out-of-range target never counts as reached.
        /// </summary>
        private bool HasMotorReachedTarget(int motorIndex, double targetUnits)
        {
            if (!Injected.Motors.TryGetValue(motorIndex, out var motor))
                return false;
            return motor.ActualPosition == motor.ConvertUnitsToSteps(targetUnits);
        }

        /// <summary>
        /// The part of the way covered since the setting started, 0 to 1, from the step distance
        /// stored at the start. For a start distance of 200 steps and 50 left it is 0.75. Without a
        /// start distance the motor counts as 1 when it is on target and 0 otherwise.
        /// </summary>
        private double MotorReachedTargetPart(int motorIndex, double targetUnits)
        {
            if (HasMotorReachedTarget(motorIndex, targetUnits))
                return 1.0;
            if (!Injected.Motors.TryGetValue(motorIndex, out var motor)
                || !MotorPositionsStepsDiffOnWavelengthChangeStart.TryGetValue(motorIndex, out var startDiff) || !(startDiff > 0))
                return 0.0;
            var left = Math.Abs(motor.ActualPosition - motor.ConvertUnitsToSteps(targetUnits));
            return double.IsNaN(left) ? 0.0 : Math.Max(0.0, Math.Min(1.0, 1.0 - left / startDiff));
        }
    }
}
