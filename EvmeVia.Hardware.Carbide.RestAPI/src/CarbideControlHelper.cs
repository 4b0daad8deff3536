/*
 * Translates the laser's state name strings into LaserStatus values when BasicLaserData is built.
 */
using System;
using BasicLaserInterface;
using EvmeVia.Hardware.Carbide.RestAPI;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public static class CarbideControlHelper
    {
        public static LaserStatus ParseStateNameToStatus(string actualStateName)
        {
            // Removes every occurrence of State, so both StateOperational and OperationalState
            // become Operational. The name must not be null.
            actualStateName = actualStateName.Replace("State", "");

            switch (actualStateName)
            {
                case "Disconnected":
                    return LaserStatus.Disconnected;
                case "Off":
                    return LaserStatus.Off;
                case "StandingBy":
                    return LaserStatus.Standby;
                case "Housekeeping":
                    return LaserStatus.Housekeeping;
                case "Operational":
                    return LaserStatus.Operational;
                case "Failure":
                    return LaserStatus.Failure;
                case "GoingToStandby":
                    return LaserStatus.GoingToStandby;
                case "ShuttingDown":
                    return LaserStatus.ShuttingDown;
                case "Service":
                    return LaserStatus.Service;
                // Any name not listed falls through to Error instead of throwing, and the
                // comparison is case-sensitive, so operational also gives Error.
                default:
                    return LaserStatus.Error;
            }
        }
    }
}
