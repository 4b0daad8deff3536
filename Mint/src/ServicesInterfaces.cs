/*
 * Declares internal input interfaces that give controllers narrow access to motors, optical
 * configurations and their managers, shutter hardware and telemetry. It also declares the public
 * laser output contract and the laser controller kinds. IWavelengthControlInputs joins motor
 * access and configuration with a save callback and the shutter controller.
 */
using MemBus;
using Mint.Abstractions;
using Mint.Abstractions.Services;
using Mint.Hardware;
using Mint.OpticalSystem;
using Mint.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Mint
{
    internal interface IFullMotorsAccess {
        Dictionary<int, MotorController> Motors { get; }
    }

    /// <summary>
    /// Receives both the old and new named-position lists for one motor index, so the receiver can
    /// compare them.
    /// </summary>
    internal interface IMotorAndCalibrationChangesSync
    {
        void InformAboutNamedMotorPositionChanges(int motorIndex, List<Abstractions.NamedMotorPosition> oldNames, List<Abstractions.NamedMotorPosition> newNames);
    }


    internal interface IOpticalConfiguration
    {
        OpticalDevicesConfiguration OpticalDevicesConf { get; }
        OpticalSystem.SeparationDevicesConfiguration SeparationDevicesConf { get; }
        Sensing.SensingConfiguration SensingConf { get; }
    }

    /// <summary>
    /// Unlike IOpticalConfiguration, this exposes the ConfigurationManager wrappers rather than the
    /// configuration objects.
    /// </summary>
    internal interface IOpticalConfigurationManagers
    {
        Configuration.ConfigurationManager<OpticalDevicesConfiguration> OpticalConfigurationManager { get; }
        Configuration.ConfigurationManager<OpticalSystem.SeparationDevicesConfiguration> SeparationConfigurationManager { get; }
        Configuration.ConfigurationManager<Sensing.SensingConfiguration> SensingConfigurationManager { get; }
    }

    public interface IShutterInterlockControllerInputs
    {
        /// <summary>
        /// A callback, so the controller hands its configuration off for saving without a storage
        /// dependency.
        /// </summary>
        Action<Configuration.ShutterControlConfiguration> SaveToDisk { get; }
        IShutterInterlockHardwareService ShutterHardware { get; }
        Laser.ILaserOutputControl LaserControl { get; }
        IShutterControlButton ShutterButtonService { get; }
        /// <summary>
        /// Lets shutter logic query homing state without any motor reference.
        /// </summary>
        bool AreAnyMotorsHoming();
    }

    internal interface ITelemetryMetricCollectorInputs {
        Microsoft.ApplicationInsights.TelemetryClient TelClient { get; }
        Mint.Services.OutputData OutputData { get; }
        bool IsShutterOpen { get; }
        Mint.Services.IPowerMetersService PowerMeters { get; }
        IFullMotorsAccess Motors { get; }
    }

    internal interface IWavelengthControlInputs : IFullMotorsAccess, IOpticalConfiguration {
        Action<Mint.Services.OutputData> SaveToDisk { get; }
        Mint.ShutterInterlockController ShutterControl { get; }
    }
}

namespace Mint.Laser
{
    /// <summary>
    /// Laser output contract that raises PropertyChanged. Start takes an address and a timeout and
    /// completes with a success flag.
    /// </summary>
    public interface ILaserOutputControl : IDisposable, INotifyPropertyChanged
    {
        void DisableOutput();
        void EnableOutput();
        Task ForcePoolStatus();
        bool IsOutputEnabled { get; }
        bool IsConnected { get; }

        int PulsePickerDivider { get; set; }
        double AttenuatorPercentage { get; set; }
        bool IsConfiguredToConnect { get; }
        bool IsInActiveUse { get; set; }
        
        Task<bool> Start(string address, TimeSpan timeOut); 
    }

    public enum LaserControllerType
    {
        PharosUserApp = 0,
        Pharos2 = 1,
        Carbide = 2,
        Fake = 3,
        [Obsolete]
        Dummy = 4,
        [Obsolete]
        PharosUserAppV2_9_Comp = 5,
        [Obsolete]
        CarbideTitanV1_Comp = 6
    }
}
