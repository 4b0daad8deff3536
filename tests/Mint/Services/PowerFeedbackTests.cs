/*
 * Tests the PID controller on its own, then PowerFeedback fed from a Subject of power-meter
 * readings. PowerFeedback gets its configuration, optional motor and out-of-band multiplier from a
 * stub injection. Locking waits for the next reading and takes it as the setpoint, which enables
 * feedback. A reading for another interaction drops the setpoint and disables feedback. With a
 * real Demo motor, the integral keeps growing while the motor target does not move.
 */
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using EvmeVia.Software.PIDController;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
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
            // Each step adds the PID output and subtracts the 0.05 leak, 200 steps in all. With
            // only P = 0.5, the value settles where 0.5 × (1 − value) = 0.05, so at 0.9. The
            // integral then closes the gap to 1.0.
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

        /// <summary>
        /// The stub returns the same enabled configuration for every index. It has no motor unless
        /// one is set, and a multiplier of 1.
        /// </summary>
        private class Injection : IPowerFeedbackInjection
        {
            public PowerFeedbackConfiguration Conf { get; } = new PowerFeedbackConfiguration { IsEnabled = true };
            public CommonMotorClientBase Motor { get; set; }
            public PowerFeedbackConfiguration Configuration(int index) => Conf;
            public CommonMotorClientBase MaybeGetMotor(int index) => Motor;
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
            // Enabling before any setpoint has been locked does not take effect.
            Assert.False(feedback.IsFeedbackEnabled);

            // LockToCurrent returns a task that finishes on the next reading. The reading must be
            // pushed before the await, since awaiting first would wait for a reading that is never
            // sent.
            var locking = feedback.LockToCurrent();
            power.OnNext(Reading(5, "SIG"));
            await locking;
            Assert.Equal(5, feedback.Setpoint);
            Assert.True(feedback.IsFeedbackEnabled);

            power.OnNext(Reading(5, "SIG"));
            Assert.True(feedback.IsOutputMatch);
            // An IDL reading no longer matches the locked SIG output. It clears the setpoint and
            // switches feedback off.
            power.OnNext(Reading(5, "IDL"));
            Assert.False(feedback.HasValidSetpoint);
            Assert.False(feedback.IsFeedbackEnabled);
        }

        [Fact]
        public async Task AReadingWithAnInteractionButNoWavelengthKeepsTheSetpointUntilTheInteractionChanges()
        {
            // These readings leave Wavelength at its default. The setpoint survives a
            // same-interaction reading and is dropped only when the interaction changes.
            PowerMeterData NoWavelength(string interaction) => new PowerMeterData
            {
                LastMeasured = new MeasuredOutputValue { Value = 5, IsValid = true, Interaction = interaction }
            };
            var power = new Subject<PowerMeterData>();
            var feedback = new PowerFeedback(new Injection(), 0, power);
            var locking = feedback.LockToCurrent();
            power.OnNext(NoWavelength("SIG"));
            await locking;

            power.OnNext(NoWavelength("SIG"));
            Assert.True(feedback.HasValidSetpoint);
            power.OnNext(NoWavelength("IDL"));
            Assert.False(feedback.HasValidSetpoint);
        }

        /// <summary>
        /// With an unmoved setpoint the integral keeps adding up: each correction here is far below
        /// one motor step, so the motor stays put and every reading of 9 against 10 reaches the PID.
        /// </summary>
        [Fact]
        public async Task TheIntegralAddsUpWhileTheSetpointStays()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(MintTestData.OneDemoMotorJson);
            using (var board = new DemoMotorBoardService(conf, new Dictionary<int, int> { { 0, 1000 } }))
            using (var motor = new MotorController(0, board, conf.GetMotorConfiguration))
            {
                Assert.True(board.Connect());
                // Waits until the Demo motor set to 1000 steps is available and reports 10 in
                // super units.
                Assert.True(MintTestData.WaitUntil(() => motor.IsAvailable && motor.ActualPositionInSuperUnits == 10));
                var injection = new Injection { Motor = motor };
                // With PGain 0 only the integral acts. Each reading of 9 against the setpoint 10
                // adds 0.001 × 1, so three readings give 0.0003.
                injection.Conf.PID = new PIDControllerSettings { PGain = 0, IGain = 0.001 };
                var power = new Subject<PowerMeterData>();
                var feedback = new PowerFeedback(injection, 0, power);

                var locking = feedback.LockToCurrent();
                power.OnNext(Reading(10, "SIG"));
                await locking;
                for (int i = 0; i < 3; i++)
                {
                    power.OnNext(Reading(9, "SIG"));
                }

                Assert.Equal(0.0003, feedback.PID.IntegralCorrection, 9);
                // A correction of 0.0003 is far below one step, so the target stays at the
                // starting 1000 steps.
                Assert.Equal(1000, motor.TargetPosition);
            }
        }
    }
}
