using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using PowerMeters;
using Utils;

namespace PowerScanner.src.MeasurementData
{
    /// <summary>
    /// Stores data that was measured by a specific power meter
    /// </summary>
    public class PowerDeviceWrapper : INotifyPropertyChanged
    {
        private string _powerDeviceSerialNumber;
        private double _sameBackgroundForAll;

        public FullyObservableCollection<MeasurementPoint> MeasurementPoints
        {
            get => _measurementPointsCollection;
            set
            {
                if (Equals(MeasurementPoints, value)) return;
                _measurementPointsCollection = value;
                // HasBackgroundPower is computed from the points, so it is announced when the
                // collection is replaced.
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasBackgroundPower)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(MeasurementPoints)));
            }
        }

        /// <summary>
        /// reference to device itself
        /// </summary>
        public PowerMeterBase PowerDevice { get; }

        /// <summary>
        /// serial number of the device that measured the power, s/n parsed from file or from actual device if available
        /// </summary>
        public string PowerDeviceSerialNumber
        {
            // A live device's serial wins; the stored one is used when there is no device or the
            // device reports null.
            get => PowerDevice?.SerialNumber ?? _powerDeviceSerialNumber;
            private set
            {
                if (string.Equals(_powerDeviceSerialNumber, value, StringComparison.Ordinal)) return;
                _powerDeviceSerialNumber = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PowerDeviceSerialNumber)));
            }
        }

        private FullyObservableCollection<MeasurementPoint> _measurementPointsCollection =
            new FullyObservableCollection<MeasurementPoint>();

        public PowerDeviceWrapper(PowerMeterBase powerDevice)
        {
            PowerDevice = powerDevice;
            // Only this constructor marks the wrapper connected; the property is get-only, so it
            // cannot change later.
            IsConnected = true;
        }

        public PowerDeviceWrapper(string powerDeviceSerialNumber)
        {
            PowerDeviceSerialNumber = powerDeviceSerialNumber;
        }

        public PowerDeviceWrapper()
        {
        }

        /// <summary>
        /// true if power device is currently found in ports and responsive
        /// </summary>
        public bool IsConnected { get; }

        /// <summary>
        /// Convenience property to set background powers to same value for all points
        /// </summary>
        public double SameBackgroundForAll
        {
            get => _sameBackgroundForAll;
            set
            {
                if (_sameBackgroundForAll == value) return;
                // Points are updated before the field, so listeners of SameBackgroundForAll see
                // points already holding the new value.
                SetBackgroundForAllPoints(value);
                _sameBackgroundForAll = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SameBackgroundForAll)));
            }
        }

        /// <summary>
        /// True when any point's power differs from its background; a point with NaN power always
        /// counts as differing.
        /// </summary>
        public bool HasBackgroundPower => MeasurementPoints.Any(_ => _.Power != _.BackgroundPower);

        private void SetBackgroundForAllPoints(double backgroundValue)
        {
            // The setter accepts null, in which case the value is only stored in
            // SameBackgroundForAll.
            if (MeasurementPoints == null) return;

            foreach (var point in MeasurementPoints)
                point.BackgroundPower = backgroundValue;
        }

        #region INotifyPropertyChanged implementation

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }

        #endregion
    }
}
