// A second copy of the motor state argument classes, with another API (HappenedNowArgs base, no motor
// index). The build uses the copy in HardwareServicesEventArgs.cs, which MotorController and the boards
// use; this file stays out of the build.
using System;

namespace Mint.Hardware
{
    public class MotorAvailableChangedArgs : HappenedNowArgs
    {
        public bool IsAvailable { get; }
        public MotorAvailableChangedArgs(bool isAvailable)
        {
            this.IsAvailable = isAvailable;
        }
    }

    public class EndSwitchStatusChangedArgs : HappenedNowArgs
    {
        public MotorSwitch MotorSwitch { get; }
        public bool IsPressed { get; }
        /// <summary>
        /// Null passes through unchanged from the constructor. The per-switch getters return it
        /// only for the switch this event is about.
        /// </summary>
        public bool? IsLatched { get; }
        public uint PositionMicrostepsInLatchingMoment { get; }

        public EndSwitchStatusChangedArgs(MotorSwitch motorSwitch, bool isPressed, bool? isLatched, uint posMicrosteps)
        {
            this.MotorSwitch = motorSwitch;
            this.IsPressed = isPressed;
            this.IsLatched = isLatched;
            this.PositionMicrostepsInLatchingMoment = posMicrosteps;
        }

        /// <summary>
        /// Each getter answers for one switch. When the event concerns the other switch, it returns
        /// false or 0, never null. Example: MotorSwitch Right with IsLatched null gives false here
        /// and null from GetIsRightSwitchLatched.
        /// </summary>
        public bool? GetIsLeftSwitchLatched() => MotorSwitch == MotorSwitch.Left ? IsLatched : false;
        public bool? GetIsRightSwitchLatched() => MotorSwitch == MotorSwitch.Right ? IsLatched : false;
        public uint GetLeftSwitchLatchedPosition() => MotorSwitch == MotorSwitch.Left ? PositionMicrostepsInLatchingMoment : 0u;
        public uint GetRightSwitchLatchedPosition() => MotorSwitch == MotorSwitch.Right ? PositionMicrostepsInLatchingMoment : 0u;
        public bool GetIsLeftSwitchPressed() => MotorSwitch == MotorSwitch.Left ? IsPressed : false;
        public bool GetIsRightSwitchPressed() => MotorSwitch == MotorSwitch.Right ? IsPressed : false;
    }

    public class PositionChangedArgs : HappenedNowArgs
    {
        /// <summary>
        /// A signed int, while the latched switch position above is unsigned.
        /// </summary>
        public int MotorPosition { get; }
        public PositionChangedArgs(int position)
        {
            this.MotorPosition = position;
        }
    }

    public class MotorIsHomingChangedArgs : HappenedNowArgs
    {
        public bool IsHoming { get; }
        public MotorIsHomingChangedArgs(bool value)
        {
            this.IsHoming = value;
        }
    }

    /// <summary>
    /// This variant carries only a message and a level, with no exception argument.
    /// </summary>
    public class HardwareErrorOccuredArgs : HappenedNowArgs
    {
        /// <summary>
        /// Nullable: the constructor stores a null message as it is.
        /// </summary>
        public string? Message { get; }
        public ErrorLevels ErrorLevel { get; }
        public HardwareErrorOccuredArgs(string? message, ErrorLevels errorLevel)
        {
            this.Message = message;
            this.ErrorLevel = errorLevel;
        }
    }
}
