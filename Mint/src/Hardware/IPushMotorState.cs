/*
 * Lists the observable streams a motor hardware source pushes: end switch, positions, connection,
 * availability, homing and errors. MotorSwitch tells the left switch (0) from the right (1).
 */
using System;

namespace Mint.Hardware
{
    public enum MotorSwitch
    {
        Left = 0,
        Right = 1
    }

    public interface IPushMotorState
    {
        IObservable<EndSwitchStatusChangedArgs> EndSwitchStatusChanged { get; }
        IObservable<PositionChangedArgs> ActualPositionChanged { get; }
        IObservable<PositionChangedArgs> TargetPositionChanged { get; }
        IObservable<bool> DeviceIsConnectedChanged { get; }
        IObservable<MotorAvailableChangedArgs> MotorAvailableChanged { get; }
        IObservable<MotorIsHomingChangedArgs> MotorIsHomingChanged { get; }
        IObservable<HardwareErrorOccuredArgs> HardwareErrorOccured { get; }
    }

}
