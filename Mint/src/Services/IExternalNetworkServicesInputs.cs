/*
 * Gathers, in one internal interface, the objects the network services need from the host:
 * hardware controllers, stored configuration and presets, access filtering, source control, and
 * other service contracts such as ILaserService. It also inherits motor access, optical
 * configuration managers and motor and calibration change synchronisation.
 */
using Mint.Abstractions;
using Mint.Configuration;
using Mint.SmoothWavelengthMover;
using System;

namespace Mint.Services
{
    interface IExternalNetworkServicesInputs : IFullMotorsAccess, IOpticalConfigurationManagers, IMotorAndCalibrationChangesSync
    {
        ShutterInterlockController ShutterInterlock { get; }
        ShutterOpenHoursCounter ShutterOpenHoursCounter { get; }
        HardwareConfiguration HardwareConfiguration { get; }
        WavelengthControl WlControl { get; }
        SmoothWavelengthSetter SmoothWavelengthSetter { get; }
        IpAddressOrPCNameFilter IpFilter { get; }
        /// <summary>
        /// A delegate supplied by the implementer, so callers save a filter by invoking it rather
        /// than holding a persistence object themselves.
        /// </summary>
        Action<IpAddressOrPCNameFilter> SaveAccessControlConfiguration { get; }
        string DeviceSerialNumber { get; }
        SavedMotorPositionsClass SavedMotorPositions { get; }
        PresetsData PresetsData { get; }

        ConfSourceControl.ConfigurationSourceControl ConfSourceControl { get; }
        bool OnOpticalConfigurationChange(string guid);
        bool OnSensingConfigurationChange(string guid);
        ILaserService LaserService { get; }
        IPowerMetersService PowerMetersService { get; }
        IAmbientSensorsService AmbientSensorsService { get; }
        IPowerFeedbacksService PowerFeedbacksService { get; }
        IMoveMotorSometimesService MoveMotorSometimesService { get; }
    }
}
