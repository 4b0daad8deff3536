using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using EvmeVia.Software.PIDController;
using Mint.Sensing;
using Mint.Services;
using Xunit;

namespace Mint.Tests.Mint
{
    public class PowerFeedbackTests
    {
        /// <summary>
        /// A plant that loses 0.05 a step: P alone settles below the set point, the integral removes
        /// that offset.
        /// </summary>
        [Fact]
        public void PidDrivesALeakyValueToItsSetPointOnlyWithTheIntegral()
        {
            double Run(double iGain)
            {
                var pid = new PIDController { Settings = new PIDControllerSettings { PGain = 0.5, IGain = iGain } };
                double value = 0;
                for (int i = 0; i < 200; i++)
                {
                    value += pid.NewValueMeasured(value) - 0.05;
                }
                return value;
            }

            Assert.Equal(0.9, Run(0), 3);
            Assert.Equal(1.0, Run(0.1), 3);
        }

        private class Injection : IPowerFeedbackInjection
        {
            public PowerFeedbackConfiguration Conf { get; } = new PowerFeedbackConfiguration { IsEnabled = true };
            public PowerFeedbackConfiguration Configuration(int index) => Conf;
            public CommonMotorClientBase MaybeGetMotor(int index) => null;
            public double MeasuredPowerOutOfBandMultiplier => 1;
        }

        private static PowerMeterData Reading(double power, string interaction) => new PowerMeterData
        {
            LastMeasured = new MeasuredOutputValue { Value = power, IsValid = true, Interaction = interaction, Wavelength = 800 }
        };

        [Fact]
        public async Task LockingTakesTheNextReadingAndAnotherOutputDropsTheSetpoint()
        {
            var power = new Subject<PowerMeterData>();
            var feedback = new PowerFeedback(new Injection(), 0, power);

            feedback.IsFeedbackEnabled = true;
            Assert.False(feedback.IsFeedbackEnabled);

            var locking = feedback.LockToCurrent();
            power.OnNext(Reading(5, "SIG"));
            await locking;
            Assert.Equal(5, feedback.Setpoint);
            Assert.True(feedback.IsFeedbackEnabled);

            power.OnNext(Reading(5, "SIG"));
            Assert.True(feedback.IsOutputMatch);
            power.OnNext(Reading(5, "IDL"));
            Assert.False(feedback.HasValidSetpoint);
            Assert.False(feedback.IsFeedbackEnabled);
        }
    }
}
