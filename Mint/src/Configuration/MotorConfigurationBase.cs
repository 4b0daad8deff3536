/*
 * Holds one motor's settings as read from and written to Motors.json, and notifies bound views
 * when they change. Every property stores its value through Set, which compares the new value with
 * the old one and raises PropertyChanged under the property's own name only when they differ.
 * Json.NET and data-contract serialization both see the same properties, because each one carries
 * DataMember, and the enum-typed ones also carry StringEnumConverter so Json.NET writes their
 * names rather than numbers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Mint.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Mint.Configuration
{
    /// <summary>
    /// Settings of one motor as stored in Motors.json. The board-specific settings live in the
    /// subclasses; HardwareType tells which subclass a stored motor is read back into.
    /// </summary>
    [DataContract]
    public class MotorConfiguration : INotifyPropertyChanged
    {
        /// <summary>
        /// The values are numbered explicitly. StringEnumConverter also accepts a plain number when
        /// reading, and that number is mapped through these values, so renumbering them would
        /// change what such a stored number means.
        /// </summary>
        public enum CustomHomingLogicEnum
        {
            None = 0,
            FirstLeftThenRight = 1,
            TurnOnLeftSwitchForHomingOnly = 2,
            Skip = 3,
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Protected so that subclasses can raise notifications for their own properties. Unlike
        /// Set, the caller must pass the name itself.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this. Equal values
        /// return early, so a no-op write raises nothing; for example, setting Factor to 1 on a new
        /// object sends no event. For the list and MotorSuperUnits properties,
        /// EqualityComparer.Default compares references unless those types override Equals.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(propertyName);
        }

        private int index;
        private string title = "";
        private string longTitle = "";
        private string unitName = "";
        private MotorsHardwareType hardwareType;
        private int motorBoardIndex;
        private int sectionIndex;
        private MotorBoardSocket socket;
        private double affix;
        /// <summary>
        /// Factor starts at 1 while every other number starts at 0. Json.NET runs these
        /// initializers before it fills in the stored keys, so a key missing from the file keeps
        /// the value given here.
        /// </summary>
        private double factor = 1;
        private int stepDivision;
        private int zeroOffset;
        private int minimalVelocity;
        private int maximalVelocity;
        private int acceleration;
        private int maximalPosition;
        private int current;
        private int currentDecreaseFactor;
        private bool reverseDirection;
        private bool swapSwitches;
        private bool ignoreLeftSwitch;
        private bool ignoreRightSwitch;
        private bool inverseLeftSwitch;
        private bool inverseRightSwitch;
        private int backlashCompensationSize;
        private bool useTwoSidedBacklashCompensation;
        private bool resetOnLaunch;
        private bool useSoftwarePowerDown;
        private bool isHidden;
        private int requiredAccessLevel;
        private CustomHomingLogicEnum customHomingLogic;
        /// <summary>
        /// A new object starts with empty lists rather than null, so callers can add entries
        /// straight away.
        /// </summary>
        private List<NamedMotorPosition> namedPositions = new List<NamedMotorPosition>();
        private List<ForbiddenMotorPositionRange> forbiddenRanges = new List<ForbiddenMotorPositionRange>();
        private double forbiddenRangesGeneratorMargin;
        private MotorSuperUnits superUnitsCalculator = new MotorSuperUnits();

        [DataMember] public int Index { get => index; set => Set(ref index, value); }
        [DataMember] public string Title { get => title; set => Set(ref title, value); }
        [DataMember] public string LongTitle { get => longTitle; set => Set(ref longTitle, value); }
        [DataMember] public string UnitName { get => unitName; set => Set(ref unitName, value); }
        /// <summary>
        /// Stored as the enum's name, which HardwareConfiguration's item converter reads to choose
        /// the subclass. Changing it on a live object does not change the object's own type.
        /// </summary>
        [DataMember, JsonConverter(typeof(StringEnumConverter))] public MotorsHardwareType HardwareType { get => hardwareType; set => Set(ref hardwareType, value); }
        [DataMember] public int MotorBoardIndex { get => motorBoardIndex; set => Set(ref motorBoardIndex, value); }
        [DataMember] public int SectionIndex { get => sectionIndex; set => Set(ref sectionIndex, value); }
        [DataMember, JsonConverter(typeof(StringEnumConverter))] public MotorBoardSocket Socket { get => socket; set => Set(ref socket, value); }
        [DataMember] public double Affix { get => affix; set => Set(ref affix, value); }
        [DataMember] public double Factor { get => factor; set => Set(ref factor, value); }
        [DataMember] public int StepDivision { get => stepDivision; set => Set(ref stepDivision, value); }
        [DataMember] public int ZeroOffset { get => zeroOffset; set => Set(ref zeroOffset, value); }
        [DataMember] public int MinimalVelocity { get => minimalVelocity; set => Set(ref minimalVelocity, value); }
        [DataMember] public int MaximalVelocity { get => maximalVelocity; set => Set(ref maximalVelocity, value); }
        [DataMember] public int Acceleration { get => acceleration; set => Set(ref acceleration, value); }
        [DataMember] public int MaximalPosition { get => maximalPosition; set => Set(ref maximalPosition, value); }
        [DataMember] public int Current { get => current; set => Set(ref current, value); }
        [DataMember] public int CurrentDecreaseFactor { get => currentDecreaseFactor; set => Set(ref currentDecreaseFactor, value); }
        [DataMember] public bool ReverseDirection { get => reverseDirection; set => Set(ref reverseDirection, value); }
        [DataMember] public bool SwapSwitches { get => swapSwitches; set => Set(ref swapSwitches, value); }
        [DataMember] public bool IgnoreLeftSwitch { get => ignoreLeftSwitch; set => Set(ref ignoreLeftSwitch, value); }
        [DataMember] public bool IgnoreRightSwitch { get => ignoreRightSwitch; set => Set(ref ignoreRightSwitch, value); }
        [DataMember] public bool InverseLeftSwitch { get => inverseLeftSwitch; set => Set(ref inverseLeftSwitch, value); }
        [DataMember] public bool InverseRightSwitch { get => inverseRightSwitch; set => Set(ref inverseRightSwitch, value); }
        [DataMember] public int BacklashCompensationSize { get => backlashCompensationSize; set => Set(ref backlashCompensationSize, value); }
        [DataMember] public bool UseTwoSidedBacklashCompensation { get => useTwoSidedBacklashCompensation; set => Set(ref useTwoSidedBacklashCompensation, value); }
        [DataMember] public bool ResetOnLaunch { get => resetOnLaunch; set => Set(ref resetOnLaunch, value); }
        [DataMember] public bool UseSoftwarePowerDown { get => useSoftwarePowerDown; set => Set(ref useSoftwarePowerDown, value); }
        [DataMember] public bool IsHidden { get => isHidden; set => Set(ref isHidden, value); }
        [DataMember] public int RequiredAccessLevel { get => requiredAccessLevel; set => Set(ref requiredAccessLevel, value); }
        [DataMember, JsonConverter(typeof(StringEnumConverter))] public CustomHomingLogicEnum CustomHomingLogic { get => customHomingLogic; set => Set(ref customHomingLogic, value); }
        /// <summary>
        /// Only assigning a different list raises PropertyChanged. Adding to or removing from the
        /// current list changes the settings without any notification, so listeners that must see
        /// such edits have to be told some other way.
        /// </summary>
        [DataMember] public List<NamedMotorPosition> NamedPositions { get => namedPositions; set => Set(ref namedPositions, value); }
        [DataMember] public List<ForbiddenMotorPositionRange> ForbiddenRanges { get => forbiddenRanges; set => Set(ref forbiddenRanges, value); }
        [DataMember] public double ForbiddenRangesGeneratorMargin { get => forbiddenRangesGeneratorMargin; set => Set(ref forbiddenRangesGeneratorMargin, value); }
        /// <summary>
        /// As with the lists, editing the calculator in place raises nothing. Only replacing the
        /// whole object notifies listeners.
        /// </summary>
        [DataMember] public MotorSuperUnits SuperUnitsCalculator { get => superUnitsCalculator; set => Set(ref superUnitsCalculator, value); }
    }
}
