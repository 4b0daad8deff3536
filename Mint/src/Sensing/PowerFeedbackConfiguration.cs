/*
 * Holds the settings for one power feedback loop that pairs a motor index with a power meter
 * index, carrying PID settings, a valid motor range and averaging and tolerance values, and raises
 * PropertyChanged on each real change. PID and ValidMotorRange are themselves change-notifying
 * objects; their events are forwarded as a change of the containing property, so a single listener
 * on this object also sees edits made inside them. The forwarding is attached in the constructor
 * and attached again after deserialization. The obsolete filter members are still serialized.
 */
using EvmeVia.Hardware;
using EvmeVia.Software.PIDController;
using Mint.Abstractions;
using Mint.Abstractions.Generic;
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Mint.Sensing
{
    [DataContract]
    public class PowerFeedbackConfiguration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int mIndex;
        [DataMember]
        public int Index
        {
            get { return mIndex; }
            set { if (mIndex == value) return; mIndex = value; OnPropertyChanged(); }
        }

        private int mMotorIndex;
        [DataMember]
        public int MotorIndex
        {
            get { return mMotorIndex; }
            set { if (mMotorIndex == value) return; mMotorIndex = value; OnPropertyChanged(); }
        }

        private int mPowerMeterIndex;
        [DataMember]
        public int PowerMeterIndex
        {
            get { return mPowerMeterIndex; }
            set { if (mPowerMeterIndex == value) return; mPowerMeterIndex = value; OnPropertyChanged(); }
        }

        private bool mIsEnabled;
        [DataMember]
        public bool IsEnabled
        {
            get { return mIsEnabled; }
            set { if (mIsEnabled == value) return; mIsEnabled = value; OnPropertyChanged(); }
        }

        private PIDControllerSettings mPID = new PIDControllerSettings();
        [DataMember]
        public PIDControllerSettings PID
        {
            get { return mPID; }
            // Object.Equals accepts null on either side and uses the type's own Equals; when
            // values are equal no event is raised.
            set { if (Object.Equals(mPID, value)) return; mPID = value; OnPropertyChanged(); }
        }


        /// <summary>
        /// New instances accept motor values from -100 to 100.
        /// </summary>
        private DoubleRange mValidMotorRange = new DoubleRange(-100, 100);
        [DataMember]
        public DoubleRange ValidMotorRange
        {
            get { return mValidMotorRange; }
            set { if (Object.Equals(mValidMotorRange, value)) return; mValidMotorRange = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Defaults to a tenth of a second.
        /// </summary>
        private double mSecondsToAverage = 0.1;
        [DataMember]
        public double SecondsToAverage
        {
            get { return mSecondsToAverage; }
            set
            {
                if (mSecondsToAverage == value) return;
                mSecondsToAverage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts at 0 because the field has no initializer.
        /// </summary>
        private double mMaxDiffOkPercent;
        [DataMember]
        public double MaxDiffOkPercent
        {
            get { return mMaxDiffOkPercent; }
            set
            {
                if (mMaxDiffOkPercent == value) return;
                mMaxDiffOkPercent = value;
                OnPropertyChanged();
            }
        }

        private bool mInvert;
        [DataMember]
        public bool Invert
        {
            get { return mInvert; }
            set { if (mInvert == value) return; mInvert = value; OnPropertyChanged(); }
        }


        private int mRequiredAccessLevel;
        [DataMember]
        public int RequiredAccessLevel
        {
            get { return mRequiredAccessLevel; }
            set
            {
                if (mRequiredAccessLevel == value) return;
                mRequiredAccessLevel = value;
                OnPropertyChanged();
            }
        }

        private bool mIsFilterEnabled = true;

        /// <summary>
        /// The obsolete filter members default to 0.2 and 0.1, the same as AlphaBetaFilter's Alpha
        /// and Beta defaults, and the filter starts out enabled.
        /// </summary>
        [Obsolete]
        [DataMember]
        public bool IsFilterEnabled
        {
            get { return mIsFilterEnabled; }
            set { if (mIsFilterEnabled == value) return; mIsFilterEnabled = value; OnPropertyChanged(); }
        }

        private double mFilterParamA = 0.2;
        [Obsolete]
        [DataMember]
        public double FilterParamA
        {
            get { return mFilterParamA; }
            set
            {
                if (mFilterParamA == value) return;
                mFilterParamA = value;
                OnPropertyChanged();
            }
        }
        private double mFilterParamB = 0.1;
        [Obsolete]
        [DataMember]
        public double FilterParamB
        {
            get { return mFilterParamB; }
            set
            {
                if (mFilterParamB == value) return;
                mFilterParamB = value;
                OnPropertyChanged();
            }
        }

        public PowerFeedbackConfiguration()
        {
            // Subscribes to the initial nested objects so that edits inside them are reported as
            // changes of this object.
            PID.PropertyChanged += PID_PropertyChanged;
            ValidMotorRange.PropertyChanged += ValidMotorRange_PropertyChanged;
        }

        /// <summary>
        /// Runs after deserialization has filled the members, which may have replaced or nulled the
        /// nested objects. Removing a handler that is not attached does nothing, so remove-then-add
        /// leaves exactly one subscription even when the constructor already attached one to the
        /// same instance.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedSubscribe(StreamingContext context)
        {
            if (PID != null) { PID.PropertyChanged -= PID_PropertyChanged; PID.PropertyChanged += PID_PropertyChanged; }
            if (ValidMotorRange != null) { ValidMotorRange.PropertyChanged -= ValidMotorRange_PropertyChanged; ValidMotorRange.PropertyChanged += ValidMotorRange_PropertyChanged; }
        }

        private void ValidMotorRange_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The string equals nameof(ValidMotorRange), so listeners see the same name the
            // property setter raises.
            OnPropertyChanged("ValidMotorRange");
        }

        private void PID_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The inner property name in e is dropped, so listeners learn only that PID changed
            // and must re-read it to find out what changed.
            OnPropertyChanged(nameof(PID));
        }
    }
}
