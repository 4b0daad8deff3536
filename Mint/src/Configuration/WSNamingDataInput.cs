/*
 * Immutable input pairing a motor name and device type with a read-only view of separation-curve
 * motor points. The constructor wraps the given list rather than copying it, so later changes to
 * that list show through Points.
 */
using Mint.Hardware.Topas3;
using Mint.OpticalSystem;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mint.Configuration
{
    class WSNamingDataInput
    {
        public ReadOnlyCollection<SeparationCurveMotorPoint> Points { get; }
        public string MotorName { get; }
        public DeviceType Device { get; }

        public WSNamingDataInput(IList<SeparationCurveMotorPoint> points, string motorName, DeviceType device)
        {
            Points = new ReadOnlyCollection<SeparationCurveMotorPoint>(points);
            MotorName = motorName;
            Device = device;
        }

        /// <summary>
        /// Empty constructor for serialization
        /// </summary>
        public WSNamingDataInput()
        { }
    }
}
