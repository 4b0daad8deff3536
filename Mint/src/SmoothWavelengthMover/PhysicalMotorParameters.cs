/*
 * Holds one motor's maximal velocity, minimal velocity and acceleration in physical units. An
 * instance is built either by converting a MotorController's native values or directly from given
 * numbers. DeepCopyWithNewAcceleration returns a separate copy that differs only in acceleration.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Mint.SmoothWavelengthMover
{
    [DataContract]
    internal class PhysicalMotorParameters
    {
        [DataMember]
        public double MaxVelocity { get; private set; }
        [DataMember]
        public double MinVelocity { get; private set; }
        [DataMember]
        public double Acceleration { get; private set; }

        internal PhysicalMotorParameters(Mint.Hardware.MotorController motorController)
        {
            this.MaxVelocity = motorController.ConvertSpeedToPhysicalUnits(motorController.Index, motorController.MaximalVelocity);
            this.Acceleration = motorController.ConvertAccelerationToPhysicalUnits(motorController.Index, motorController.Acceleration);
            // The minimal velocity is the physical equivalent of one native speed unit, not the
            // controller's MinimalVelocity setting.
            this.MinVelocity = motorController.ConvertSpeedToPhysicalUnits(motorController.Index, 1);
        }

        internal PhysicalMotorParameters()
        {
        }

        internal PhysicalMotorParameters DeepCopyWithNewAcceleration(double acceleration)
        {
            // Zero is accepted; negative, NaN and infinite values throw before any copy is made.
            if (acceleration < 0 || Double.IsNaN(acceleration) || Double.IsInfinity(acceleration))
                throw new ArgumentException("Acceleration should be 0 or positive finite number.");

            // Changing the clone leaves this instance's acceleration as it was.
            var outData = Utils.JsonSerializationHelpers.DeepCloneUsingJsonSerialization(this);
            outData.Acceleration = acceleration;
            return outData;
        }

        internal PhysicalMotorParameters(double minVelocity, double maxVelocity, double acceleration)
        {
            this.MaxVelocity = maxVelocity;
            this.MinVelocity = minVelocity;
            this.Acceleration = acceleration;
        }
    }
}
