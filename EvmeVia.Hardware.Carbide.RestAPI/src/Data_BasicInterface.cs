/*
 * Data contracts for the basic endpoint. BasicData mirrors the laser's status reply, PresetData
 * holds one stored preset, and WarningOrError holds one message. Besides the raw fields, BasicData
 * derives boolean flags and a readable label from the state name and shutter strings. These use
 * exact, case-sensitive comparisons, so an unlisted state name makes every specific flag false.
 */
using System.Collections.Generic;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public class BasicData
    {
        /// <summary>
        /// Arrives as a double; the adapter truncates it to int.
        /// </summary>
        public double ActualPpDivider { get; set; }

        public double TargetPulseDuration { get; set; }

        public double ActualOutputEnergy { get; set; }

        public bool IsOutputEnabled { get; set; }

        public string ActualStateName { get; set; }

        public double TargetPpDivider { get; set; }

        public double TargetAttenuatorPercentage { get; set; }

        public string ActualShutterState { get; set; }

        public double ActualOutputFrequency { get; set; }

        /// <summary>
        /// SelectedPresetIndex is the preset chosen for the next apply. LastExecutedPresetIndex is
        /// the preset applied most recently, and the adapter uses it to mark the active preset.
        /// </summary>
        public int SelectedPresetIndex { get; set; }

        public int LastExecutedPresetIndex { get; set; }

        public double ActualOutputPower { get; set; }

        public string GeneralStatus { get; set; }

        public double ActualPulseDuration { get; set; }

        public double ActualAttenuatorPercentage { get; set; }

        public double ActualBurstPulseCount { get; set; }

        public bool IsPowerlockEnabled { get; set; }

        public double TargetBurstPulseCount { get; set; }

        public int ActualHarmonic { get; set; }

        public string SerialNumber { get; set; }

        public string LaserIdentificationNumber { get; set; }

        /// <summary>
        /// Start as empty lists so the demo can append to them without creating them first.
        /// </summary>
        public List<WarningOrError> Warnings { get; set; } = new List<WarningOrError>();

        public List<WarningOrError> Errors { get; set; } = new List<WarningOrError>();

        public string FirmwareVersion { get; set; }

        public bool IsShutterOpen
        {

            get
            {
                return ActualShutterState == "Opened";
            }
        }

        public bool IsStandingBy
        {
            get
            {
                return ActualStateName == "StandingBy";
            }
        }

        public bool IsFailure
        {
            get
            {
                return ActualStateName == "Failure";
            }
        }

        public bool IsHouseKeeping
        {
            get
            {
                return ActualStateName == "Housekeeping";
            }
        }

        /// <summary>
        /// True only for GoingToStandby or Housekeeping.
        /// </summary>
        public bool IsInBusyState
        {
            get
            {
                return ActualStateName == "GoingToStandby" || IsHouseKeeping;
            }
        }

        /// <summary>
        /// True for any state that is neither standing by nor busy, including Failure, Off and
        /// unknown names; e.g. Failure gives false, false, false, so the result is true.
        /// </summary>
        public bool IsInReadyState
        {
            get
            {
                return !IsStandingBy && !IsInBusyState && !IsHouseKeeping;
            }
        }

        public bool IsOperational
        {
            get
            {
                return ActualStateName == "Operational";
            }
        }

        public string ActualNiceStateName
        {
            get
            {
                return MapActualNiceStateName(ActualStateName);
            }
        }

        /// <summary>
        /// Inserts spaces into three known multi-word names; any other value, including null, is
        /// returned unchanged.
        /// </summary>
        public string MapActualNiceStateName(string stateName)
        {
            switch (stateName)
            {
                case "StandingBy":
                    return "Standing by";
                case "GoingToStandby":
                    return "Going to standby";
                case "InFieldUpdate":
                    return "In field update";
                default:
                    return stateName;
            }
        }

    }

    public class PresetData
    {
        public string Name { get; set; }

        /// <summary>
        /// TargetPower and RaFrequency feed the adapter's derived pulse energy.
        /// </summary>
        public double TargetPower { get; set; }

        public double RaFrequency { get; set; }

        public double PulseDuration { get; set; }

        public int PpDivider { get; set; }

        public double PpOffTiming { get; set; }

        public double RaOnDelayTiming { get; set; }

        public double HvVoltage { get; set; }

        public double PhotodiodeFactor { get; set; }

        public double PhotodiodeOffset { get; set; }

        public int Harmonic { get; set; }

        public double AttenuatorPercentage { get; set; }

        public int BurstParameterN { get; set; }

        public int BurstParameterP { get; set; }

        public int BurstEnvelopeControlParameterN { get; set; }

        public int BurstEnvelopeControlParameterP { get; set; }

        public bool NanosecondMode { get; set; }

    }

    public class WarningOrError
    {
        public string Code { get; set; }

        public string Description { get; set; }

        public bool IsError { get; set; }
    }
}
