/*
 * Adds a motor index and title to a calibration curve of CurvePoint values, raising a change on
 * each edit. Interaction watches MotorIndex changes to keep its background motor on a motor that
 * still has a curve.
 */
using Mint.Abstractions.Generic;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Mint.OpticalSystem
{
    [DataContract]
    public class MotorPositionCurve : CalibrationPositionCurveBase<CurvePoint>, System.ComponentModel.INotifyPropertyChanged
    {
        // properties

        int motorIndex;

        [DataMember]
        public int MotorIndex
        {
            get { return motorIndex; }
            set
            {
                if (motorIndex == value) return;
                motorIndex = value;
                OnPropertyChanged();
            }
        }

        string motorTitle;

        [DataMember]
        public string MotorTitle
        {
            get { return motorTitle; }
            set
            {
                if (String.Equals(motorTitle, value, StringComparison.Ordinal)) return;
                motorTitle = value;
                OnPropertyChanged();
            }
        }
    }
}
