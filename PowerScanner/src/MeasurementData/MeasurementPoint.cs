using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerScanner.src.MeasurementData
{
    /// <summary>
    /// All data for one point of power measurement
    /// </summary>
    [DataContract]
    public class MeasurementPoint : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// wavelength at which this point measured (if it is relevant, i.e. laser not switched off)
        /// </summary>
        [DataMember]
        public double Wavelength
        {
            get { return _wavelength; }
            set
            {
                // NaN never equals itself, so assigning NaN when the value is already NaN still
                // raises a notification.
                if (_wavelength == value) return;
                _wavelength = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// NaN marks a wavelength not yet set.
        /// </summary>
        private double _wavelength = double.NaN;

        /// <summary>
        /// Power, measured at this wavelength (without "background" noise correction)
        /// </summary>
        [DataMember]
        public double Power
        {
            get { return _power; }
            set
            {
                if (_power == value) return;
                _power = value;
                // Both derived values and AlreadyMeasured depend on Power, so they are announced
                // with it.
                OnPropertyChanged(nameof(BackgroundPartOfTotalPower));
                OnPropertyChanged(nameof(PowerMinusBackground));
                OnPropertyChanged(nameof(AlreadyMeasured));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// NaN means not measured; AlreadyMeasured reads exactly this.
        /// </summary>
        private double _power = double.NaN;

        /// <summary>
        /// "background" noise component of power, assumed to be proportional to main power
        /// </summary>
        [DataMember]
        public double BackgroundPower
        {
            get { return _backgroundPower; }
            set
            {
                if (_backgroundPower == value) return;
                _backgroundPower = value;
                OnPropertyChanged(nameof(BackgroundPartOfTotalPower));
                OnPropertyChanged(nameof(PowerMinusBackground));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Background starts at 0, so PowerMinusBackground equals Power until one is set. Example:
        /// Power 10 and background 0.5 give a part of 0.05 and 9.5 after subtraction; Power 0
        /// yields infinity or NaN, not an exception.
        /// </summary>
        private double _backgroundPower;

        //calculated part power of background compared to total power measured
        public double BackgroundPartOfTotalPower => BackgroundPower / Power;

        //power after background was already subtracted
        public double PowerMinusBackground
        {
            get { return Power - BackgroundPower; }
            set
            {
                if (PowerMinusBackground == value) return;
                // Background stays fixed and Power absorbs the change: setting 9 with background
                // 0.5 stores Power 9.5.
                Power = value + BackgroundPower;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True if something was already measured for this point.false if it was not measured yet and value is invalid.
        /// </summary>
        public bool AlreadyMeasured => !double.IsNaN(Power);

        /// <summary>
        /// constructor to make initialization easier, no default wavelength - user should explicitly set it later
        /// </summary>
        public MeasurementPoint()
        {
        }

        /// <summary>
        /// Constructor that initializes wavelength only, power will be measured later
        /// </summary>
        /// <param name="wavelength"></param>
        public MeasurementPoint(double wavelength)
        {
            Wavelength = wavelength;
        }
    }
}
