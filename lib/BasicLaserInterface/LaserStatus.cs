namespace BasicLaserInterface
{
    /// <summary>
    /// Laser state. The Carbide client uses the Pascal case names, the Pharos client the upper case
    /// ones: each upper case name is an alias with the same value; the last two are Pharos states only.
    /// Sent as a number.
    /// </summary>
    public enum LaserStatus
    {
        Disconnected = 0,
        Off = 1,
        Standby = 2,
        Housekeeping = 3,
        Operational = 4,
        Failure = 5,
        GoingToStandby = 6,
        ShuttingDown = 7,
        Service = 8,
        Error = 9,

        DISCONNECTED = Disconnected,
        OFF = Off,
        STANDING_BY = Standby,
        HOUSEKEEPING = Housekeeping,
        OPERATIONAL = Operational,
        FAILURE = Failure,
        GOING_TO_STANDBY = GoingToStandby,
        SHUTTING_DOWN = ShuttingDown,
        SERVICE = Service,
        OSCILLATOR_OUTPUT = 10,
        UNKNOWN = 11
    }
}
