/*
 * Serves presets and sensing configurations over WCF REST. PresetsService keeps presets in the
 * shared PresetsData list. SaveCurrent snapshots the current output and records how each motor
 * differs from what the wavelength calculation would give, and SetOutput hands a stored preset to
 * WavelengthControl. The remaining preset calls look presets up by GUID.
 * ConfigurationManagerRESTServiceBase maps the configuration endpoints onto a ConfigurationManager
 * and moves configurations in and out as indented JSON, while SensingConfigurationRESTService adds
 * a callback that can veto a change of the active configuration.
 */
using Mint.Abstractions;
using Mint.Hardware;
using Mint.OpticalSystem;
using Mint.Sensing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using Mint.Abstractions.Generic;
using System.IO;
using Newtonsoft.Json;
using ApplicationInsightsWeaver;

namespace Mint.Services
{

    /// <summary>
    /// One instance serves every call and holds the preset dependencies for its whole lifetime;
    /// exception details are included in faults sent to clients.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    class PresetsService : IPresetsService, IPublicAPIPresetsService
    {
        private WavelengthControl Control { get; }
        private PresetsData Data { get; }
        private IFullMotorsAccess Motors { get; }

        internal PresetsService(WavelengthControl wavelengthControl, PresetsData data, IFullMotorsAccess motors)
        {
            Control = wavelengthControl;
            Data = data;
            Motors = motors;
        }

        public void Delete(string guid)
        {
            var itemToRemove = FindMatchOrThrow(guid);
            Data.Items.Remove(itemToRemove);
        }

        public void SetName(PresetNameData data)
        {
            var item = FindMatchOrThrow(data.GUID);
            item.Name = data.Name;
        }

        /// <summary>
        /// Matches by exact, case-sensitive string comparison; a missing GUID becomes a fault with
        /// NotFound status, which Delete and SetName pass straight out without changing anything.
        /// </summary>
        private PresetData FindMatchOrThrow(string guid)
        {
            var item = Data.Items.FirstOrDefault(d => d.GUID == guid);
            if (item == null) { throw RestFault.Create("Preset with guid " + guid + " does not exist.", HttpStatusCode.NotFound); }
            return item;
        }

        [IgnoreTelemetry]
        public List<PresetData> GetAll()
        {
            // Returns a new list, so callers can enumerate it while presets are added or removed,
            // but the PresetData items in it are the stored objects themselves.
            return Data.Items.ToList();
        }

        public string SaveCurrent(string name)
        {
            var opticalSystemData = Control.OutputSnapshot;
            // A preset needs a defined output; otherwise the call fails with Conflict status and
            // nothing is stored.
            if (opticalSystemData.IsUndefined)
            {
                throw RestFault.Create("Preset can be saved only if output is set. ", HttpStatusCode.Conflict);
            }
            PresetData snapshot = new PresetData
            {
                Wavelength = opticalSystemData.Wavelength,
                Interaction = opticalSystemData.Interaction,
                IsSaved = true,
                Name = name ?? string.Empty,
                TimeCreated = DateTime.Now
            };
            // Motor offsets and explicit positions are filled in before the preset is added, so
            // the stored preset is complete when it appears in the list.
            AddTweakedMotors(snapshot);
            Data.Items.Add(snapshot);
            // The GUID is the one the new PresetData object carries; it is the key that Delete,
            // SetName and SetOutput accept.
            return snapshot.GUID;
        }

        /// <summary>
        /// Records how far the motors have been moved away from the calculated positions for the
        /// preset's wavelength, so the preset can reproduce the current tweaks rather than only the
        /// bare curve positions.
        /// </summary>
        private void AddTweakedMotors(PresetData preset)
        {
            // Recomputes motor positions for the preset's wavelength and interaction with an empty
            // priority list and both flags false; if that check fails, the preset keeps no motor
            // data at all.
            var checkRes = Control.CheckIfWavelengengthCanBeSet(preset.Wavelength, preset.Interaction, new List<OpticalSystem.InteractionPriority>(), false, false);

            if (checkRes.IsSuccess)
            {
                foreach (var motor in Motors.Motors.Keys.ToList())
                {
                    if (checkRes.MotorPositions.ContainsKey(motor))
                    {
                        MotorPositionCalculationResult mp = checkRes.MotorPositions[motor];
                        var motorController = Motors.Motors[motor];
                        // Only a motor that is available, not homing, and whose position came from
                        // a curve expressed in units gets an offset; motors decided any other way,
                        // or given in steps, get nothing.
                        if (motorController.IsAvailable && !motorController.IsHoming && mp.DecidedBy == MotorPositionDecidedByEnum.Curve && !mp.IsPositionInSteps)
                        {
                            var curvePosition = mp.Position;
                            var anyCurvePositionSteps = motorController.ConvertUnitsToStepsNoRangeCheck(curvePosition);
                            var currentMotorPositionSteps = motorController.ConvertUnitsToStepsNoRangeCheck(motorController.TargetPositionInUnits);
                            // Comparing in steps ignores differences smaller than one step. For
                            // example, with a curve position of 10.0 and a target of 10.3 units
                            // that convert to different step counts, the offset 10.3 - 10.0 = 0.3
                            // is stored; a target that converts to the same step count as the
                            // curve stores no offset.
                            if (currentMotorPositionSteps - anyCurvePositionSteps != 0)
                            {
                                var targetPositionInUnits = motorController.TargetPositionInUnits;
                                var offset = targetPositionInUnits - curvePosition;
                                preset.MotorOffsets[motor] = offset;
                            }
                        }
                    }
                    else
                    {
                        // A motor the calculation does not cover is pinned to its current target
                        // position instead.
                        preset.ExplicitMotorPositions[motor] = Motors.Motors[motor].TargetPositionInUnits;
                    }
                }
            }
        }

        public WavelengthCalculationResult SetOutput(string guid)
        {
            var item = Data.Items.FirstOrDefault(d => d.GUID == guid);
            if (item == null)
            {
                // Unlike the other lookups, an unknown GUID here is reported as an unsuccessful
                // result rather than as a fault.
                return new WavelengthCalculationResult("Preset with guid " + guid + " does not exist.", false);
            }
            return Control.SetPreset(item);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class SensingConfigurationRESTService : ConfigurationManagerRESTServiceBase<SensingConfiguration>, ISensingConfigurationSystemService
    {
        private Func<string, bool> OnSetActiveConfiguration { get; }

        public SensingConfigurationRESTService(Configuration.ConfigurationManager<SensingConfiguration> configurationManager, Func<string, bool> onSetActiveConfiguration)
        : base(configurationManager)
        {
            OnSetActiveConfiguration = onSetActiveConfiguration;
        }

        /// <summary>
        /// Applies the new GUID first and then asks the callback. If the callback returns false,
        /// the previous configuration is restored through the base method, so the rollback does not
        /// call the callback again. If the active GUID did not change, for example because the same
        /// GUID was sent, the callback is skipped.
        /// </summary>
        public override void SetActiveConfiguration(string guid)
        {
            var old = GetActiveConfigurationGUID();
            base.SetActiveConfiguration(guid);
            if (GetActiveConfigurationGUID() == old)
            {
                return;
            }
            if (!OnSetActiveConfiguration.Invoke(guid))
            {
                base.SetActiveConfiguration(old);
            }
        }
    }

    /// <summary>
    /// Most endpoints are explicit interface implementations, so they are reachable only through
    /// IConfigurationSystemService; T must have a public parameterless constructor.
    /// </summary>
    public abstract class ConfigurationManagerRESTServiceBase<T> : IConfigurationSystemService where T : Configuration.IConfigurationManagerClient<T>, new()
    {
        protected Configuration.ConfigurationManager<T> ConfigurationManager { get; set; }

        protected ConfigurationManagerRESTServiceBase(Configuration.ConfigurationManager<T> configurationManager)
        {
            ConfigurationManager = configurationManager;
        }

        string IConfigurationSystemService.ActiveConfigurationHash()
        {
            return ConfigurationManager.ActiveConfigurationHash;
        }

        void IConfigurationSystemService.AddNewConfiguration(Stream stream)
        {
            // The whole request body is read as text and deserialized as T before being handed to
            // the manager.
            string serializedConfig = new StreamReader(stream).ReadToEnd();
            T toClone = JsonConvert.DeserializeObject<T>(serializedConfig);
            ConfigurationManager.AddNewConfiguration(toClone);
        }

        Stream IConfigurationSystemService.AvailableConfigurations()
        {
            return SerializationHelpers.ToStream(JsonConvert.SerializeObject(ConfigurationManager.GetConfigurations(), Formatting.Indented));
        }

        string IConfigurationSystemService.CloneConfiguration(string guidOfCOnfigurationToClone)
        {
            var newConfigGUID = ConfigurationManager.AddNewConfigurationByCloningExisting(guidOfCOnfigurationToClone);
            // An empty or whitespace GUID returned by the manager is taken to mean that the source
            // configuration was not found.
            if (string.IsNullOrWhiteSpace(newConfigGUID))
            {
                throw RestFault.Create("Configuration with supplied GUID: " + guidOfCOnfigurationToClone + " not found.", HttpStatusCode.NotFound);
            }
            return newConfigGUID;
        }

        bool IConfigurationSystemService.DeleteConfiguration(string guid)
        {
            return ConfigurationManager.RemoveConfiguration(guid);
        }

        Stream IConfigurationSystemService.GetActiveConfiguration()
        {
            return SerializationHelpers.ToStream(JsonConvert.SerializeObject(ConfigurationManager.ActiveConfiguration, Formatting.Indented));
        }

        string IConfigurationSystemService.OverwriteActiveConfiguration(Stream stream)
        {
            var serializedConfig = new StreamReader(stream).ReadToEnd();
            var overwriteConfig = JsonConvert.DeserializeObject<T>(serializedConfig);
            // The returned value is the active configuration hash read after the overwrite.
            ConfigurationManager.SetNewValueForCurrentlyActive(overwriteConfig);
            return ConfigurationManager.ActiveConfigurationHash;
        }

        public virtual void SetActiveConfiguration(string guid)
        {
            ConfigurationManager.SetActiveConfiguration(guid);
        }

        public List<SimpleConfigurationInfo> AvailableConfigurationsSimple()
        {
            return ConfigurationManager.GetConfigurations().Select(x => new SimpleConfigurationInfo { Name = x.Name, GUID = x.GUID }).ToList();
        }

        public string GetActiveConfigurationGUID()
        {
            return ConfigurationManager.ActiveConfigurationGUID;
        }
    }
}
