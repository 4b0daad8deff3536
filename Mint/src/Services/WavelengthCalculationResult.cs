using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Result of working out a requested output: the interaction used, the wavelengths of every
    /// stage and the position of every motor, or why it can't be set.
    /// </summary>
    [DataContract]
    public class WavelengthCalculationResult
    {
        public WavelengthCalculationResult()
        {
        }

        /// <summary>
        /// A failed result. canBeSetInPrinciple is false when no interaction can provide the
        /// output, true when one can but a motor, range or execution step failed.
        /// </summary>
        public WavelengthCalculationResult(string errorMessage, bool canBeSetInPrinciple)
        {
            SetFailed(errorMessage, canBeSetInPrinciple);
        }

        [DataMember]
        public bool IsSuccess { get; set; } = true;

        [DataMember]
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// False when the failure means the interaction can't provide the output at all.
        /// </summary>
        [DataMember]
        public bool IsInteractionAbleToProvideOutput { get; set; } = true;

        [DataMember]
        public double Output { get; set; }

        [DataMember]
        public string Interaction { get; set; }

        [DataMember]
        public string ActualInteraction { get; set; }

        [DataMember]
        public bool IsForIndirectUseOnly { get; set; }

        [DataMember]
        public double PumpWavelength { get; set; } = double.NaN;

        [DataMember]
        public double SignalWavelength { get; set; } = double.NaN;

        [DataMember]
        public double IdlerWavelength { get; set; } = double.NaN;

        [DataMember]
        public bool IsForBackgroundMeasurement { get; set; }

        [DataMember]
        public bool IsPreset { get; set; }

        [DataMember]
        public string PresetGuid { get; set; }

        [DataMember]
        public Dictionary<int, MotorPositionCalculationResult> MotorPositions { get; set; } = new Dictionary<int, MotorPositionCalculationResult>();

        [DataMember]
        public Dictionary<string, DeviceOpticalOutputCalculationResult> OtherOpticalDevicesOutputs { get; set; } = new Dictionary<string, DeviceOpticalOutputCalculationResult>();

        /// <summary>
        /// Output wavelength of each optical device stage, by device index.
        /// </summary>
        [DataMember]
        public Dictionary<int, double> OpticalDeviceOutputs { get; set; } = new Dictionary<int, double>();

        [DataMember]
        public List<MessageData> Messages { get; set; } = new List<MessageData>();

        public void SetFailed(string errorMessage, bool canBeSetInPrinciple)
        {
            IsSuccess = false;
            ErrorMessage = errorMessage;
            IsInteractionAbleToProvideOutput = canBeSetInPrinciple;
        }

        public override string ToString()
        {
            return IsSuccess ? $"{Interaction} {Output} nm" : $"{Interaction} {Output} nm failed: {ErrorMessage}";
        }
    }
}
