using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mint.Services
{
    /// <summary>
    /// Motor data revealed to client when the he requests it.
    /// </summary>
    [DataContract]
    public class MotorData
    {
        /// <summary>
        /// Matches MotorDataThatChangesOften.Index, which identifies the same motor in the lean
        /// updates.
        /// </summary>
        [DataMember]
        public int Index
        {
            get;
            set;
        }

        [DataMember]
        public string Title
        {
            get;
            set;
        }

        [DataMember]
        public int RequiredAccessLevel
        {
            get; set;
        }

        [DataMember]
        public string LongTitle
        { get; set; }

        /// <summary>
        /// Each position appears three ways: raw integer steps, double in units, and double in
        /// super units. Keep all three in step when changing one.
        /// </summary>
        [DataMember]
        public int ActualPosition
        {
            get; set;
        }

        [DataMember]
        public double ActualPositionInUnits
        {
            get; set;
        }

        [DataMember]
        public double ActualPositionInSuperUnits
        {
            get; set;
        }

        [DataMember]
        public int TargetPosition
        {
            get; set;
        }

        [DataMember]
        public double TargetPositionInUnits
        {
            get; set;
        }

        [DataMember]
        public double TargetPositionInSuperUnits
        {
            get; set;
        }

        [DataMember]
        public bool IsLeftSwitchPressed
        {
            get; set;
        }

        [DataMember]
        public bool IsRightSwitchPressed
        {
            get; set;
        }

        [DataMember]
        public bool IgnoreLeftSwitch
        {
            get; set;
        }

        [DataMember]
        public bool IgnoreRightSwitch
        {
            get; set;
        }

        [DataMember]
        public int Acceleration
        {
            get; set;
        }

        [DataMember]
        public int Current
        {
            get; set;
        }

        [DataMember]
        public int MaximalVelocity
        {
            get; set;
        }

        [DataMember]
        public int MinimalVelocity
        {
            get; set;
        }

        [DataMember]
        public int MaximalPosition
        {
            get; set;
        }

        [DataMember]
        public double MaximalPositionInUnits
        { get; set; }

        [DataMember]
        public string UnitName
        { get; set; }

        [DataMember]
        public double Affix
        { get; set; }
        [DataMember]
        public double MinimalPositionInUnits
        { get; set; }
        [DataMember]
        public double Factor
        { get; set; }

        /// <summary>
        /// The displacement of the zero of the motor with respect to the implicit home position.
        /// </summary>
        [DataMember]
        public int ZeroOffset
        { get; set; }

        /// <summary>
        /// True iff the motor is asking to perform calibration (this is before actual calibration taking place).
        /// </summary>
        [DataMember]
        public bool IsHoming
        { get; set; }

        /// <summary>
        /// Step division of the motor
        /// </summary>
        [DataMember]
        public int StepDivision
        { get; set; }

        /// <summary>
        /// In conventional setting, motor positive direction is CW when LIGHT comes from behind the grating (grating dispersion direction is thus CCW).
        /// </summary>
        [DataMember]
        public bool ReverseDirection
        { get; set; }

        /// <summary>
        /// A number of motor steps to use for backlash compensation.
        /// </summary>
        [DataMember]
        public int BacklashCompensationSize
        { get; set; }

        /// <summary>
        /// Has no own summary. It sits next to BacklashCompensationSize, which gives the
        /// compensation in motor steps.
        /// </summary>
        [DataMember]
        public bool UseTwoSidedBacklashCompensation
        { get; set; }

        /// <summary>
        /// True iff, at the beginning of the session, the client asked to freeze (and not reset) the motor.
        /// </summary>
        [DataMember]
        public bool IsFrozen
        { get; set; }

        [DataMember]
        public double ForbiddenRangesGeneratorMargin
        { get; set; }

        [DataMember]
        public Abstractions.MotorSuperUnits SuperUnitsCalculator
        { get; set; }

        [DataMember]
        public bool ResetMotorOnLaunch
        { get; set; }

        /// <summary>
        /// DataContract deserialization skips this initializer. If the payload lacks the member, a
        /// received MotorData has null here, and the same holds for ForbiddenRanges.
        /// </summary>
        [DataMember]
        public NamedMotorPositionData NamedPositions
        { get; set; } = new();

        [DataMember]
        public ForbiddenMotorPositionRangeData ForbiddenRanges
        { get; set; } = new();
    }

    /// <summary>
    /// List sent with full MotorData entries. As a field initializer, Motors can likewise arrive as
    /// null when the member is absent.
    /// </summary>
    [DataContract]
    public class MotorsData
    {
        [DataMember]
        public List<MotorData> Motors = new();
    }

    /// <summary>
    /// CollectionDataContract makes this serialize as a bare list of entries rather than as an
    /// object holding a list.
    /// </summary>
    [CollectionDataContract]
    public class MotorsDataLean : List<MotorDataThatChangesOften>
    {
    }

    /// <summary>
    /// Copies only the MotorData members that move while a motor runs. It carries no settings,
    /// names or ranges.
    /// </summary>
    [DataContract]
    public class MotorDataThatChangesOften
    {
        [DataMember]
        public int Index
        {
            get;
            set;
        }

        [DataMember]
        public int ActualPosition
        {
            get; set;
        }

        [DataMember]
        public double ActualPositionInUnits
        {
            get; set;
        }

        [DataMember]
        public double ActualPositionInSuperUnits
        {
            get; set;
        }

        [DataMember]
        public int TargetPosition
        {
            get; set;
        }

        [DataMember]
        public double TargetPositionInUnits
        {
            get; set;
        }

        [DataMember]
        public double TargetPositionInSuperUnits
        {
            get; set;
        }

        [DataMember]
        public bool IsLeftSwitchPressed
        {
            get; set;
        }

        [DataMember]
        public bool IsRightSwitchPressed
        {
            get; set;
        }

        [DataMember]
        public bool IsHoming
        {
            get; set;
        }
    }
}
