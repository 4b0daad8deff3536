/*
 * Holds one ambient sensor's settings as a data-contract object that raises PropertyChanged
 * whenever a stored value really changes, so a bound view can follow edits. Every setter compares
 * the new value with the stored one and returns early when they are equal, so assigning the same
 * value raises no event. The derived read-only members (UIType and the IsEthMotorBoard flags) have
 * no fields of their own, so the Type and HardwareType setters also raise change events for the
 * derived members that read them. Enum members carry StringEnumConverter, so JSON stores their
 * names rather than their numbers.
 */
using EvmeVia.Hardware;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
    [DataContract]
    public class AmbientSensorConfiguration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given, so
        /// plain setters can call OnPropertyChanged() with no name, while Type and HardwareType
        /// pass names explicitly for the derived members.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private AmbientSensorType type;

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public AmbientSensorType Type
        {
            get { return type; }
            set
            {
                if (type == value)
                    return;

                type = value;
                // UIType is computed from Type, so its listeners must be told as well; this event
                // fires before Type's own notification.
                OnPropertyChanged(nameof(UIType));

                OnPropertyChanged(nameof(Type));
            }
        }

        /// <summary>
        /// Display label built from both HardwareType and Type. For example, EthMotorBoardDigital
        /// hardware gives "T&amp;H Digital" whatever Type is, and any other hardware gives "Analog
        /// " followed by the enum name of Type. Because it depends on both, both setters raise its
        /// change.
        /// </summary>
        public string UIType
        {
            get
            {
                if (HardwareType == AbmientSensorHardwareType.EthMotorBoardDigital)
                    return "T&H Digital";
                else
                    return "Analog " + Type.ToString();
            }
        }

        private double maxTemperature = 100;
        [DataMember]
        public double MaxTemperature
        {
            get { return maxTemperature; }
            set
            {
                // The double comparison is exact: the same value raises nothing, and any different
                // value, however close, raises the event.
                if (maxTemperature == value)
                    return;

                maxTemperature = value;
                OnPropertyChanged();
            }
        }

        private double maxHumidity = 100;
        [DataMember]
        public double MaxHumidity
        {
            get { return maxHumidity; }
            set
            {
                if (maxHumidity == value)
                    return;

                maxHumidity = value;
                OnPropertyChanged();
            }
        }

        private bool closeShuttersIfExceedsMax;
        [DataMember]
        public bool CloseShuttersIfExceedsMax
        {
            get { return closeShuttersIfExceedsMax; }
            set
            {
                if (closeShuttersIfExceedsMax == value)
                    return;

                closeShuttersIfExceedsMax = value;
                OnPropertyChanged();
            }
        }

        private int index;
        [DataMember]
        public int Index
        {
            get { return index; }
            set
            {
                if (index == value)
                    return;

                index = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string mName = "";
        [DataMember]
        public string Name
        {
            get { return mName; }
            // The static string.Equals is ordinal and case-sensitive and accepts null on either
            // side, so "abc" to "ABC", or "" to null, counts as a change.
            set { if (string.Equals(mName, value)) return; mName = value; OnPropertyChanged(); }
        }


        private int requiredAccessLevel;
        [DataMember]
        public int RequiredAccessLevel
        {
            get { return requiredAccessLevel; }
            set
            {
                if (requiredAccessLevel == value)
                    return;

                requiredAccessLevel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True for either of the two Ethernet motor board hardware types; JsonIgnore keeps this
        /// and the next two computed flags out of JSON, since they follow from HardwareType.
        /// </summary>
        [JsonIgnore]
        public bool IsEthMotorBoard
        {
            get
            {
                return HardwareType == AbmientSensorHardwareType.EthMotorBoardADCThermistor10k_V0 || HardwareType == AbmientSensorHardwareType.EthMotorBoardDigital;
            }
        }

        [JsonIgnore]
        public bool IsEthMotorBoardADC
        {
            get
            {
                return HardwareType == AbmientSensorHardwareType.EthMotorBoardADCThermistor10k_V0;
            }
        }

        [JsonIgnore]
        public bool IsEthMotorBoardDigital
        {
            get
            {
                return HardwareType == AbmientSensorHardwareType.EthMotorBoardDigital;
            }
        }

        private AbmientSensorHardwareType hardwareType;
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public AbmientSensorHardwareType HardwareType
        {
            get { return hardwareType; }
            set
            {
                if (hardwareType == value)
                    return;
                hardwareType = value;
                // Each member raised here reads HardwareType, so each gets its own notification
                // before HardwareType itself; a new member derived from HardwareType needs its own
                // line here.
                OnPropertyChanged(nameof(UIType));
                OnPropertyChanged(nameof(IsEthMotorBoard));
                OnPropertyChanged(nameof(IsEthMotorBoardADC));
                OnPropertyChanged(nameof(IsEthMotorBoardDigital));
                OnPropertyChanged(nameof(HardwareType));
            }
        }

        private int motorBoardIndex;

        [DataMember]
        public int MotorBoardIndex
        {
            get { return motorBoardIndex; }
            set
            {
                if (motorBoardIndex == value)
                    return;

                motorBoardIndex = value;
                OnPropertyChanged();
            }
        }

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public EthMotorBoardDiodeSocketEnum EthAnalogSocket
        {
            get { return ethAnalogSocket; }
            set
            {
                if (ethAnalogSocket == value)
                    return;

                ethAnalogSocket = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// New instances start on socket A2, and the digital socket starts at its enum's default
        /// value.
        /// </summary>
        private EthMotorBoardDiodeSocketEnum ethAnalogSocket = EthMotorBoardDiodeSocketEnum.A2;
        private EthMotorBoardDigitalSensorLocation ethDigitalSocket;

        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public EthMotorBoardDigitalSensorLocation EthDigitalSocket
        {
            get { return ethDigitalSocket; }
            set
            {
                if (ethDigitalSocket == value)
                    return;

                ethDigitalSocket = value;
                OnPropertyChanged();
            }
        }

    }
}
