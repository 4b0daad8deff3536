namespace EvmeVia.Hardware
{
    /// <summary>
    /// Flags of a CAN motor board socket's status register; bit n of the raw value is the member with value n.
    /// Moving without WantsToMove right after a move command means the command did not take effect.
    /// </summary>
    public enum MotorState
    {
        MotorBusy = 0,
        Moving = 1,
        WantsToMove = 2,
        BackwardShaftDirection = 3,
        UnderVoltage = 4,
        ThermalShutdown = 5,
        OverCurrent = 6,
        Stall = 7
    }
}
