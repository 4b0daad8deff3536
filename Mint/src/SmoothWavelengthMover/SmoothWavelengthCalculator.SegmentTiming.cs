using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Services;
using Utils;

namespace Mint.SmoothWavelengthMover
{
    /// <summary>
    /// Motion of one motor in a segment: a ramp from the initial to the target speed at the
    /// motor's acceleration, then constant target speed.
    /// </summary>
    partial class SmoothWavelengthCalculator
    {
        /// <summary>
        /// Time to cover positionDiff; infinite when the target speed can't cover what the ramp
        /// leaves (zero speed, or moving away from the end).
        /// </summary>
        private static double CalculateMotorDurationForSegment(double initialSpeed, double targetSpeed, double positionDiff, PhysicalMotorParameters motorParameters)
        {
            return CalculateMotorDurationForSegment(initialSpeed, targetSpeed, positionDiff, motorParameters.Acceleration);
        }

        private static double CalculateMotorDurationForSegment(double initialSpeed, double targetSpeed, double positionDiff, double acceleration)
        {
            var rampTime = acceleration > 0 ? Math.Abs(targetSpeed - initialSpeed) / acceleration : 0;
            var rest = positionDiff - (initialSpeed + targetSpeed) / 2 * rampTime;
            if (targetSpeed == 0)
            {
                return Math.Abs(rest) < 1e-9 ? rampTime : double.PositiveInfinity;
            }
            var cruiseTime = rest / targetSpeed;
            return cruiseTime < 0 ? double.PositiveInfinity : rampTime + cruiseTime;
        }

        /// <summary>
        /// Distance covered in the given time; when the time ends within the ramp, the speed
        /// reached by then counts.
        /// </summary>
        internal static double CalculateMotorDistance(double initialSpeed, double targetSpeed, double time, PhysicalMotorParameters motorParameters)
        {
            var rampTime = motorParameters.Acceleration > 0 ? Math.Abs(targetSpeed - initialSpeed) / motorParameters.Acceleration : 0;
            if (time < rampTime)
            {
                var speedAtTime = initialSpeed + Math.Sign(targetSpeed - initialSpeed) * motorParameters.Acceleration * time;
                return (initialSpeed + speedAtTime) / 2 * time;
            }
            return (initialSpeed + targetSpeed) / 2 * rampTime + targetSpeed * (time - rampTime);
        }

        /// <summary>
        /// Keeps both speeds and lowers the acceleration so that the segment lasts targetTime. The
        /// ramp then takes tr = 2·(v·T − d)/(v − v0); with no usable tr the motor's acceleration
        /// stays.
        /// </summary>
        private bool AdjustAccelerationToMeetTargetTime(MotorOneStepData stepData, int motorIndex, double targetTime)
        {
            var motorParameters = Injected.PhysicalMotorParameters[motorIndex];
            var acceleration = motorParameters.Acceleration;
            var speedDiff = stepData.TargetSpeed - stepData.InitialSpeed;
            if (speedDiff != 0)
            {
                var rampTime = 2 * (stepData.TargetSpeed * targetTime - stepData.DiffAfterError) / speedDiff;
                if (rampTime > 0 && rampTime <= targetTime && Math.Abs(speedDiff) / rampTime <= acceleration)
                {
                    acceleration = Math.Abs(speedDiff) / rampTime;
                }
            }
            stepData.Acceleration = acceleration;
            stepData.TimeSpent = CalculateMotorDurationForSegment(stepData.InitialSpeed, stepData.TargetSpeed, stepData.DiffAfterError, acceleration);
            return true;
        }

        /// <summary>
        /// Backward pass: keeps the target speed and finds the initial speed with which the
        /// segment lasts targetTime. A stop that every motor reaches in time keeps the speed and
        /// start it comes with, since the board stops at the target itself. When that is out of
        /// reach, the initial speed is the nearest one the acceleration allows. The start position
        /// follows.
        /// </summary>
        private bool AdjustTargetSpeedToMeetTargetTimeDeccelerating(MotorOneStepData stepData, int motorIndex, double targetTime, bool stopped, bool mustRestart)
        {
            var motorParameters = Injected.PhysicalMotorParameters[motorIndex];
            stepData.Acceleration = motorParameters.Acceleration;
            stepData.TimeSpent = targetTime;
            if (stopped && !mustRestart)
            {
                return true;
            }
            var initialSpeed = mustRestart ? double.NaN : CalcInitialSpeed(stepData, motorParameters, targetTime, 8, stopped);
            if (double.IsNaN(initialSpeed))
            {
                var reachable = CalculateMaxReachableSpeedDifferenceInSegment(stepData, motorIndex, targetTime, stopped);
                var wanted = stepData.InitialSpeed - stepData.TargetSpeed;
                initialSpeed = stepData.TargetSpeed + Math.Sign(wanted) * Math.Min(Math.Abs(wanted), reachable);
            }
            stepData.InitialSpeed = initialSpeed;
            stepData.StartPos = stepData.ActualEndPos - CalculateMotorDistance(initialSpeed, stepData.TargetSpeed, targetTime, motorParameters);
            return true;
        }

        /// <summary>
        /// How poorly a motor can pace the scan: segments where it moves little count most, so
        /// the motor that moves most steadily gets the lowest value.
        /// </summary>
        private double CalculateGoodnessForMasterMotor(List<Dictionary<int, MotorOneStepData>> stepsInfos, int motorIndex)
        {
            return stepsInfos.Sum(x => 1 / (1 + Math.Abs(x[motorIndex].Diff)));
        }

        /// <summary>
        /// The highest speed that works both ways, from start to end and back.
        /// </summary>
        public Tuple<string, double> CalculateMaxPossibleSpeedForRoundTrip(SmoothWavelengthSetterParams p,
            Func<SmoothWavelengthSetterParams, List<WavelengthCalculationResult>> getWavelengthCalcDependingOnSpeed)
        {
            var forward = CalculateMaxPossibleSpeed(p, getWavelengthCalcDependingOnSpeed);
            var backwardParams = p.DeepCloneUsingJsonSerialization();
            backwardParams.StartWavelength = p.EndWavelength;
            backwardParams.EndWavelength = p.StartWavelength;
            var backward = CalculateMaxPossibleSpeed(backwardParams, getWavelengthCalcDependingOnSpeed);
            return backward.Item2 < forward.Item2 ? backward : forward;
        }
    }
}
