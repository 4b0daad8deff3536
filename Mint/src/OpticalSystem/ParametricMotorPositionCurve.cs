/*
 * Holds a curve's motor and target motor identity plus a super-units calculator, and raises a
 * change notification whenever one of these actually changes. Changes inside the calculator are
 * forwarded as a change of SuperUnitsCalculator, and an Expression change also triggers
 * CalculatePositionInSuperUnits.
 */
using System;
using System.ComponentModel;
using Mint.Abstractions;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    [DataContract]
    public class ParametricMotorPositionCurve : CalibrationPositionCurveBase<CurvePoint>, INotifyPropertyChanged
    {
        /// <summary>
        /// Each setter returns early on an equal value, so assigning the current value raises no
        /// notification.
        /// </summary>
        [DataMember]
        public int MotorIndex { get => motorIndex; set { if (motorIndex == value) { return; } motorIndex = value; OnPropertyChanged(nameof(MotorIndex)); } }
        private int motorIndex;

        [DataMember]
        public string MotorTitle { get => motorTitle; set { if (motorTitle == value) { return; } motorTitle = value; OnPropertyChanged(nameof(MotorTitle)); } }
        private string motorTitle;

        [DataMember]
        public int TargetMotorIndex { get => targetMotorIndex; set { if (targetMotorIndex == value) { return; } targetMotorIndex = value; OnPropertyChanged(nameof(TargetMotorIndex)); } }
        private int targetMotorIndex;

        [DataMember]
        public string TargetMotorTitle { get => targetMotorTitle; set { if (targetMotorTitle == value) { return; } targetMotorTitle = value; OnPropertyChanged(nameof(TargetMotorTitle)); } }
        private string targetMotorTitle;

        /// <summary>
        /// The setter moves the PropertyChanged handler to a new calculator, so after a
        /// replacement (including by deserialization) changes in it are still forwarded.
        /// </summary>
        [DataMember]
        public MotorSuperUnits SuperUnitsCalculator { get => superUnitsCalculator; set { if (object.Equals(superUnitsCalculator, value)) { return; } if (superUnitsCalculator != null) { superUnitsCalculator.PropertyChanged -= SuperUnitsCalculator_PropertyChanged; } superUnitsCalculator = value; if (superUnitsCalculator != null) { superUnitsCalculator.PropertyChanged += SuperUnitsCalculator_PropertyChanged; } OnPropertyChanged(nameof(SuperUnitsCalculator)); } }
        /// <summary>
        /// Deserialized instances do not run this initializer either, so their calculator comes
        /// only from the setter.
        /// </summary>
        private MotorSuperUnits superUnitsCalculator = new MotorSuperUnits();




        /// <summary>
        /// DataContract deserialization skips constructors; deserialized instances are subscribed
        /// by the SuperUnitsCalculator setter instead.
        /// </summary>
        public ParametricMotorPositionCurve()
        {
            // Subscribes directly, because assigning the same instance through the setter would
            // hit its Equals check and subscribe nothing.
            SuperUnitsCalculator.PropertyChanged += SuperUnitsCalculator_PropertyChanged;
        }

        /// <summary>
        /// Every calculator change, not only to Expression, is re-raised, so listeners bound to the
        /// curve see edits made inside the calculator.
        /// </summary>
        private void SuperUnitsCalculator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SuperUnitsCalculator));
            if (e.PropertyName == nameof(SuperUnitsCalculator.Expression))
            {
                // force a recalculation
                SuperUnitsCalculator.CalculatePositionInSuperUnits(1.0);
            }
        }
    }
}
