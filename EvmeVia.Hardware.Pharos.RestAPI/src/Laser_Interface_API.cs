using System;
using System.Net;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Web;

using System.Threading.Tasks;
using BasicLaserInterface;
using Utils;

namespace EvmeVia.Hardware.Pharos.RestAPI
{
    #region Demo implementation
    public class DemoPharos : IBasicLaserControl, IExtraPharosFeatures
    {
        double _ReferencePower;
        double _ReferenceReprate;
        double _ReferenceEnergy;
        DateTime LastStateUpdateTime;
        List<GeneralPreset> DemoPresets = new List<GeneralPreset> { new GeneralPreset() { Name = "OPA preset", Power = 5, RepetitionRate = 100, PPDivider = 1, PulseEnergyMicroJoules = 50, AttenuatorPercentage = 100, PresetIndex = 0 },
                                                                      new GeneralPreset() { Name = "OPA preset #2", Power = 10, RepetitionRate = 100, PPDivider = 2, PulseEnergyMicroJoules = 100, AttenuatorPercentage = 50, PresetIndex = 1 } };

        readonly BasicLaserData CurrentLaserState = new BasicLaserData { IsOutputEnabled = false, PulsePickerDivider = 1, AttenuatorPercentage = 100, Power = 0, RepetitionRate = 0, PulseEnergy = 0, ActualStatus = LaserStatus.STANDING_BY, SelectedPresetIndex = 0, TargetAttenuatorPercentage = 100 };
        TimeSpan StateChangePeriod = TimeSpan.FromSeconds(1);
        public void DisableOutput()
        {
            CurrentLaserState.IsOutputEnabled = false;
        }

        public void EnableOutput()
        {
            CurrentLaserState.IsOutputEnabled = true;
        }

        public void ExecutePreset(int presetIndex)
        {
            CurrentLaserState.ActualStatus = LaserStatus.HOUSEKEEPING;
            // The returned task is discarded, so the call returns right away while the status
            // stays HOUSEKEEPING. About 2 s later the task writes the preset values from a
            // thread-pool thread without any locking. A reader during that window can see a
            // half-updated state.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                CurrentLaserState.PulsePickerDivider = DemoPresets[presetIndex].PPDivider;
                CurrentLaserState.Power = DemoPresets[presetIndex].Power;
                CurrentLaserState.PulseEnergy = DemoPresets[presetIndex].PulseEnergyMicroJoules;
                // Integer divide when RepetitionRate and PPDivider are both int (not shown here).
                // The demo presets both give 100, because 100 / 1 = 100 and 100 / 2 = 50 leaves no
                // remainder. A PPDivider of 0 would throw inside the background task, and that
                // exception is discarded because the task is never awaited.
                CurrentLaserState.RepetitionRate = DemoPresets[presetIndex].RepetitionRate / DemoPresets[presetIndex].PPDivider;
                CurrentLaserState.SelectedPresetIndex = presetIndex;
                // Applying a preset always leaves output disabled, whatever the state was before.
                // A caller has to call EnableOutput again after every ExecutePreset.
                CurrentLaserState.IsOutputEnabled = false;
                CurrentLaserState.ActualStatus = LaserStatus.OPERATIONAL;
                CurrentLaserState.TargetAttenuatorPercentage = DemoPresets[presetIndex].AttenuatorPercentage;
                CurrentLaserState.AttenuatorPercentage = DemoPresets[presetIndex].AttenuatorPercentage;
                // These reference values are what GetBasicData adds noise to. Until a preset has
                // run, they keep their default of zero, so the simulated power, energy and rate
                // all read 0.
                _ReferencePower = DemoPresets[presetIndex].Power;
                _ReferenceEnergy = DemoPresets[presetIndex].PulseEnergyMicroJoules;
                _ReferenceReprate = DemoPresets[presetIndex].RepetitionRate / DemoPresets[presetIndex].PPDivider;
            });
        }

        public BasicLaserData GetBasicData()
        {
            // Simulated readings are refreshed at most once per StateChangePeriod (1 s). On the
            // first call LastStateUpdateTime is DateTime.MinValue, so the difference is huge and
            // the refresh runs at once.
            if ((DateTime.Now - LastStateUpdateTime) > StateChangePeriod)
            {
                LastStateUpdateTime = DateTime.Now;
                // randomMultiplier falls in [-1, 1). Power and energy then vary by up to ±2 % and
                // the repetition rate by ±1 %. For example, 5 W at 50 % attenuation gives between
                // 2.45 W and 2.55 W.
                double randomMultiplier = (new Random().NextDouble() - 0.5) * 2;
                // The attenuator scales the measured power linearly. 100 means full reference
                // power and 0 means none.
                CurrentLaserState.Power = (1 + 0.02 * randomMultiplier) * _ReferencePower * CurrentLaserState.AttenuatorPercentage / 100;
                CurrentLaserState.PulseEnergy = (1 + 0.02 * randomMultiplier) * _ReferenceEnergy * CurrentLaserState.AttenuatorPercentage / 100;
                // The sign is opposite to the power term, so a reading with high power has a
                // slightly low rate, and the other way round.
                CurrentLaserState.RepetitionRate = (1 - 0.01 * randomMultiplier) * _ReferenceReprate;
            }

            // This returns the same shared instance on every call. Callers see later changes, and
            // edits a caller makes change the simulator's state.
            return CurrentLaserState;
        }

        public List<GeneralPreset> GetPresets()
        {
            // Only the preset whose index matches SelectedPresetIndex is marked active. This
            // mutates the shared DemoPresets objects, which are then returned by reference.
            DemoPresets.ForEach(x => x.IsCurrentlyActive = x.PresetIndex == CurrentLaserState.SelectedPresetIndex);
            return DemoPresets;
        }

        public void GoToStandby()
        {
            CurrentLaserState.ActualStatus = LaserStatus.GOING_TO_STANDBY;
            // Same pattern as ExecutePreset. The status reads GOING_TO_STANDBY for about 2 s.
            // After that the references are zeroed, so the next simulated readings drop to 0.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2000);
                CurrentLaserState.ActualStatus = LaserStatus.STANDING_BY;
                _ReferencePower = 0;
                _ReferenceEnergy = 0;
                _ReferenceReprate = 0;
            });
        }

        public void SetAttenuatorPercentage(double value)
        {
            // The target changes at once, but the actual value follows 500 ms later. This lets a
            // caller see target and actual differ for a short time, as on real hardware.
            CurrentLaserState.TargetAttenuatorPercentage = value;
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                CurrentLaserState.AttenuatorPercentage = value;
            });
        }

        public void SetPPDivider(int value)
        {
            // The divider and the derived reference rate change only after a 300 ms delay. Nothing
            // else records the requested value before then.
            _ = Task.Run(async () =>
            {
                await Task.Delay(300);
                CurrentLaserState.PulsePickerDivider = value;
                // The rate is worked out from the selected preset's base rate, not from the
                // current rate. For example, base 100 with value 4 gives 25 (integer division if
                // both are int). A value of 0 throws inside the discarded task.
                _ReferenceReprate = DemoPresets[CurrentLaserState.SelectedPresetIndex].RepetitionRate / value;
            });
        }

        /// <summary>
        /// The simulator has no shutter model, so this setting has no effect.
        /// </summary>
        public void UseShutterWhenControllingOutput(bool value)
        {
        }

        /// <summary>
        /// In the simulator, shutting down only goes to standby. The status ends at STANDING_BY,
        /// not OFF.
        /// </summary>
        public void ShutDown()
        {
            GoToStandby();
        }
    }
    #endregion

    #region Pharos On App
    /// <summary>
    /// Single instance with UseSynchronizationContext = false. WCF calls can therefore arrive on
    /// any thread and share this one object.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false,
        IncludeExceptionDetailInFaults = true)]
    public class PharosUserAppControl : IBasicLaserControl, IExtraPharosFeatures
    {
        protected IBasicInterfaceV2_9 BasicPharos { get; set; }
        protected IAdvancedServiceV2_9 AdvancedPharos { get; set; }
        private T GetServerService<T>(IPAddress ipAddress, int port, int apiVersion, TimeSpan customTimeOut) where T : class
        {
            string versionStr = "v" + apiVersion + "/";
            Uri baseAddress = new Uri(string.Format("http://{0}:{1}/{2}", ipAddress, port, versionStr));
            return RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<T>(customTimeOut, baseAddress);
        }

        protected TimeSpan defaultTimeOut = TimeSpan.FromSeconds(5);
        /// <summary>
        /// This is a static property, so changing it affects every instance of this class that is
        /// built later with the timeout-only constructor.
        /// </summary>
        public static IPAddress DefaultIPAddress { get; protected set; } = URLHelper.DefaultPharosAppIpAddress;
        int port = URLHelper.PharosOnAppPort;
        int apiVersion = URLHelper.PharosOnAppAPIVersion;
        /// <summary>
        /// IPAddress.Parse throws on a string that is not a valid address. Neither client is
        /// created in that case.
        /// </summary>
        public PharosUserAppControl(string ipAddress, TimeSpan timeOut)
        {
            BasicPharos = GetServerService<IBasicInterfaceV2_9>(IPAddress.Parse(ipAddress), port, apiVersion, timeOut);
            AdvancedPharos = GetServerService<IAdvancedServiceV2_9>(IPAddress.Parse(ipAddress), port, apiVersion, timeOut);
        }
        public PharosUserAppControl(TimeSpan timeOut)
        {
            BasicPharos = GetServerService<IBasicInterfaceV2_9>(DefaultIPAddress, port, apiVersion, timeOut);
            AdvancedPharos = GetServerService<IAdvancedServiceV2_9>(DefaultIPAddress, port, apiVersion, timeOut);
        }

        public BasicLaserData GetBasicData()
        {
            var b = BasicPharos.GetBasicData();
            // A null reply becomes an all-default object, not an exception. Its ActualStatus is
            // the enum default, not a value parsed from the state.
            if (b == null)
                return new BasicLaserData();
            return new BasicLaserData
            {
                AttenuatorPercentage = b.ActualAttenuatorPercentage,
                IsOutputEnabled = b.IsOutputEnabled,
                RepetitionRate = b.ActualOutputFrequency,
                PulsePickerDivider = b.ActualPpDivider,
                Power = b.ActualOutputPower,
                PulseEnergy = b.ActualOutputEnergy,
                ActualStatus = PharosControlHelper.ParseStateNameToStatus(b.ActualStateName2),
                SelectedPresetIndex = b.SelectedPresetIndex,
                TargetAttenuatorPercentage = b.TargetAttenuatorPercentage
            };
        }

        public List<GeneralPreset> GetPresets()
        {
            var p = AdvancedPharos.GetPresets();
            // This issues a second request for basic data on every preset query. A null reply here
            // throws before the null check on the presets below.
            var selectedPreset = BasicPharos.GetBasicData().SelectedPresetIndex;
            if (p == null)
                return new List<GeneralPreset>();
            return p.Select((d, index) => new GeneralPreset
            {
                Name = d.Notes,
                Power = d.RaOutputPowerSetpointInW,
                RepetitionRate = d.PulseRepetitionRateInKhz,
                PPDivider = d.PpDivider,
                PulseEnergyMicroJoules = d.RaOutputPowerSetpointInW / d.PulseRepetitionRateInKhz*1000, //W/kHz->mJ->uJ
                AttenuatorPercentage = d.AttenuatorPercentage,
                PresetIndex = index,
                IsCurrentlyActive = index == selectedPreset
                
            }).ToList();
        }
        public void GoToStandby()
        {
            BasicPharos.GoToStandby();
        }
        public void ExecutePreset(int presetIndex)
        {
            // The preset must be selected first. ApplySelectedPreset acts on whatever index the
            // server has selected at that moment.
            BasicPharos.SetSelectedPresetIndex(presetIndex);
            BasicPharos.ApplySelectedPreset();
        }
        public void EnableOutput()
        {
            BasicPharos.EnableOutput();
        }
        public void DisableOutput()
        {
            BasicPharos.CloseOutput();
        }
        public void SetPPDivider(int value)
        {
            BasicPharos.SetTargetPpDivider(value);
        }
        public void SetAttenuatorPercentage(double value)
        {
            BasicPharos.SetTargetAttenuatorPercentage(value);
        }
        public void UseShutterWhenControllingOutput(bool value)
        {
            AdvancedPharos.SetIsShutterUsedToControlOutput(value);
        }
        public void ShutDown()
        {
            BasicPharos.TurnOff();
        }
    }
    #endregion

    #region Pharos on Atlas
    /// <summary>
    /// Same hosting rules as PharosUserAppControl. This class adds ExternalControl, which is built
    /// on the same base address.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false,
        IncludeExceptionDetailInFaults = true)]
    public class Pharos2Control : IBasicLaserControl
    {
        protected IBasicInterfaceV2_9 BasicPharos { get; set; }
        protected IAdvancedServiceV2_9 AdvancedPharos { get; set; }
        protected IPH2ExternalControl ExternalControl { get; set; }

        private T GetServerService<T>(IPAddress ipAddress, int port, int apiVersion, TimeSpan customTimeOut) where T : class
        {
            string versionStr = "v" + apiVersion + "/";
            Uri baseAddress = new Uri(string.Format("http://{0}:{1}/{2}", ipAddress, port, versionStr));
            return RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<T>(customTimeOut, baseAddress);
        }

        protected TimeSpan defaultTimeOut = TimeSpan.FromSeconds(5);
        int port = URLHelper.PharosOnAtlasPort;
        public static IPAddress DefaultIPAddress { get; protected set; } = URLHelper.DefaultPharosAtlasIpAddress;
        int apiVersion = URLHelper.PharosOnAtlasAPIVersion;

        public Pharos2Control(string ipAddress, TimeSpan timeOut)
        {
            BasicPharos = GetServerService<IBasicInterfaceV2_9>(IPAddress.Parse(ipAddress), port, apiVersion, timeOut);
            AdvancedPharos = GetServerService<IAdvancedServiceV2_9>(IPAddress.Parse(ipAddress), port, apiVersion, timeOut);
            ExternalControl = GetServerService<IPH2ExternalControl>(IPAddress.Parse(ipAddress), port, apiVersion, timeOut);
        }
        public Pharos2Control(TimeSpan timeOut)
        {
            BasicPharos = GetServerService<IBasicInterfaceV2_9>(DefaultIPAddress, port, apiVersion, timeOut);
            AdvancedPharos = GetServerService<IAdvancedServiceV2_9>(DefaultIPAddress, port, apiVersion, timeOut);
            ExternalControl = GetServerService<IPH2ExternalControl>(DefaultIPAddress, port, apiVersion, timeOut);
        }

        public BasicLaserData GetBasicData()
        {
            var b = BasicPharos.GetBasicData();
            if (b == null)
                return new BasicLaserData();
            return new BasicLaserData
            {
                AttenuatorPercentage = b.ActualAttenuatorPercentage,
                IsOutputEnabled = b.IsOutputEnabled,
                RepetitionRate = b.ActualOutputFrequency,
                PulsePickerDivider = b.ActualPpDivider,
                Power = b.ActualOutputPower,
                PulseEnergy = b.ActualOutputEnergy,
                ActualStatus = PharosControlHelper.ParseStateNameToStatus(b.ActualStateName2),
                SelectedPresetIndex = b.SelectedPresetIndex,
                TargetAttenuatorPercentage = b.TargetAttenuatorPercentage
            };
        }

        public List<GeneralPreset> GetPresets()
        {
            var p = AdvancedPharos.GetPresets();
            var selectedPreset = BasicPharos.GetBasicData().SelectedPresetIndex;
            if (p == null)
                return new List<GeneralPreset>();
            return p.Select((d, index) => new GeneralPreset
            {
                Name = d.Notes,
                Power = d.RaOutputPowerSetpointInW,
                RepetitionRate = d.PulseRepetitionRateInKhz,
                PPDivider = d.PpDivider,
                PulseEnergyMicroJoules = d.RaOutputPowerSetpointInW / d.PulseRepetitionRateInKhz*1000, //W/kHz->mJ->uJ
                AttenuatorPercentage = d.AttenuatorPercentage,
                PresetIndex = index,
                IsCurrentlyActive = index == selectedPreset
            }).ToList();
        }
        public void GoToStandby()
        {
            BasicPharos.GoToStandby();
        }
        public void TurnOff()
        {
            BasicPharos.TurnOff();
        }
        public void ExecutePreset(int presetIndex)
        {
            BasicPharos.SetSelectedPresetIndex(presetIndex);
            BasicPharos.ApplySelectedPreset();
        }
        public void EnableOutput()
        {
            BasicPharos.EnableOutput();
        }
        public void DisableOutput()
        {
            BasicPharos.CloseOutput();
        }
        public void SetPPDivider(int value)
        {
            BasicPharos.SetTargetPpDivider(value);
        }
        public void SetAttenuatorPercentage(double value)
        {
            BasicPharos.SetTargetAttenuatorPercentage(value);
        }
        public void SetPPTriggerSource(PPSyncSource source)
        {
            // The enum name is sent as text, so the enum member names must match the strings the
            // server expects.
            ExternalControl.SetPPTriggerSource(source.ToString());
        }
        public void SetRATriggerSource(ExternalSyncSource source)
        {
            ExternalControl.SetRATriggerSource(source.ToString());
        }
        public void SetPPVoltageSource(ExternalSyncSource source)
        {
            ExternalControl.SetPPVoltageSource(source.ToString());
        }
        public void SetTargetExternalRaReprate(double reprate)
        {
            ExternalControl.SetTargetExternalRaReprate(reprate);
        }
        public void SetFECSource(ExternalSyncSource source)
        {
            ExternalControl.SetFECSource(source.ToString());
        }
        // Getters
        public PPSyncSource GetPPTriggerSource()
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException on any text that is
            // not a member name. It also throws on a null configuration or a null field.
            return (PPSyncSource)Enum.Parse(typeof(PPSyncSource),ExternalControl.GetExternalConfiguration().PpTriggerSource);
        }
        public ExternalSyncSource GetRATriggerSource()
        {
            return (ExternalSyncSource)Enum.Parse(typeof(ExternalSyncSource),ExternalControl.GetExternalConfiguration().RaSyncSource);
        }
        public ExternalSyncSource GetPPVoltageSource()
        {
            return (ExternalSyncSource)Enum.Parse(typeof(ExternalSyncSource),ExternalControl.GetExternalConfiguration().PpVoltageControlSource);
        }
        public double GetTargetExternalRaReprate()
        {
            // These are in Hz, per ExternalConfiguration, while preset rates are in kHz.
            return ExternalControl.GetExternalConfiguration().TargetExternalRaFrequency;
        }
        public double GetActualExternalRaReprate()
        {
            return ExternalControl.GetExternalConfiguration().ActualExternalRaFrequency;
        }
        public ExternalSyncSource GetFECSource()
        {
            return (ExternalSyncSource)Enum.Parse(typeof(ExternalSyncSource),ExternalControl.GetExternalConfiguration().FecControlSource);
        }

        public void ShutDown()
        {
            BasicPharos.TurnOff();
        }
    }
    #endregion

    #region General definitions
    public static class URLHelper
    {
        public const int PharosOnAppAPIVersion = 1;
        public const int PharosOnAtlasAPIVersion = 0;
        #region Starting point of the server REST API
        /// <summary>
        /// A new IPAddress is parsed on every read, so callers never share one instance.
        /// </summary>
        public static IPAddress DefaultPharosAtlasIpAddress { get { return IPAddress.Parse("192.168.244.10"); } }
        public static IPAddress DefaultPharosAppIpAddress { get { return IPAddress.Parse("127.0.0.1"); } }
        public static int PharosOnAtlasPort { get { return 20022; } }
        public static int PharosOnAppPort { get { return 20020; } }

        #region Services resolving according to current API version

        /// <summary>
        /// Version defaults to the Atlas API (0). App callers must pass PharosOnAppAPIVersion
        /// explicitly.
        /// </summary>
        public static T GetServerService<T>(IPAddress ipAddress, int port, int version = PharosOnAtlasAPIVersion) where T : class
        {
            string versionStr = "v" + version + "/";
            // Basic and Advanced resolve to "", so they share the version root. For example,
            // version 0 gives "v0/". Raw maps to "v0/Raw".
            string serviceAddress = versionStr + ResolveInterfaceAddress(typeof(T));
            Uri baseAddress = new Uri(string.Format("http://{0}:{1}/{2}", ipAddress, port, serviceAddress));
            return RestClientUtils.CreateHttpJsonBinding<T>(TimeSpan.FromSeconds(5), baseAddress);
        }

        public static T GetServerService<T>(IPAddress ipAddress, int port, TimeSpan customTimeOut, int version = PharosOnAtlasAPIVersion) where T : class
        {
            string versionStr = "v" + version + "/";
            string serviceAddress = versionStr + ResolveInterfaceAddress(typeof(T));
            Uri baseAddress = new Uri(string.Format("http://{0}:{1}/{2}", ipAddress, port, serviceAddress));
            return RestClientUtils.CreateHttpJsonBinding<T>(customTimeOut, baseAddress);
        }
        #endregion

        private static string ResolveInterfaceAddress(Type serviceType)
        {
            if (serviceType == typeof(IBasicInterfaceV2_9))
                return "";

            if (serviceType == typeof(IAdvancedServiceV2_9))
                return "";

            if (serviceType == typeof(IRawInterfaceV2_9))
                return "Raw";

            // Any interface not listed here, including IPH2ExternalControl, fails at the time the
            // client is created.
            throw new NotSupportedException("Type " + serviceType.ToString() + " is not supported.");
        }
        #endregion
    }

    public static class PharosControlHelper
    {
        //This is needed to ensure consistent output of the driver regardless of the API version
        public static LaserStatus ParseStateNameToStatus(string actualStateName)
        {
            // Every "State" substring is removed, so "StateOff" and "OffState" both map to OFF. A
            // null name throws NullReferenceException.
            actualStateName = actualStateName.Replace("State", "");
            switch (actualStateName)
            {
                case "Disconnected":
                    return LaserStatus.DISCONNECTED;
                case "Off":
                    return LaserStatus.OFF;
                case "StandingBy":
                    return LaserStatus.STANDING_BY;
                case "Housekeeping":
                    return LaserStatus.HOUSEKEEPING;
                case "Operational":
                    return LaserStatus.OPERATIONAL;
                case "Failure":
                    return LaserStatus.FAILURE;
                case "GoingToStandby":
                    return LaserStatus.GOING_TO_STANDBY;
                case "ShuttingDown":
                    return LaserStatus.SHUTTING_DOWN;
                case "Service":
                    return LaserStatus.SERVICE;
                case "OscOutput":
                    return LaserStatus.OSCILLATOR_OUTPUT;
                // An unrecognised name maps to UNKNOWN rather than throwing, so a new server state
                // stays readable but is not classified.
                default:
                    return LaserStatus.UNKNOWN;

            }
        }
    }

    #endregion

    #region Data Containers
    /// <summary>
    /// Represents external configuration settings related to synchronization and control sources in PH2 systems.
    /// </summary>
    [DataContract]
    public class ExternalConfiguration
    {
        /// <summary>
        /// Gets or sets the synchronization source for the pulse picker (PP) trigger.
        /// Defines the mode of external synchronization used for the PP trigger.
        /// </summary>
        /// <value>
        /// The PP trigger source configuration mode.
        /// </value>
        [DataMember]
        public string PpTriggerSource { get; set; }

        /// <summary>
        /// Gets or sets the source of voltage control for the pulse picker (PP). 
        /// Defines if the high-voltage control is set internally or provided externally.
        /// </summary>
        /// <value>
        /// The configuration mode for voltage control of the PP.
        /// </value>
        [DataMember]
        public string PpVoltageControlSource { get; set; }

        /// <summary>
        /// Gets or sets the synchronization source for the regenerative amplifier (RA).
        /// Indicates whether the RA repetition rate is internally or externally controlled.
        /// </summary>
        /// <value>
        /// The RA synchronization source.
        /// </value>
        [DataMember]
        public string RaSyncSource { get; set; }

        /// <summary>
        /// Gets or sets the actual repetition rate of the external regenerative amplifier (RA) in Hz.
        /// </summary>
        /// <value>
        /// The actual frequency of the external RA in Hz.
        /// </value>
        [DataMember]
        public double ActualExternalRaFrequency { get; set; }

        /// <summary>
        /// Gets or sets the target repetition rate for the external regenerative amplifier (RA) in Hz.
        /// </summary>
        /// <value>
        /// The target repetition rate for the external RA in Hz.
        /// </value>
        [DataMember]
        public double TargetExternalRaFrequency { get; set; }

        /// <summary>
        /// Gets or sets the source of control for the FEC.
        /// </summary>
        /// <value>
        /// The synchronization source for the FEC.
        /// </value>
        [DataMember]
        public string FecControlSource { get; set; }
    }

    /// <summary>
    /// Represents advanced operational data for the Pharos laser system.
    /// </summary>
    [DataContract]
    public class AdvancedData
    {
        /// <summary>
        /// Gets or sets a value indicating whether the pulse picker (PP) is open.
        /// </summary>
        [DataMember]
        public bool IsPpOpened { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the shutter is configured to control laser output.
        /// If enabled, the shutter will automatically close when the laser output is disabled.
        /// </summary>
        [DataMember]
        public bool IsShutterUsedToControlOutput { get; set; }
    }

    /// <summary>
    /// Represents basic operational data for the Pharos laser system.
    /// </summary>
    [DataContract]
    public class BasicData
    {
        /// <summary>
        /// Gets or sets the actual output power of the Pharos laser.
        /// </summary>
        [DataMember]
        public double ActualOutputPower { get; set; }

        /// <summary>
        /// Gets or sets the actual power of the regenerative amplifier (RA).
        /// </summary>
        [DataMember]
        public double ActualRaPower { get; set; }

        /// <summary>
        /// Gets or sets the pulse picker (PP) division ratio.
        /// </summary>
        /// <remarks>
        /// A divider value of 1 outputs all injected seed pulses. 
        /// A divider value of 2 outputs every second pulse, effectively halving the output repetition rate.
        /// </remarks>
        [DataMember]
        public int ActualPpDivider { get; set; }

        /// <summary>
        /// Gets or sets the target pulse picker division ratio.
        /// </summary>
        [DataMember]
        public int TargetPpDivider { get; set; }

        /// <summary>
        /// Gets or sets the actual attenuation level of the Pharos attenuator.
        /// </summary>
        /// <value>
        /// A value between 0 and 100, where 0 corresponds to 0% and 100 corresponds to 100%.
        /// </value>
        [DataMember]
        public double ActualAttenuatorPercentage { get; set; }

        /// <summary>
        /// Gets or sets the pulse energy of the output laser beam in microjoules (μJ).
        /// </summary>
        [DataMember]
        public double ActualOutputEnergy { get; set; }

        /// <summary>
        /// Gets or sets the actual output repetition rate of the laser, in Hz (pulses per second).
        /// </summary>
        [DataMember]
        public double ActualOutputFrequency { get; set; }

        /// <summary>
        /// Gets or sets the actual repetition rate of the regenerative amplifier (RA) in Hz (pulses per second).
        /// </summary>
        [DataMember]
        public double ActualRaFrequency { get; set; }

        /// <summary>
        /// Gets or sets the target attenuation level of the Pharos attenuator.
        /// </summary>
        /// <value>
        /// A value between 0 and 100, where 0 corresponds to 0% and 100 corresponds to 100%.
        /// </value>
        [DataMember]
        public double TargetAttenuatorPercentage { get; set; }

        /// <summary>
        /// Gets or sets the general fault status of the Pharos system.
        /// </summary>
        [DataMember]
        public string GeneralStatus { get; set; }

        /// <summary>
        /// Gets or sets the basic operational state of the Pharos system. Not actual in PH2 systems.
        /// </summary>
        [DataMember]
        public string ActualStateName { get; set; }

        /// <summary>
        /// Gets or sets the operational state of the Pharos system.
        /// </summary>
        [DataMember]
        public string ActualStateName2 { get; set; }

        /// <summary>
        /// Gets the operational state of the Pharos system with the "State" text removed.
        /// </summary>
        public string ActualStateNameFixed { get => ActualStateName.Replace("State", ""); }

        /// <summary>
        /// Gets the operational state of the Pharos system with the "State" text removed.
        /// </summary>
        public string ActualStateName2Fixed { get => ActualStateName2.Replace("State", ""); }
        /// <summary>
        /// Gets or sets a value indicating whether the laser output is enabled.
        /// This flag serves as the global control for laser output. 
        /// If false, the laser output remains inactive, regardless of other settings.
        /// If true, both the PP (pulse picker) and the shutter (if configured) determine the final laser output status.
        /// </summary>
        [DataMember]
        public bool IsOutputEnabled { get; set; }

        /// <summary>
        /// Gets or sets the index of the currently selected operational preset.
        /// Not supported in version 2.06 and earlier.
        /// </summary>
        [DataMember]
        public int SelectedPresetIndex { get; set; }
    }

    /// <summary>
    /// Represents the configuration data for a Pharos laser preset.
    /// </summary>
    [DataContract]
    public class PresetData
    {
        /// <summary>
        /// Gets or sets the pulse repetition rate of the regenerative amplifier (RA) in kHz.
        /// </summary>
        [DataMember]
        public double PulseRepetitionRateInKhz { get; set; }

        /// <summary>
        /// Gets or sets the RA cavity dumping time in nanoseconds (ns).
        /// </summary>
        [DataMember]
        public double CavityDumpingTimeInNs { get; set; }

        /// <summary>
        /// Gets or sets the RA "On" delay in nanoseconds (ns), relative to the trigger signal.
        /// </summary>
        [DataMember]
        public double RaOnDelayInNs { get; set; }

        /// <summary>
        /// Gets or sets the RA high voltage in volts (V).
        /// </summary>
        [DataMember]
        public int RaHighVoltageInVolts { get; set; }

        /// <summary>
        /// Gets or sets the pulse picker high voltage in volts (V).
        /// </summary>
        [DataMember]
        public int PpHighVoltageInVolts { get; set; }

        /// <summary>
        /// Gets or sets the optimal motor position (0% to 100%).
        /// </summary>
        [DataMember]
        public int OptimalMotorPosition { get; set; }

        /// <summary>
        /// Gets or sets the RA LDD (Laser Diode Driver) current in ampere (A).
        /// </summary>
        [DataMember]
        public double RaLddCurrentInA { get; set; }

        /// <summary>
        /// Gets or sets the RA output power setpoint in watts (W).
        /// </summary>
        [DataMember]
        public double RaOutputPowerSetpointInW { get; set; }

        /// <summary>
        /// Gets or sets the photodiode gain factor.
        /// </summary>
        [DataMember]
        public double PhotodiodeFactor { get; set; }

        /// <summary>
        /// Gets or sets the photodiode offset.
        /// </summary>
        [DataMember]
        public double PhotodiodeOffset { get; set; }

        /// <summary>
        /// Gets or sets the pulse picker (PP) division ratio.
        /// </summary>
        [DataMember]
        public int PpDivider { get; set; }

        /// <summary>
        /// Gets or sets the harmonic number.
        /// </summary>
        [DataMember]
        public int HarmonicNumber { get; set; }

        /// <summary>
        /// Gets or sets the target attenuation as a percentage of maximum (0 to 100%).
        /// </summary>
        [DataMember]
        public double AttenuatorPercentage { get; set; }

        /// <summary>
        /// Gets or sets the notes associated with this preset, providing additional descriptive information.
        /// </summary>
        [DataMember]
        public string Notes { get; set; }


        /// <summary>
        /// Gets or sets the burst parameter P.
        /// </summary>
        [DataMember]
        public int BurstParameterP { get; set; }

        /// <summary>
        /// Gets or sets the burst parameter N.
        /// </summary>
        [DataMember]
        public int BurstParameterN { get; set; }

        /// <summary>
        /// Gets or sets the burst mode.
        /// </summary>
        [DataMember]
        public int BurstMode { get; set; }

        /// <summary>
        /// Gets or sets the burst envelope control parameter.
        /// </summary>
        [DataMember]
        public double BurstEnvelopeControlParameter { get; set; }

    }

    /// <summary>
    /// Specifies the external synchronization source for the laser system.
    /// </summary>
    public enum ExternalSyncSource
    {
        /// <summary>
        /// Internal synchronization source.
        /// </summary>
        Internal,

        /// <summary>
        /// External synchronization source.
        /// </summary>
        External
    };
    #endregion

    #region Interface declarations
    /// <summary>
    /// Defines the advanced service interface for the Pharos laser system.
    /// </summary>
    [ServiceContract]
    public interface IAdvancedServiceV2_9
    {
        /// <summary>
        /// Retrieves advanced operational data for corresponding Pharos system.
        /// </summary>
        /// <returns>The advanced operational data.</returns>
        [WebGet(UriTemplate = "Advanced")]
        [OperationContract]
        AdvancedData GetAdvancedData();

        /// <summary>
        /// Retrieves the list of all available presets.
        /// </summary>
        /// <returns>A list of available presets.</returns>
        [WebGet(UriTemplate = "Advanced/Presets")]
        [OperationContract]
        List<PresetData> GetPresets();

        /// <summary>
        /// Retrieves the open/close status of the pulse picker (PP).
        /// </summary>
        /// <returns>True if the PP is open; otherwise, False.</returns>
        [OperationContract]
        [WebGet(UriTemplate = "Advanced/IsPpOpened")]
        bool GetIsPpOpened();

        /// <summary>
        /// Retrieves whether the shutter is configured to control laser output.
        /// </summary>
        /// <returns>True if the shutter is used to control laser output; otherwise, False.</returns>
        [OperationContract]
        [WebGet(UriTemplate = "Advanced/IsShutterUsedToControlOutput")]
        bool GetIsShutterUsedToControlOutput();

        /// <summary>
        /// Configures whether the shutter should be used to control laser output.
        /// </summary>
        /// <param name="isShutterUsed">
        /// If true, the shutter automatically closes when the laser output is disabled.
        /// </param>
        /// <remarks>
        /// If "isShutterUsed" is false, the shutter remains open by default and must be manually closed when needed.
        /// </remarks>
        [OperationContract]
        [WebInvoke(UriTemplate = "Advanced/IsShutterUsedToControlOutput", Method = "PUT")]
        void SetIsShutterUsedToControlOutput(bool isShutterUsed);
    }
    #endregion
}
