/*
 * Maps service interface types to relative REST paths and builds URL pieces from a serial number,
 * an API version and a port. The internal services and their public API counterparts have separate
 * paths, and all the public ones start with "PublicAPI/". ResolveAddressByType is the single
 * lookup. BuildUrlPostPort combines its result with the serial number and version, while
 * BuildBaseUrlPostIP produces the port-prefixed base without a service path.
 */
using System;

namespace Mint.Services
{
    public static class RestServicesURLs
    {
        /// <summary>
        /// Each path is relative to the "serialNumber/vN/" prefix that BuildUrlPostPort puts in
        /// front of it.
        /// </summary>
        public static string Motors => "Motors";
        public static string SavedMotorPositions => "SavedPositions";
        public static string ShutterInterlock => "ShutterInterlock";
        public static string OpticalConfiguration => "Optical/OpticalConfiguration";
        public static string SeparationConfiguration => "Optical/SeparationConfiguration";
        public static string WavelengthControl => "Optical/WavelengthControl";
        public static string Presets => "Optical/Presets";
        public static string SmoothWavelengthSetter => "Optical/SmoothWavelengthSetter";
        public static string GeneralInformation => "GeneralInformation";
        public static string Authentication => "Authentication";
        public static string ConfigurationSourceControl => "ConfigurationSourceControl";
        public static string LaserControl => "LaserControl";
        public static string FakeHardwareSpecific => "FakeHardwareSpecific";
        public static string MoveMotorSometimes => "Tools/MoveMotorSometimes";
        public static string PowerMeters => "Sensing/PowerMeters";
        public static string AmbientSensors => "Sensing/AmbientSensors";
        public static string PowerFeedbacks => "Sensing/PowerFeedbacks";
        /// <summary>
        /// This path is what ISensingConfigurationSystemService resolves to.
        /// </summary>
        public static string Sensing => "Sensing/General";
        /// <summary>
        /// The path text "ShutterInfo" is what IShutterOpenHoursService resolves to.
        /// </summary>
        public static string ShutterOpenHours => "ShutterInfo";

        // PublicAPI
        public static string PublicApiWavelengthControl => "PublicAPI/Optical/WavelengthControl";
        public static string PublicApiShutterInterlock => "PublicAPI/ShutterInterlock";
        public static string PublicApiMotorsService => "PublicAPI/Motors";
        public static string PublicApiSmoothWavelengthSetterService => "PublicAPI/SmoothWavelengthSetter";
        public static string PublicApiAuthenticationService => "PublicAPI/Authentication";
        /// <summary>
        /// The public path is "PublicAPI/SavedMotorPositions", while the internal service uses
        /// "SavedPositions".
        /// </summary>
        public static string PublicApiSaveMotorPositionsService => "PublicAPI/SavedMotorPositions";
        /// <summary>
        /// This is built from Presets and gives "PublicAPI/Optical/Presets", so changing Presets
        /// changes both paths.
        /// </summary>
        public static string PublicApiPresets => "PublicAPI/" + Presets;

        /// <summary>
        /// Types are compared for exact equality. A class implementing one of these interfaces, or
        /// an interface derived from one, matches nothing and reaches the exception. A null type
        /// also matches nothing and then fails with NullReferenceException when FullName is read.
        /// </summary>
        public static string ResolveAddressByType(Type serviceType)
        {
            if (serviceType == typeof(IMotorsService))
                return Motors;
            if (serviceType == typeof(ISavedMotorPositionsService))
                return SavedMotorPositions;
            if (serviceType == typeof(IShutterInterlockService))
                return ShutterInterlock;
            if (serviceType == typeof(IOpticalConfigurationSystemService))
                return OpticalConfiguration;
            if (serviceType == typeof(ISensingConfigurationSystemService))
                return Sensing;
            if (serviceType == typeof(ISeparationConfigurationSystemService))
                return SeparationConfiguration;
            if (serviceType == typeof(IWavelengthService))
                return WavelengthControl;
            if (serviceType == typeof(IPresetsService))
                return Presets;
            if (serviceType == typeof(ISmoothWavelengthSetterService))
                return SmoothWavelengthSetter;
            if (serviceType == typeof(IGeneralInformationService))
                return GeneralInformation;
            if (serviceType == typeof(IAuthenticationService))
                return Authentication;
            if (serviceType == typeof(IConfigurationSourceControlService))
                return ConfigurationSourceControl;
            if (serviceType == typeof(ILaserService))
                return LaserControl;
            if (serviceType == typeof(IFakeHardwareService))
                return FakeHardwareSpecific;
            if (serviceType == typeof(IMoveMotorSometimesService))
                return MoveMotorSometimes;
            if (serviceType == typeof(IPowerMetersService))
                return PowerMeters;
            if (serviceType == typeof(IShutterOpenHoursService))
                return ShutterOpenHours;
            if (serviceType == typeof(IAmbientSensorsService))
                return AmbientSensors;
            if (serviceType == typeof(IPowerFeedbacksService))
                return PowerFeedbacks;

            // PublicApi
            if (serviceType == typeof(IPublicAPIWavelengthService))
                return PublicApiWavelengthControl;
            if (serviceType == typeof(IPublicAPIShutterInterlockService))
                return PublicApiShutterInterlock;
            if (serviceType == typeof(IPublicApiMotorsService))
                return PublicApiMotorsService;
            if (serviceType == typeof(IPublicAPISmoothWavelengthSetterService))
                return PublicApiSmoothWavelengthSetterService;
            if (serviceType == typeof(IPublicAPIAuthenticationService))
                return PublicApiAuthenticationService;
            if (serviceType == typeof(IPublicAPISavedMotorPositionsService))
                return PublicApiSaveMotorPositionsService;
            if (serviceType == typeof(IPublicAPIPresetsService))
                return PublicApiPresets;


            // Any type not listed above ends here with an ArgumentException naming the type.
            throw new ArgumentException("type " + serviceType.FullName + " does not resolve to Rest Url");
        }

        /// <summary>
        /// For example, ("SN1", 8000, 2) gives "8000/SN1/v2/". The result starts with the port, has
        /// no host part and ends with a slash.
        /// </summary>
        public static string BuildBaseUrlPostIP(string serialNumber, int port, uint version)
        {
            return $"{port}/{serialNumber}/v{version}/";
        }

        /// <summary>
        /// Provides full URL for service by sn and type.
        /// </summary>
        public static string BuildUrlPostPort(string serialNumber, Type serviceType, uint version)
        {
            // For example, ("SN1", typeof(IPresetsService), 1) gives "SN1/v1/Optical/Presets",
            // with no trailing slash. An unmapped type throws before anything is built.
            var address = ResolveAddressByType(serviceType);
            return $"{serialNumber}/v{version}/{address}";
        }
    }
}
