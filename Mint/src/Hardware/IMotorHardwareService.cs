/*
 * Defines the full motor hardware contract: connecting, homing, stopping, and reading and writing
 * per-motor board parameters. It also converts acceleration and speed between board integers and
 * physical units. State changes come through the inherited observables rather than by polling.
 */
using System;

namespace Mint.Hardware
{
    public interface IMotorHardwareService : IPushMotorState, IDisposable
    {
        bool Connect();

        /// <summary>
        /// Homing takes board units: an offset in microsteps, a maximal position in steps, and a
        /// time limit in milliseconds for a full-range move.
        /// </summary>
        void StartHomingProcedure(int motorIndex, int zeroOffsetMicroSteps, int maxPositionInSteps, int maxMsForFullRangeTravel);
        void StopMotorHoming(int motorIndex);
        void StopMotor(int motorIndex);
        void StopAllMotorsExceptFailure();

        int GetMotorTargetPosition(int motorIndex);
        int GetMotorAcceleration(int motorIndex);
        int GetMotorActualPosition(int motorIndex);
        int GetMotorCurrent(int motorIndex);
        bool GetMotorIsLeftSwitchPressed(int motorIndex);
        bool GetMotorIsRightSwitchPressed(int motorIndex);
        bool GetMotorIsHoming(int motorIndex);
        int GetMotorMaximalVelocity(int motorIndex);
        int GetMotorMinimalVelocity(int motorIndex);
        int GetMotorStepDivision(int motorIndex);

        void SetMotorAcceleration(int motorIndex, int value);
        void SetMotorMaximalVelocity(int motorIndex, int value);
        void SetMotorMinimalVelocity(int motorIndex, int value);
        void SetMotorMaximalPosition(int motorIndex, int value);
        void SetMotorTargetPosition(int motorIndex, int position);
        void SetMotorCurrent(int motorIndex, int value);

        void SetMotorReverseDirection(int motorIndex, bool reverseDirection);
        
        /// <summary>
        /// The additional argument can carry extra context for a conversion and is nullable.
        /// </summary>
        double ConvertAccelerationToPhysicalUnits(int motorIndex, int acceleration, object? additional);
        int ConvertAccelerationToBoardUnits(int motorIndex, double acceleration, object? additional);
        double ConvertSpeedToPhysicalUnits(int motorIndex, int speed, object? additional);
        int ConvertSpeedToBoardUnits(int motorIndex, double speed, object? additional);
    }

}
