/*
 * Stores the pump's power, repetition rate and pulse energy as three separate serializable values,
 * and raises PropertyChanged with the property's own name whenever a setter gets a different
 * value. None of the three is derived from the others, so each must be set on its own.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace PowerScanner.src.MeasurementData
{
    [DataContract]
    public class PumpData : INotifyPropertyChanged
    {
        /// <summary>
        /// Marking the event's backing field NonSerialized keeps subscribers out of serialized
        /// data.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These start at 0 until set or deserialized.
        /// </summary>
        private double _pumpPowerW;
        private double _repetitionRateKHz;
        private double _pumpEnergyUj;

        /// <summary>
        /// power in W
        /// </summary>
        [DataMember]
        public double PumpPowerW
        {
            get { return _pumpPowerW; }
            set
            {
                // Plain == is used, so assigning NaN again still raises the event, because NaN
                // never equals itself.
                if (_pumpPowerW == value) return;
                _pumpPowerW = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PumpPowerW)));
            }
        }

        /// <summary>
        /// rep rate in KHz
        /// </summary>
        [DataMember]
        public double RepetitionRateKHz
        {
            get { return _repetitionRateKHz; }
            set
            {
                if (_repetitionRateKHz == value) return;
                _repetitionRateKHz = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(RepetitionRateKHz)));
            }
        }

        /// <summary>
        /// energy in uJ
        /// </summary>
        [DataMember]
        public double PumpEnergyUj
        {
            get { return _pumpEnergyUj; }
            set
            {
                if (_pumpEnergyUj == value) return;
                _pumpEnergyUj = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PumpEnergyUj)));
            }
        }

        #region INotifyPropertyChanged implementation
        /// <summary>
        /// The null-conditional call lets setters run when nothing has subscribed.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
        #endregion
    }
}
