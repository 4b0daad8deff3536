/*
 * Adapts the laser's REST service to the IBasicLaserControl interface. A constructor builds two
 * HTTP JSON client proxies, one for the basic contract and one for the advanced contract, and
 * points both at the same host, port and versioned base path. Each public method then forwards to
 * one of them. Reads map the returned data objects into the generic BasicLaserData and
 * GeneralPreset types. The parameterless constructor leaves both proxies null; the subclass chains
 * to it and assigns the proxies itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicLaserInterface;
using EvmeVia.Hardware.Carbide.RestAPI;
using Utils;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class CarbideControl : IBasicLaserControl
    {
        /// <summary>
        /// Assigned once in a constructor and shared by every call; protected so a subclass can
        /// point them at a different port.
        /// </summary>
        protected IBasicInterfaceV3_6 BasicCarbide { get; set; }
        protected IAdvandcedInterfaceV3_6 AdvancedCarbide { get; set; }

        public static System.Net.IPAddress DefaultCarbideIPAddress { get { return URLHelper.DefaultCarbideIPAddress; } }
        protected T GetServerService<T>(System.Net.IPAddress ipAddress, int port, TimeSpan customTimeOut) where T : class
        {
            // Interpolating the constant 1 yields the text v1/.
            var VersionPrefix = $"v{1}/";
            Uri SubAPIAddress = new Uri(String.Format("http://{0}:{1}/{2}", ipAddress.ToString(), port, VersionPrefix));

            return RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<T>(customTimeOut, SubAPIAddress);
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException on a malformed string before any proxy is
        /// created.
        /// </summary>
        public CarbideControl(string ipAddress, TimeSpan timeOut)
        {
            BasicCarbide = GetServerService<IBasicInterfaceV3_6>(System.Net.IPAddress.Parse(ipAddress), URLHelper.CarbidePort, timeOut);
            AdvancedCarbide = GetServerService<IAdvandcedInterfaceV3_6>(System.Net.IPAddress.Parse(ipAddress), URLHelper.CarbidePort, timeOut);
        }

        public CarbideControl(TimeSpan timeOut)
        {
            BasicCarbide = GetServerService<IBasicInterfaceV3_6>(DefaultCarbideIPAddress, URLHelper.CarbidePort, timeOut);
            AdvancedCarbide = GetServerService<IAdvandcedInterfaceV3_6>(DefaultCarbideIPAddress, URLHelper.CarbidePort, timeOut);
        }

        public CarbideControl()
        {

        }

        /// <summary>
        /// A null reply maps to a default BasicLaserData rather than null. The divider arrives as a
        /// double and the cast to int truncates it. The state string is translated by
        /// ParseStateNameToStatus.
        /// </summary>
        public BasicLaserData GetBasicData()
        {
            var BasicData = BasicCarbide.GetBasicData();
            if (BasicData == null)
                return new BasicLaserData();

            return new BasicLaserData()
            {
                AttenuatorPercentage = BasicData.ActualAttenuatorPercentage,
                IsOutputEnabled = BasicData.IsOutputEnabled,
                RepetitionRate = BasicData.ActualOutputFrequency,
                PulsePickerDivider = (int)BasicData.ActualPpDivider,
                Power = BasicData.ActualOutputPower,
                PulseEnergy = BasicData.ActualOutputEnergy,
                ActualStatus = CarbideControlHelper.ParseStateNameToStatus(BasicData.ActualStateName),
                SelectedPresetIndex = BasicData.LastExecutedPresetIndex,
                TargetAttenuatorPercentage = BasicData.TargetAttenuatorPercentage
            };
        }

        /// <summary>
        /// Makes two round trips: the presets come from the advanced proxy and the last executed
        /// index comes from the basic proxy. Each preset's list position becomes its PresetIndex,
        /// and the one equal to LastExecutedPresetIndex is flagged active. Pulse energy is derived,
        /// e.g. power 20000 at frequency 1000 gives 20000 / 1000 * 1000 = 20000.
        /// </summary>
        public List<GeneralPreset> GetPresets()
        {
            var PresetsData = AdvancedCarbide.GetPresets();
            int SelectedPreset = BasicCarbide.GetBasicData().LastExecutedPresetIndex;
            if (PresetsData == null)
                return new List<GeneralPreset>();

            return PresetsData.Select((d,index) => new GeneralPreset()
            {
                Name = d.Name ?? "",
                Power = d.TargetPower,
                RepetitionRate = d.RaFrequency,
                PPDivider = d.PpDivider,
                PulseEnergyMicroJoules = d.TargetPower / d.RaFrequency * 1000,
                AttenuatorPercentage = d.AttenuatorPercentage,
                PresetIndex = index,
                IsCurrentlyActive = index == SelectedPreset

            }).ToList();
        }

        public void GoToStandby()
        {
            BasicCarbide.GoToStandby();
        }

        /// <summary>
        /// The index must be set before ApplySelectedPreset, because the apply call acts on
        /// whichever preset is currently selected.
        /// </summary>
        public void ExecutePreset(int presetIndex)
        {
            BasicCarbide.SetSelectedPresetIndex(presetIndex);
            BasicCarbide.ApplySelectedPreset();
        }

        public void EnableOutput()
        {
            BasicCarbide.EnableOutput();
        }

        public void DisableOutput()
        {
            BasicCarbide.DisableOutput();
        }

        public void SetPPDivider(int value)
        {
            BasicCarbide.SetPPDivider(value);
        }

        public void SetAttenuatorPercentage(double value)
        {
            BasicCarbide.SetAttenuator(value);
        }

        /// <summary>
        /// Shutting down sends the same standby request as GoToStandby.
        /// </summary>
        public void ShutDown()
        {
            BasicCarbide.GoToStandby();
        }
    }
}
