using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using Mint.OpticalSystem;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Utils;

namespace Mint.Sensing
{
    /// <summary>
    /// Settings for one power meter. Only [DataMember] properties are persisted; the [JsonIgnore]
    /// properties are recomputed from them on every read.
    /// </summary>
    [DataContract]
    public class PowerMeterConfiguration : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the caller's name when none is given. The collection handlers
        /// below always pass the collection's name explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Subscribes to both add/remove and item-level events, so an edit anywhere inside the
        /// three collections raises PropertyChanged. The handlers are attached only to the
        /// collection instances created by the property initializers.
        /// </summary>
        public PowerMeterConfiguration()
        {
            CalibrationCurves.CollectionChanged += CalibrationCurves_CollectionChanged;
            CalibrationCurves.ItemPropertyChanged += CalibrationCurves_ItemPropertyChanged;
            Placements.CollectionChanged += Placements_CollectionChanged;
            Placements.ItemPropertyChanged += Placements_ItemPropertyChanged;
            RequiredShutters.CollectionChanged += Shutters_CollectionChanged;
            RequiredShutters.ItemPropertyChanged += Shutters_ItemPropertyChanged;
        }

        /// <summary>
        /// The shutter, placement and curve handlers all report the whole collection property,
        /// never the item or member that changed. Listeners must re-read the full list.
        /// </summary>
        private void Shutters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(RequiredShutters));
        }

        private void Shutters_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(RequiredShutters));
        }

        private void Placements_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Placements));
        }

        private void Placements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Placements));
        }

        private void CalibrationCurves_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CalibrationCurves));
        }

        private void CalibrationCurves_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(CalibrationCurves));
        }

        /// <summary>
        /// The values will be cut at before displaying them in the wizard. 
        /// Handy if there is some residue on the power meter circuita.
        /// </summary>
        [DataMember]
        public double Offset { get; set; } = 0;

        /// <summary>
        /// The value read from the power meter multiplied by this factor will be displayed in Topas.
        /// You will also need to enter Units at the bottom
        /// </summary>
        [DataMember]
        public double Factor { get; set; } = 1;

        /// <summary>
        /// Every time this meter's temperature increases by 1 degree, this value will be reduced by the percentage entered here. (E.g. 0.2 means 0.2%)
        /// Will be ignored if IsTemperatureCompensationEnabled is false
        /// </summary>
        [DataMember]
        public double FactorTemperatureRelativeDelta { get; set; } = 0.0;

        /// <summary>
        /// Every time this meter's temperature increases by 1 degree, this absolute value will be subtracted to power meter reading
        /// Will be ignored if IsTemperatureCompensationEnabled is false
        /// </summary>
        [DataMember]
        public double OffsetTemperatureRelativeDelta { get; set; } = 0.0; //in power meter's units

        /// <summary>
        /// Temperature of sensor for which the system's power meter readings are valid without compensation
        /// </summary>
        [DataMember]
        public double NominalTemperature { get; set; } = 25;

        /// <summary>
        /// NOT IMPLEMENTED YET
        /// </summary>
        [DataMember]
        public int TemperatureCompensationSensorIndex { get; set; } = -1;

        /// <summary>
        /// NOT IMPLEMENTED YET.
        /// </summary>
        [DataMember]
        public bool IsTemperatureCompensationEnabled { get; set; } = false;

        /// <summary>
        /// If true then IIR filtering will be enabled to smoothen out the power meter's values. Used to mask for example laser's shot density changes in a series.
        /// </summary>
        [DataMember]
        public bool IsFilterEnabled { get; set; } = true;

        /// <summary>
        /// IIR filter coefficient A. NOT IMPLEMENTED YET.
        /// </summary>
        [DataMember]
        public double FilterParamA { get; set; } = 0.2;

        /// <summary>
        /// IIR filter coefficient B. NOT IMPLEMENTED YET.
        /// </summary>
        [DataMember]
        public double FilterParamB { get; set; } = 0.2;

        /// <summary>
        /// Order index in the list of configured power meters. not really used for anything.
        /// </summary>
        [DataMember]
        public int Index { get; set; } = 0;

        /// <summary>
        /// Name displayed throughout Topas
        /// </summary>
        [DataMember]
        public string Name { get; set; } = "";

        /// <summary>
        /// Units to be displayed in the wizard. For example if the power meter displays power in microwatts,
        /// and the Factor is set to 100, then we want this to be "uW", and Topas will show power in microwatts.
        /// </summary>
        [DataMember]
        public string Units { get; set; } = "mW";

        /// <summary>
        /// Tells how respond to input from pulse picker as index in a special structure. Or make it independent from pulse picker in case of 0
        /// </summary>
        [DataMember]
        public int RequiredPulsePickerValue { get; set; } = 1; //Index in the pulse picker profiles structure. 0: Disables PP setting at all (any PP position)


        /// <summary>
        /// True if this power meter depends on a specific pulse picker value.
        /// </summary>
        [JsonIgnore]
        public bool HasRequiredPulsePicker => RequiredPulsePickerValue > 0;

        /// <summary>
        /// Serial number of the power meter.
        /// </summary>
        [DataMember]
        public  string SerialNumber { get; set; } = ""; 

        /// <summary>
        /// Set 0 to require Admin rights, 1 to require service rights, 2 to let all users set power meter via the wizard. Doesn't affect anything else for now.
        /// </summary>
        [DataMember]
        public int RequiredAccessLevel { get; set; }


        /// <summary>
        /// If true then the user will be reminded to Re-scan power meters so it is discovered and initialized. Not used by all power meter types.
        /// </summary>
        [JsonIgnore]
        public bool NeedsSerialNumber => HardwareType != PowerMeterHardwareEnum.EthMotorBoard;

        /// <summary>
        /// If true then this power meter is an Ethernet Motor board based meter connected to one of the motor boards' power meter ports
        /// </summary>
        [JsonIgnore]
        public bool IsEthMotorBoard => this.HardwareType == PowerMeterHardwareEnum.EthMotorBoard;

        /// <summary>
        /// Type of hardware this power meter is based on.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public PowerMeterHardwareEnum HardwareType { get; set; } = PowerMeterHardwareEnum.EthMotorBoard;

        /// <summary>
        /// What this power meter is used for. AlignBeam means it is used during Beam Alignment.
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public PowerMeterPurposeEnum Purpose { get; set; }

        /// <summary>
        /// Restricts what optical component beam placement this power meter is referring to according to the <see cref="SensorLocation"/> items in this collection.
        /// </summary>
        [DataMember]
        public FullyObservableCollection<SensorLocation> Placements { get; set; } = new FullyObservableCollection<SensorLocation>();

        /// <summary>
        /// If true then this power meter's value doesn't need to be compensated for it's own wavelength of light. Otherwise the Calculated value is multiplied by
        /// the percentage taken from the calibration curve.
        /// </summary>
        [DataMember]
        public bool IsWavelengthCalibrated { get; set; } = false;

        /// <summary>
        /// If Purpose is AlignBeam then warnings will be shown that the beam is not well aligned for this value
        /// and tableaux for beam alignment with this power meter target this value
        /// </summary>
        [DataMember]
        public double ExpectedConstantValue { get; set; }

        /// <summary>
        /// Only a positive, non-NaN value counts as set. Zero, negative values and NaN all mean no
        /// expected value.
        /// </summary>
        [JsonIgnore]
        public bool HasExpectedConstantVale => ExpectedConstantValue > 0 && !Double.IsNaN(ExpectedConstantValue);
        /// <summary>
        /// Only alignment meters can report the value as missing. For example,
        /// ExpectedConstantValue = 0 with Purpose AlignBeam gives true; the same value with any
        /// other Purpose gives false.
        /// </summary>
        [JsonIgnore]
        public bool ExpectedContantValueIsMissing => !HasExpectedConstantVale && Purpose == PowerMeterPurposeEnum.AlignBeam;
        
        /// <summary>
        /// Same test as the Purpose check above. It does not look at ExpectedConstantValue.
        /// </summary>
        [JsonIgnore]
        public bool IsForBeamAlignment => Purpose == PowerMeterPurposeEnum.AlignBeam;

        /// <summary>
        /// If true Topas will record the sensor readings once the energy is above Threshold. Normally Topas will record whenever Energy is measured, but
        /// if LatchLastValidValue is <c>true</c> then Topas will record only when the shutter is already closed and Threshold condition was previously met at least once.
        /// </summary>
        [DataMember]
        public bool LatchLastValidValue { get; set; } = false;

        /// <summary>
        /// If true then a beam alignment assistant warning will be shown if the value drops too much.
        /// </summary>
        [DataMember]
        public bool WarnIfPowerTooLow { get; set; } = false;

        /// <summary>
        /// Number between 0 and 100. (Not a percentage sign) Tells when Topas will consider the beam power insufficient for alignment by analyzing 
        /// how big is the difference from the expected constant value
        /// </summary>
        [DataMember]
        public double WarnIfPowerTooLowLevelPercent { get; set; }

        /// <summary>
        /// Not implemented. Means this is a power meter from another system to do a comparison against. If Set, then will only be used for display
        /// </summary>
        [DataMember]
        public bool IsReferenceOnly { get; set; } = false;


        /// <summary>
        /// Derived from Placements on every read and not persisted. An empty collection gives
        /// false.
        /// </summary>
        public bool HasPlacementsInfo => Placements.Count > 0;

        /// <summary>
        /// Interactions and wavelengths mapped and gradded to the sensor EJ10KN2CA  according to saved data
        /// </summary>
        [DataMember]
        public FullyObservableCollection<PowerMeterCalibrationCurve> CalibrationCurves { get; set; } = new FullyObservableCollection<PowerMeterCalibrationCurve>();

        /// <summary>
        /// When defined, Topas will warn user about displayed power meter's value being present while being behind the Required shutters.
        /// </summary>
        [DataMember]
        public FullyObservableCollection<ShutterStateRequirement> RequiredShutters { get; set; } = new FullyObservableCollection<ShutterStateRequirement>();

        /// <summary>
        /// Index of the EthMotorBoard this power meter is ettached to in the list of motor boards registered in Topas.
        /// </summary>
        [DataMember]
        public int MotorBoardIndex { get; set; }

        /// <summary>
        /// Socket on the motor board to which this power meter is attached to
        /// </summary>
        [DataMember]
        [JsonConverter(typeof(StringEnumConverter))]
        public EthMotorBoardDiodeSocketEnum Socket { get; set; } = EthMotorBoardDiodeSocketEnum.A2;
    }
}
