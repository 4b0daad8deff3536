/*
 * Declares internal inputs for reading Topas3 motor module status and for a homing routine. Per
 * motor index, that routine drives toward the left switch using latching, speed changes and
 * position resets without movement.
 */
using Mint.Hardware.Topas3;
using System.Collections.Generic;

namespace Mint.Hardware
{
    internal interface ICanGetTopas3ModulesState
    {
        System.Collections.Generic.List<Mint.Services.Topas3MotorModuleState> GetMotorModulesStatus();
    }

    internal interface ILeftSwitchHomerInputs
    {
        void SetLeftSwitchNoIgnore(int motorIndex);
        int GetActualPosition(int motorIndex);
        bool GetIsLeftSwitchPressed(int motorIndex);
        void SetPositionNoMovement(int motorIndex, int position);
        void SetLatchingOn(int motorIndex);
        void StartMovingToPosition(int motorIndex, int position);
        int? GetLatchedPosition(int motorIndex);
        bool GetIsEndSwitchLatched(int motorIndex);
        void SetLowSpeed(int motorIndex);
        void SetNormalSpeed(int motorIndex);
    }

}
