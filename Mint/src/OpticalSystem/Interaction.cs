/*
 * Models one interaction of an optical device: a type string, calibration input points and three
 * collections of curves, all with change notification for data binding. Setting Type uppercases it
 * and derives the basic type, enum, capitalised name and override level through InteractionSH, and
 * the Is* flags read the basic type. Events from the collections and their items are raised again
 * as property changes on the interaction. These events also point each curve back to this
 * interaction through ParentInteraction, keep BackgroundMotor on a motor that still has a curve,
 * and recompute the output range from the points' outputs. Static helpers convert between pump,
 * input and output wavelengths for each interaction type.
 */
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Only members marked DataMember are serialized; the type-derived fields are not stored and
    /// come from the Type setter.
    /// </summary>
    [DataContract]
    public class Interaction : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // fields

        private InteractionTypeEnum typeEnum;
        /// <summary>
        /// These type-derived fields are written only by RecalculateInterationProperties, through
        /// their private setters, so bindings see each change.
        /// </summary>
        private int overrideLevel;
        private string typeProperCap;
        private string typeBasic = InteractionSH.Non;
        /// <summary>
        /// Values assigned through Type are stored here uppercased.
        /// </summary>
        private string _Type = InteractionSH.Non;
        private string description = "";

        // properties

        [JsonIgnore]
        public SanityCheckResultClass SanityCheckResult { get; } = new SanityCheckResultClass();

        /// <summary>
        /// Editing a point's Input or Output rounds that point, and every change to the points
        /// recomputes the computed output range from their Output values.
        /// </summary>
        [DataMember]
        public Utils.FullyObservableCollection<CurvePoint> InputPoints { get; } = new Utils.FullyObservableCollection<CurvePoint>();

        [DataMember]
        public Utils.FullyObservableCollection<MotorPositionCurve> MotorPositionCurves { get; } = new Utils.FullyObservableCollection<MotorPositionCurve>();

        [DataMember]
        public Utils.FullyObservableCollection<DeviceOutputCurve> OtherDevicesOutputCurves { get; } = new Utils.FullyObservableCollection<DeviceOutputCurve>();

        [DataMember]
        public Utils.FullyObservableCollection<ParametricMotorPositionCurve> ParametricMotorPositionCurves { get; } = new Utils.FullyObservableCollection<ParametricMotorPositionCurve>();

        public InteractionTypeEnum TypeEnum
        {
            get { return typeEnum; }
            private set
            {
                if (typeEnum == value) return;
                typeEnum = value;
                OnPropertyChanged();
            }
        }

        public int OverrideLevel
        {
            get { return overrideLevel; }
            private set
            {
                if (overrideLevel == value) return;
                overrideLevel = value;
                OnPropertyChanged();
            }
        }

        public string TypeProperCap
        {
            get { return typeProperCap; }
            private set
            {
                if (String.Equals(typeProperCap, value, StringComparison.Ordinal)) return;
                typeProperCap = value;
                OnPropertyChanged();
            }
        }

        public string TypeBasic
        {
            get { return typeBasic; }
            private set
            {
                if (String.Equals(typeBasic, value, StringComparison.Ordinal)) return;
                typeBasic = value;
                // Every Is* flag reads TypeBasic, so each one is announced as changed together
                // with TypeBasic itself.
                OnPropertyChanged(nameof(IsSignal));
                OnPropertyChanged(nameof(IsOPA));
                OnPropertyChanged(nameof(IsIdler));
                OnPropertyChanged(nameof(IsNON));
                OnPropertyChanged(nameof(IsSecondHarmonic));
                OnPropertyChanged(nameof(IsThirdHarmonic));
                OnPropertyChanged(nameof(IsSumFrequency));
                OnPropertyChanged(nameof(IsDifferenceFrequencyWithPump));
                OnPropertyChanged(nameof(IsDifferenceFrequencyWithMyIdler));
                OnPropertyChanged(nameof(IsDifferenceFrequencyBetweenLastStageInputAndOutput));
                OnPropertyChanged();
            }
        }

        [DataMember]
        public string Type
        {
            get { return _Type; }
            set
            {
                // The check compares against the stored uppercased value, so assigning only a
                // different casing of the current type passes it. The recalculation then changes
                // nothing, but the notification still fires.
                if (String.Equals(_Type, value, StringComparison.Ordinal)) return;
                RecalculateInterationProperties(value);

                OnPropertyChanged();
            }
        }

        [DataMember]
        public string Description
        {
            get { return description; }
            set
            {
                if (String.Equals(description, value, StringComparison.Ordinal)) return;
                description = value;
                OnPropertyChanged();
            }
        }

        private void RecalculateInterationProperties(string type)
        {
            // A null type throws here, so Type needs a non-null value.
            var newType = type.ToUpperInvariant();
            // Derived values are recomputed only when the uppercased string differs from the
            // stored one.
            if (_Type != newType)
            {
                _Type = newType;
                // TypeBasic must be set before TypeEnum because CalculateTypeEnum reads TypeBasic.
                TypeBasic = InteractionSH.ConvertTypeToBasicType(newType);
                TypeEnum = CalculateTypeEnum();
                TypeProperCap = InteractionSH.CapitalizeName(newType);
                OverrideLevel = InteractionSH.CalculateOverrideIndex(newType);
            }
        }

        /// <summary>
        /// Range computed from the InputPoints outputs; changing it also announces OutputRange,
        /// which is derived from it.
        /// </summary>
        private DoubleRange _OutputRange
        {
            get { return outputRange; }
            set
            {
                if (Object.Equals(outputRange, value)) return;
                outputRange = value;
                OnPropertyChanged(nameof(OutputRange));
                OnPropertyChanged();
            }
        }

        private DoubleRange outputRange = new DoubleRange();

        /// <summary>
        /// An empty explicit range means no extra limit, and OutputRange then returns the computed
        /// range unchanged.
        /// </summary>
        private DoubleRange explicitOutputRange = DoubleRange.EmptyRange;

        [DataMember]
        public DoubleRange ExplicitOutputRange
        {
            get { return explicitOutputRange; }
            set
            {
                if (Object.Equals(explicitOutputRange, value)) return;
                // Moving the handler from the old range to the new one makes edits inside the
                // current range surface as ExplicitOutputRange changes. It also stops a replaced
                // range from raising them.
                if (explicitOutputRange != null) explicitOutputRange.PropertyChanged -= ExplicitOutputRange_PropertyChanged;
                explicitOutputRange = value;
                if (explicitOutputRange != null) explicitOutputRange.PropertyChanged += ExplicitOutputRange_PropertyChanged;
                OnPropertyChanged(nameof(OutputRange));
                OnPropertyChanged();
            }
        }

        [DataMember]
        public DoubleRange OutputRange
        {
            get
            {
                // ExplicitOutputRange is read without a null check, so it is expected to stay
                // non-null. A non-empty explicit range narrows the result to its intersection with
                // the computed range.
                if (!ExplicitOutputRange.IsEmpty) return ExplicitOutputRange.FindIntersection(_OutputRange);
                return _OutputRange;
            }
        }

        public List<Object> AllItems
        {
            get
            {
                // Builds a fresh list on every read: motor position curves, then other devices'
                // output curves, then parametric curves. Input points are not included.
                var list = MotorPositionCurves.Cast<Object>().ToList();
                list.AddRange(OtherDevicesOutputCurves.Cast<Object>());
                list.AddRange(ParametricMotorPositionCurves.Cast<Object>());
                return list;
            }
        }

        private OpticalDevice _ParentOpticalDevice;

        public OpticalDevice ParentOpticalDevice
        {
            get { return _ParentOpticalDevice; }
            set
            {
                if (Object.Equals(_ParentOpticalDevice, value)) return;
                _ParentOpticalDevice = value;
                OnPropertyChanged();
                // Each child curve is pointed back to this interaction, so curves added before the
                // parent was set are linked as well.
                foreach (var item in MotorPositionCurves)
                {
                    item.ParentInteraction = this;
                }
                foreach (var item in OtherDevicesOutputCurves)
                {
                    item.ParentInteraction = this;
                }
                foreach (var item in ParametricMotorPositionCurves)
                {
                    item.ParentInteraction = this;
                }
            }
        }

        [DataMember]
        public bool IsForIndirectUseOnly
        {
            get { return isForIndirectUseOnly; }
            set
            {
                if (isForIndirectUseOnly == value) return;
                isForIndirectUseOnly = value;
                OnPropertyChanged();
            }
        }

        private bool isForIndirectUseOnly = false;

        public bool IsSignal
        {
            get { return TypeBasic == InteractionSH.Sig; }
        }

        public bool IsIdler
        {
            get { return TypeBasic == InteractionSH.Idl; }
        }

        public bool IsOPA
        {
            get { return IsSignal || IsIdler; }
        }

        public bool IsNON
        {
            get { return TypeBasic == InteractionSH.Non; }
        }

        [Obsolete]
        public bool IsSecondHarmonic
        {
            get { return TypeBasic == InteractionSH.SH; }
        }

        [Obsolete]
        public bool IsThirdHarmonic
        {
            get { return TypeBasic == InteractionSH.TH; }
        }

        [Obsolete]
        public bool IsSumFrequency
        {
            get { return TypeBasic == InteractionSH.SF; }
        }

        [Obsolete]
        public bool IsDifferenceFrequencyWithPump
        {
            get { return TypeBasic == InteractionSH.DFP; }
        }

        [Obsolete]
        public bool IsDifferenceFrequencyWithMyIdler
        {
            get { return TypeBasic == InteractionSH.DFG; }
        }

        [Obsolete]
        public bool IsDifferenceFrequencyBetweenLastStageInputAndOutput
        {
            get { return TypeBasic == InteractionSH.DFG; }
        }

        int backgroundMotor;

        /// <summary>
        /// CheckBackgroundMotorIndex moves this to an existing curve's motor after a curve is
        /// removed or a curve's MotorIndex changes.
        /// </summary>
        [DataMember]
        public int BackgroundMotor
        {
            get { return backgroundMotor; }
            set
            {
                if (backgroundMotor == value) return;
                backgroundMotor = value;
                OnPropertyChanged();
            }
        }

        double backgroundOffset;

        [DataMember]
        public double BackgroundOffset
        {
            get { return backgroundOffset; }
            set
            {
                if (backgroundOffset == value) return;
                backgroundOffset = value;
                OnPropertyChanged();
            }
        }

        // construction

        public Interaction()
        {
            // Runs the type derivation on the initial value. Because it acts only when uppercasing
            // changes the string, the derived fields keep their initial values if that value is
            // already uppercase.
            RecalculateInterationProperties(Type);

            // These subscriptions turn changes inside the collections into property changes on
            // this object. They are made only here, on the collections created with the instance.
            InputPoints.ItemPropertyChanged += InputPoints_ItemPropertyChanged;
            InputPoints.CollectionChanged += InputPoints_CollectionChanged;

            MotorPositionCurves.ItemPropertyChanged += MotorPositionCurves_ItemPropertyChanged;
            MotorPositionCurves.CollectionChanged += MotorPositionCurves_CollectionChanged;
            OtherDevicesOutputCurves.ItemPropertyChanged += OtherDevicesOutputCurves_ItemPropertyChanged;
            OtherDevicesOutputCurves.CollectionChanged += OtherDevicesOutputCurves_CollectionChanged;
            ParametricMotorPositionCurves.CollectionChanged += ParametricMotorPositionCurves_CollectionChanged;
            ParametricMotorPositionCurves.ItemPropertyChanged += ParametricMotorPositionCurves_ItemPropertyChanged;
            // The initial range is subscribed directly because the ExplicitOutputRange setter,
            // which normally moves the handler, does not run for the field initializer.
            ExplicitOutputRange.PropertyChanged += ExplicitOutputRange_PropertyChanged;
        }

        private void ExplicitOutputRange_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ExplicitOutputRange));
        }

        private void MotorPositionCurves_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            // Selection changes are ignored so that selecting a curve does not count as a change
            // to the interaction.
            if (e.PropertyName == "IsSelected") return;
            // A changed motor index can leave BackgroundMotor matching no curve, so it is checked
            // again.
            if (e.PropertyName == "MotorIndex") CheckBackgroundMotorIndex();
            OnPropertyChanged(nameof(MotorPositionCurves));
        }

        private void CheckBackgroundMotorIndex()
        {
            // If no curve uses BackgroundMotor and at least one curve exists, the last curve's
            // motor becomes the background. With curves on motors 2 and 5 and BackgroundMotor 3,
            // it becomes 5. With no curves the value is left as it is.
            if (!MotorPositionCurves.Any(d => d.MotorIndex == BackgroundMotor) && MotorPositionCurves.Any())
            {
                BackgroundMotor = MotorPositionCurves.Last().MotorIndex;
            }
        }


        private void MotorPositionCurves_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(MotorPositionCurves));
            OnPropertyChanged(nameof(AllItems));
            // Only Remove actions trigger the check; adding a curve cannot take away the motor
            // currently in use.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                CheckBackgroundMotorIndex();
            }
            // Every curve, including newly added ones, is pointed back to this interaction.
            foreach (var item in MotorPositionCurves)
            {
                item.ParentInteraction = this;
            }
        }

        private void InputPoints_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(InputPoints));
            // Rebuilt from every point's Output after any add, remove or reset.
            _OutputRange = DoubleRange.CreateFromEnumerable(InputPoints.Select(x => x.Output));
            OnPropertyChanged(nameof(AllItems));
        }

        private void InputPoints_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CurvePoint.IsSelected)) return;
            if (e.PropertyName == nameof(CurvePoint.Input) || e.PropertyName == nameof(CurvePoint.Output))
            {
                // The edited point, found by CollectionIndex, is rounded after its Input or Output
                // changes.
                InputPoints[e.CollectionIndex].Round(true, true);
            }
            OnPropertyChanged(nameof(InputPoints));
            // An edited Output can widen or narrow the range, so the range is rebuilt from all the
            // points.
            _OutputRange = DoubleRange.CreateFromEnumerable(InputPoints.Select(x => x.Output));
        }

        private void OtherDevicesOutputCurves_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(OtherDevicesOutputCurves));
            OnPropertyChanged(nameof(AllItems));
            foreach (var item in OtherDevicesOutputCurves)
            {
                item.ParentInteraction = this;
            }
        }

        private void ParametricMotorPositionCurves_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(ParametricMotorPositionCurves));
            OnPropertyChanged(nameof(AllItems));
            foreach (var item in ParametricMotorPositionCurves)
            {
                item.ParentInteraction = this;
            }
        }

        private void OtherDevicesOutputCurves_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            // nameof yields only "IsSelected", so this skips selection changes for any curve type.
            if (e.PropertyName == nameof(MotorPositionCurve.IsSelected)) return;
            OnPropertyChanged(nameof(OtherDevicesOutputCurves));
        }

        private void ParametricMotorPositionCurves_ItemPropertyChanged(object sender, Utils.ItemPropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ParametricMotorPositionCurve.IsSelected)) return;
            OnPropertyChanged(nameof(ParametricMotorPositionCurves));
        }

        private InteractionTypeEnum CalculateTypeEnum()
        {
            // Relies on TypeBasic having been updated first.
            return InteractionSH.BasicTypeToInteractionTypeEnum(TypeBasic);
        }

        /// <summary>
        /// Works the other way from GetDefaultOutputWavelength: from pump and output it gives the
        /// input. For DFG with pump 800 and output 2400 it gives 2·2400·800/3200 = 1200.
        /// </summary>
        public static double GetDefaultIntputWavelength(double pump, double output, InteractionTypeEnum function)
        {
            switch (function)
            {
                case InteractionTypeEnum.NON:
                    return output;
                case InteractionTypeEnum.SH:
                    return output * 2;
                case InteractionTypeEnum.TH:
                    return output * 3;
                case InteractionTypeEnum.SF:
                    // Input = output·pump/(pump − output): output 266.67 and pump 400 give 800.
                    return CalculateDiffFreq(output, pump);
                case InteractionTypeEnum.DFG:
                    return 2 * output * pump / (output + pump);
                case InteractionTypeEnum.DFP:
                    return CalculateDiffFreq(pump, output);
                case InteractionTypeEnum.SIG:
                case InteractionTypeEnum.IDL:
                    return pump;
                case InteractionTypeEnum.ArbitraryOut:
                    return pump;
                case InteractionTypeEnum.DFX:
                    {
                        // Forms the same intermediate as DFG, then its difference with the pump.
                        // Pump 800 and output 2400 give 1200, then 800·1200/400 = 2400.
                        var idler = 2 * output * pump / (output + pump);
                        return CalculateDiffFreq(pump, idler);
                    }
                case InteractionTypeEnum.Other:
                default:
                    return output;
            }
        }

        /// <summary>
        /// Wavelengths combine as reciprocals, so a sum frequency of 800 and 400 gives 1/(1/800 +
        /// 1/400) ≈ 266.67.
        /// </summary>
        public static double GetDefaultOutputWavelength(double pump, double input, InteractionTypeEnum function)
        {
            switch (function)
            {
                case InteractionTypeEnum.NON:
                case InteractionTypeEnum.SIG:
                case InteractionTypeEnum.IDL:
                    return input;
                case InteractionTypeEnum.SH:
                    return input / 2;
                case InteractionTypeEnum.TH:
                    return input / 3;
                case InteractionTypeEnum.SF:
                    return CalculateSumFreq(input, pump);
                case InteractionTypeEnum.DFG:
                    // Computes input·pump/(2·pump − input): input 1200 and pump 800 give
                    // 960000/400 = 2400. Abs keeps the result positive when 2·pump is below the
                    // input.
                    return Math.Abs(input * pump / (2 * pump - input));
                case InteractionTypeEnum.DFP:
                    return Math.Abs(CalculateDiffFreq(pump, input));
                case InteractionTypeEnum.ArbitraryOut:
                    return pump;
                case InteractionTypeEnum.DFX:
                    return Math.Abs(input * pump / (2 * pump - input));
                case InteractionTypeEnum.Other:
                default:
                    return input;
            }
        }

        /// <summary>
        /// Types whose pump is not derived from the two wavelengths return 0.
        /// </summary>
        public static double GetDefaultPumpWavelength(double output, double input, InteractionTypeEnum function)
        {
            switch (function)
            {
                case InteractionTypeEnum.SIG:
                    return input;
                case InteractionTypeEnum.NON:
                case InteractionTypeEnum.SH:
                case InteractionTypeEnum.TH:
                case InteractionTypeEnum.Other:
                    return 0;
                case InteractionTypeEnum.SF:
                    return Math.Abs(CalculateDiffFreq(output, input));
                case InteractionTypeEnum.IDL:
                    return 0;
                case InteractionTypeEnum.DFP:
                    return CalculateSumFreq(input, output);
                case InteractionTypeEnum.DFG:
                    // Computes 1/(2/input − 1/output): input 1200 and output 2400 give 2400/3 =
                    // 800, matching the DFG example in GetDefaultOutputWavelength.
                    return Math.Abs(1 / (1 / input + 1 / input - 1 / output));
                case InteractionTypeEnum.ArbitraryOut:
                    return output;
                case InteractionTypeEnum.DFM:
                    return 0;
                case InteractionTypeEnum.DFX:
                    return Math.Abs(1 / (1 / input + 1 / input - 1 / output));
                default:
                    return 0;
            }
        }

        public static bool CompareWlsAlmostSame(double x, double y)
        {
            // The ratio is folded to at least 1 so the argument order does not matter, and a
            // difference within 0.03% counts as the same. 800 vs 800.2 gives 1.00025 (true); 800
            // vs 800.3 gives 1.000375 (false). A zero argument gives an infinite or NaN ratio,
            // which returns false.
            var ratio = x / y;
            if (ratio < 1) ratio = 1 / ratio;
            if (ratio < 1.0003) return true;
            return false;
        }

        public static double CalculateDiffFreq(double shorter, double longer)
        {
            // Computes 1/(1/shorter − 1/longer): 400 and 800 give 800. Equal positive arguments
            // divide by zero and give infinity.
            return shorter * longer / (longer - shorter);
        }

        public static double CalculateSumFreq(double input0, double input1)
        {
            // For positive inputs the result is shorter than either input.
            return 1 / (1 / input0 + 1 / input1);
        }

        public override string ToString()
        {
            // Uses the effective OutputRange, so the printed bounds include any explicit limit.
            return Type + " " + OutputRange.From.ToString() + "-" + OutputRange.To.ToString();
        }
    }
}
