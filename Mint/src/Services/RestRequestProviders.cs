/*
 * Holds results of calibration-curve point calculations. The base type carries position, priority,
 * conflict option and whether the position is in steps. Motor results add who decided the position
 * and an error message, and optical output results add an interaction name. A motor result has
 * failed when it was built with the error constructor, which leaves the position at zero.
 */
using Mint.OpticalSystem;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Mint.Services
{
    [DataContract]
    public class MotorPositionCalculationResult : CalibrationCurvePointCalculationResult
    {
        /// <summary>
        /// This property has no DataMember attribute, so data contract serialization leaves it out.
        /// It defaults to empty, which HasFailed reads as success.
        /// </summary>
        public string ErrorMessage { get; private set; } = string.Empty;

        //OK
        public MotorPositionCalculationResult(MotorPositionDecidedByEnum decidedBy, double position, bool isPositionInSteps)
        {
            DecidedBy = decidedBy;            
            Position = position;
            IsPositionInSteps = isPositionInSteps;
        }

        // ERROR
        public MotorPositionCalculationResult(string errorMessage)
        {
            ErrorMessage = errorMessage;            
        }

        public MotorPositionCalculationResult() { }

        /// <summary>
        /// DecidedBy is written to JSON as the enum member name.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MotorPositionDecidedByEnum DecidedBy { get; set; }
        public override string ToString()
        {
            return $"Pos: {Position}, decided by: {DecidedBy}";
        }
        /// <summary>
        /// A position already in steps is truncated by the cast, while a position in units is first
        /// converted and then rounded. For example, 12.7 in steps gives 12, and a converter
        /// returning 12.7 gives 13.
        /// </summary>
        public static int ConvertPositionToStepsIfInUnits(Func<double, double> converter, MotorPositionCalculationResult pos)
        {
            if (pos.IsPositionInSteps)
                return (int)pos.Position;
            return (int)Math.Round(converter(pos.Position));
        }
        public int ConvertPositionToStepsIfInUnits(Func<double, double> converter)
        {
            return ConvertPositionToStepsIfInUnits(converter, this);
        }
        public bool HasFailed
        {
            get
            {
                // Only an exactly empty message means success, so a null message passed to the
                // error constructor also counts as failed.
                return ErrorMessage != string.Empty;
            }
        }
    }

    [DataContract]
    public class CalibrationCurvePointCalculationResult
    {
        [DataMember]
        public double Position { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public PositionConflictOption ConflictOption { get; set; }
        [DataMember]
        public bool IsPositionInSteps { get; set; }
    }

    [DataContract]
    public class DeviceOpticalOutputCalculationResult : CalibrationCurvePointCalculationResult
    {
        //OK
        public DeviceOpticalOutputCalculationResult(string interaction, double position)
        {
            // Only interaction and position are set here; priority, conflict option and
            // IsPositionInSteps keep their defaults.
            Interaction = interaction;            
            Position = position;
        }

        [DataMember]
        public string Interaction { get; set; }

        public DeviceOpticalOutputCalculationResult() { }
    }
}
