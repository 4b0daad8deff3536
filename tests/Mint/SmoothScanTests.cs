/*
 * Plans a smooth SIG scan from 1200 to 1300 nm at 10 nm/s. Scan computes the motor positions at
 * 101 evenly spaced wavelengths with GrandTopasLogic. SmoothWavelengthCalculator turns each
 * neighbouring pair into a segment with a speed and duration for each motor. Inputs supplies three
 * motors at 1000 steps per unit with a chosen maximal velocity.
 */
using System.Collections.Generic;
using System.Linq;
using Mint.Services;
using Mint.SmoothWavelengthMover;
using Xunit;

namespace Mint.Tests.Mint
{
    public class SmoothScanTests
    {
        /// <summary>
        /// Motors of the test device: 1000 steps per unit, speeds in steps/s.
        /// </summary>
        internal class Inputs : ISmoothWavelengthCalculatorInputs
        {
            public Inputs(double maxVelocity)
            {
                PhysicalMotorParameters = Enumerable.Range(0, 3).ToDictionary(i => i, i => new PhysicalMotorParameters(1, maxVelocity, 1000));
            }

            public Dictionary<int, PhysicalMotorParameters> PhysicalMotorParameters { get; }

            public int ConvertPositionToStepsIfInUnits(int motorIndex, MotorPositionCalculationResult pos) => pos.ConvertPositionToStepsIfInUnits(x => x * 1000);

            public string GetMotorNameFromIndex(int index) => "Motor " + index;
        }

        private static List<WavelengthCalculationResult> Scan(SmoothWavelengthSetterParams p)
        {
            var conf = MintTestData.Optical;
            // The step is (1300 − 1200)/100 = 1 nm, so i = 0..100 yields 1200, 1201, … 1300.
            return Enumerable.Range(0, 101).Select(i => p.StartWavelength + i * (p.EndWavelength - p.StartWavelength) / 100)
                .Select(wl => GrandTopasLogic.CalculateEverythingNoSeparation(conf, MintTestData.NoNames, p.Interaction, wl)).ToList();
        }

        /// <summary>
        /// Params builds a new object on every read, so changing atMaxSpeed leaves the other uses
        /// unchanged.
        /// </summary>
        private static SmoothWavelengthSetterParams Params => new SmoothWavelengthSetterParams { Interaction = "SIG", StartWavelength = 1200, EndWavelength = 1300, NanometersPerSeconds = 10 };

        [Fact]
        public void ScanIsPlannedSegmentBySegmentAndPacedByTheMotorThatMovesMost()
        {
            var calculator = new SmoothWavelengthCalculator(new Inputs(10000));

            var plan = calculator.CalculateMovementData(Params, Scan(Params));

            Assert.True(plan.IsSucces, plan.ErrorMessage);
            Assert.Equal(100, plan.MotorSpeeds.Count);
            Assert.Equal(101, plan.CalculationResults.Count);
            Assert.Equal(0, plan.MasterMotorIndex);
            // Motor 0 goes from 30 to 25 over 450 nm, which is −5/450 units per nm. At 10 nm/s and
            // 1000 steps per unit that is about −111 steps/s. Each 1 nm segment lasts 0.1 s.
            Assert.InRange(plan.MotorSpeeds[50][0].TargetSpeed, -120, -100);
            Assert.Equal(0.1, plan.MotorSpeeds[50][0].TimeSpent, 2);
        }

        [Fact]
        public void TooFastForAMotorFailsAndTheMaximalSpeedIsFound()
        {
            // A limit of 50 steps/s is below the roughly 111 steps/s that motor 0 needs, so the
            // plan fails and names it. The maximum works out near 50/11.1 ≈ 4.5 nm/s.
            var calculator = new SmoothWavelengthCalculator(new Inputs(50));

            var plan = calculator.CalculateMovementData(Params, Scan(Params));
            var maxSpeed = calculator.CalculateMaxPossibleSpeed(Params, Scan);

            var atMaxSpeed = Params;
            atMaxSpeed.NanometersPerSeconds = maxSpeed.Item2;

            Assert.False(plan.IsSucces);
            Assert.Contains("Motor 0", plan.ErrorMessage);
            Assert.InRange(maxSpeed.Item2, 1, 10);
            Assert.True(calculator.CalculateMovementData(atMaxSpeed, Scan(atMaxSpeed)).IsSucces);
        }
    }
}
