using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace EvmeVia.Software.PIDController
{
    /// <summary>
    /// Gains of a PIDController. Stored inside other configurations, so it is a data contract.
    /// </summary>
    [DataContract]
    public class PIDControllerSettings : INotifyPropertyChanged
    {
        private double pGain = 1;
        private double iGain;
        private double dGain;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public double PGain { get => pGain; set { if (pGain == value) return; pGain = value; OnPropertyChanged(); } }

        [DataMember]
        public double IGain { get => iGain; set { if (iGain == value) return; iGain = value; OnPropertyChanged(); } }

        [DataMember]
        public double DGain { get => dGain; set { if (dGain == value) return; dGain = value; OnPropertyChanged(); } }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Discrete PID controller: each measurement is one sample, so the integral is the sum of the
    /// errors and the derivative the change of the error since the previous sample.
    /// </summary>
    public class PIDController
    {
        private double integral;
        private double previousError = double.NaN;

        public PIDControllerSettings Settings { get; set; } = new PIDControllerSettings();

        /// <summary>
        /// Value the measurements are driven to; 1 suits measurements given as a ratio to a target.
        /// </summary>
        public double Setpoint { get; set; } = 1;

        public double CurrentError { get; private set; }
        public double CurrentAbsoluteError => Math.Abs(CurrentError);
        public double CurrentCorrection { get; private set; }
        public double ProportionalCorrection { get; private set; }
        public double IntegralCorrection { get; private set; }
        public double DerivativeCorrection { get; private set; }

        /// <summary>
        /// Takes a new measurement and returns the correction to add to the actuator.
        /// </summary>
        public double NewValueMeasured(double measured)
        {
            CurrentError = Setpoint - measured;
            integral += CurrentError;
            ProportionalCorrection = Settings.PGain * CurrentError;
            IntegralCorrection = Settings.IGain * integral;
            DerivativeCorrection = double.IsNaN(previousError) ? 0 : Settings.DGain * (CurrentError - previousError);
            previousError = CurrentError;
            CurrentCorrection = ProportionalCorrection + IntegralCorrection + DerivativeCorrection;
            return CurrentCorrection;
        }

        /// <summary>
        /// Forgets the accumulated error and the previous sample, e.g. after the target changed.
        /// </summary>
        public void ResetIntegral()
        {
            integral = 0;
            previousError = double.NaN;
        }
    }
}
