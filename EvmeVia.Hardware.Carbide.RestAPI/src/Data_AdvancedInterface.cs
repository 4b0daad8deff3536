/*
 * Data contracts for the advanced endpoint's JSON. AdvancedData is the root. It nests the preset
 * list, the current state expressed as a preset, a tree of available features (harmonics, burst,
 * nanosecond mode switching, attenuators) and the allowed attenuator range. Some collections and
 * nested objects start as empty instances when constructed in code; the rest stay null until
 * assigned.
 */
using System;
using System.Collections.Generic;

 //! Contains Carbide Rest API implementation
namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class AvailableHarmonic
    {
        public bool TurnPpOff { get; set; }

        public bool HasPhotodiode { get; set; }

        public bool UsesSolenoids { get; set; }

        public int Number { get; set; }
    }

    public class HarmonicsModule
    {
        public List<AvailableHarmonic> AvailableHarmonics { get; set; } = new List<AvailableHarmonic>();
    }

    public class AvailableAttenuator
    {
        public bool IsMaster { get; set; }

        public string Type { get; set; }
    }

    public class Attenuation
    {
        public List<AvailableAttenuator> AvailableAttenuators { get; set; } = new List<AvailableAttenuator>();
    }

    /// <summary>
    /// Each module entry is null until assigned.
    /// </summary>
    public class OptionalFeatures
    {
        public HarmonicsModule HarmonicsModule { get; set; }

        public Burst Burst { get; set; }

        public NsModeSwitcher NsModeSwitcher { get; set; }

        public Attenuation Attenuation { get; set; }

    }

    public class AvailableFeatures
    {
        public OptionalFeatures OptionalFeatures { get; set; }

        public List<string> PermanentFeatures { get; set; } = new List<string>();
    }

    /// <summary>
    /// The demo service fills only the two RA frequency fields of this type.
    /// </summary>
    public class AdvancedData
    {
        public int ActualStateId { get; set; }

        public double TargetRaFrequency { get; set; }

        public double ActualRaFrequency { get; set; }

        public List<PresetData> Presets { get; set; }

        public bool IsPpEnabled { get; set; }

        public bool IsInNanosecondMode { get; set; }

        public bool IsRemoteInterlockActive { get; set; }

        public PresetData CurrentStateAsPreset { get; set; } = new PresetData();

        public AvailableFeatures AvailableFeatures { get; set; } = new AvailableFeatures();

        public AvailableAttenuatorPercentageRange AvailableAttenuatorPercentageRange { get; set; }
    }

    public class Burst
    {
        public bool IsAvailable { get; set; }
    }
    
    public class NsModeSwitcher
    {
        public bool IsAvailable { get; set; }
    }

    public class AvailableAttenuatorPercentageRange
    {
        /// <summary>
        /// Whole-number percentage bounds; the demo's SetAttenuator uses its own fixed limits
        /// rather than this range.
        /// </summary>
        public int From { get; set; }

        public int To { get; set; }
    }
}
