using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;

namespace Mint.Sensing
{
    /// <summary>
    /// One reading prepared for display. Unknown numeric fields are NaN and an unknown interaction
    /// is an empty string.
    /// </summary>
    public class MeasuredOutputValue 
    {
        public double Value { get; set; }
        public double RawValue { get; set; }

        /// <summary>
        /// NaN if unknown
        /// </summary>
        public double ExpectedValue { get; set; } = double.NaN;

        /// <summary>
        /// NaN if not applicable
        /// </summary>
        [JsonIgnore]
        public double DifferenceFromExpectedInPercents => !HasExpectedValue ? double.NaN : 100.0 * (Value - ExpectedValue) / ExpectedValue;

        /// <summary>
        /// In Percents
        /// Double.NaN if not applicable
        /// 0 if Expected value is unknown (so we don't know how it compares)
        /// </summary>
        [JsonIgnore]
        public double AsExpectedValueInPercents => !HasExpectedValue ? 0 : 100.0 * (Value / ExpectedValue);

        /// <summary>
        /// Only NaN counts as missing, so an ExpectedValue of 0 counts as present. The percentage
        /// properties then divide by zero and give infinity or NaN. Example: Value 90 and
        /// ExpectedValue 100 give a difference of -10 and an as-expected value of 90.
        /// </summary>
        [JsonIgnore]
        public bool HasExpectedValue => !Double.IsNaN(ExpectedValue);
        
        /// <summary>
        /// Checks only for NaN and does not depend on IsValid. A reading can have a value and still
        /// be marked invalid.
        /// </summary>
        [JsonIgnore]
        public bool HasValue => !Double.IsNaN(Value);

        /// <summary>
        /// If the value is valid or not, so the UI could display something
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// NaN if not applicable
        /// </summary>
        public double Wavelength { get; set; } = double.NaN;
        
        /// <summary>
        /// Empty string if not applicable
        /// </summary>
        public string Interaction { get; set; } = "";

        /// <summary>
        /// True when there is a non-blank interaction or a wavelength. Either one on its
        /// own gives true.
        /// </summary>
        [JsonIgnore]
        public bool HasInteractionOrWavelengthInfo => !String.IsNullOrWhiteSpace(Interaction) || !Double.IsNaN(Wavelength);

        /// <summary>
        /// Keeps the numbers so they can still be shown, but marks the reading invalid and clears
        /// interaction and wavelength. ExpectedValue stays at its NaN default.
        /// </summary>
        public static MeasuredOutputValue NotMeasuring(double value, double rawValue)
        {
            return new MeasuredOutputValue() { IsValid = false, Interaction = "", Wavelength = Double.NaN, Value = value, RawValue = rawValue };
        }
    }

    /// <summary>
    /// Flat copy of a reading for telemetry. RawValue and IsValid are not carried over.
    /// </summary>
    public class MeasuredOutputValueForTelemetry
    {
        public string Name { get; set; }
        public double Value { get; set; }

        /// <summary>
        /// NaN if unknown
        /// </summary>
        public double ExpectedValue { get; set; } = double.NaN;
      
        /// <summary>
        /// Empty string if not applicable
        /// </summary>
        public string Interaction { get; set; } = "";
        
        /// <summary>
        /// NaN if not applicable
        /// </summary>
        public double Wavelength { get; set; } = double.NaN;

        /// <summary>
        /// Leaves the defaults in place: Name is null, Value is 0, ExpectedValue and Wavelength are
        /// NaN, and Interaction is empty.
        /// </summary>
        public MeasuredOutputValueForTelemetry()
        {

        }

        /// <summary>
        /// copyFrom is dereferenced directly, so it must not be null. Name comes from the caller,
        /// not from the reading.
        /// </summary>
        public MeasuredOutputValueForTelemetry(string name, MeasuredOutputValue copyFrom)
        {
            this.Name = name;
            this.Value = copyFrom.Value;
            this.ExpectedValue = copyFrom.ExpectedValue;
            this.Interaction = copyFrom.Interaction;
            this.Wavelength = copyFrom.Wavelength;
        }
    }
}
