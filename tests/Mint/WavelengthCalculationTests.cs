/*
 * Checks GrandTopasLogic calculations on the MintTestData optical configuration. It covers motor
 * positions and stage wavelengths for a second-stage output, a wavelength no interaction reaches,
 * and the background offset. It also covers signal-idler conversion through the pump, how
 * interactions are expanded and matched, curve interpolation with inversion, and motor super-unit
 * formulas.
 */
using System.Collections.Generic;
using System.Linq;
using Mint.OpticalSystem;
using Xunit;

namespace Mint.Tests.Mint
{
    public class WavelengthCalculationTests
    {
        [Fact]
        public void SecondStageOutputGivesEveryMotorAndTheWavelengthsOfEachStage()
        {
            // SH-SIG at 700 nm needs a 1400 nm signal. On the SIG curve that puts motor 0 at 30 −
            // 5 × 250/450 = 27.2222 and motor 1 at 2.0 + 0.5 × 250/450 = 2.2778. The idler is
            // 1/(1/800 − 1/1400) = 1866.67 nm.
            var result = GrandTopasLogic.CalculateEverything(MintTestData.Optical, new SeparationDevicesConfiguration(), MintTestData.NoNames, "SH-SIG", 700);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(45.5556 + 0.5, result.MotorPositions[2].Position, 3);
            Assert.Equal(27.2222, result.MotorPositions[0].Position, 3);
            Assert.Equal(2.2778, result.MotorPositions[1].Position, 3);
            Assert.Equal(1400, result.OpticalDeviceOutputs[0], 2);
            Assert.Equal(800, result.PumpWavelength, 2);
            Assert.Equal(1400, result.SignalWavelength, 2);
            Assert.Equal(1866.67, result.IdlerWavelength, 1);
        }

        [Fact]
        public void WavelengthNoInteractionReachesFails()
        {
            // 2000 nm lies outside the SIG range, so the result fails and marks the interaction as
            // unable to give that output.
            var result = GrandTopasLogic.CalculateEverything(MintTestData.Optical, new SeparationDevicesConfiguration(), MintTestData.NoNames, "SIG", 2000);

            Assert.False(result.IsSuccess);
            Assert.Contains("SIG does not exist", result.ErrorMessage);
            Assert.False(result.IsInteractionAbleToProvideOutput);
        }

        [Fact]
        public void BackgroundMeasurementMovesTheBackgroundMotorByItsOffset()
        {
            var result = GrandTopasLogic.CalculateEverythingForBackground(MintTestData.Optical, new SeparationDevicesConfiguration(), MintTestData.NoNames, "SH-SIG", 700);

            Assert.True(result.IsForBackgroundMeasurement);
            // The background calculation adds 3 more to motor 2 than the normal result.
            Assert.Equal(45.5556 + 0.5 + 3, result.MotorPositions[2].Position, 3);
        }

        [Fact]
        public void SignalAndIdlerConvertThroughThePump()
        {
            var conf = MintTestData.Optical;

            // Each list entry is nullable. The 3000 nm signal gives no idler value here.
            var idlers = GrandTopasLogic.ConvertSignalWavelengthsToIdler(conf, "SIG", new List<double> { 1400, 3000 });
            var signals = GrandTopasLogic.ConvertIdlerWavelengthsToSignal(conf, "IDL", new List<double> { 1866.6667 });

            Assert.Equal(1866.67, idlers[0].Value, 1);
            Assert.Null(idlers[1]);
            Assert.Equal(1400, signals[0].Value, 1);
        }

        [Fact]
        public void InteractionsExpandWithTheRangeTheStagesBelowCanReach()
        {
            var conf = MintTestData.Optical;

            var expanded = GrandTopasLogic.CalculateAllExpandedInteractions(conf.AllInteractions);
            var possible = GrandTopasLogic.CalculateAvailableInteractions(conf, MintTestData.NoNames, 1500, InteractionSH.Any).Select(x => x.Interaction).ToList();

            Assert.Equal(new[] { "SIG", "IDL", "SH-SIG" }, expanded.Select(x => x.Type));
            // The SH-SIG range of 575-800 nm is half of the 1150-1600 nm signal range below it.
            Assert.Equal(575, expanded[2].OutputRange.From, 3);
            Assert.Equal(800, expanded[2].OutputRange.To, 3);
            Assert.Equal(new[] { "SIG" }, possible);
            // The "*-SIG" pattern lets the search pick SH-SIG for 700 nm, which plain SIG cannot
            // reach.
            Assert.Equal("SH-SIG", GrandTopasLogic.FindBestInteraction(conf, MintTestData.NoNames, 700, "*-SIG", false));
            Assert.True(InteractionSH.DoesExpandedInteractionMatch("#-SIG", "SH-SIG"));
            Assert.Equal("NON-SIG", InteractionSH.ShrinkOrExtendForSpecificDevice("SIG", 1));
        }

        [Theory]
        [InlineData(CurveFunction.Linear, 15, 150, 25)]
        [InlineData(CurveFunction.None, 15, 100, double.NaN)]
        [InlineData(CurveFunction.Spline, 25, 250, 25)]
        public void CurveInterpolatesByTheRightHandPointsFunctionAndInverts(CurveFunction function, double input, double output, double inputOf250)
        {
            // With Linear, input 15 lies halfway between the points for 10 and 20 and gives 150.
            // With None it stays at the left point's 100. The function of the right-hand point
            // governs each segment. The NaN row skips the inverse check.
            var points = new[] { new CurvePoint(100, 10, CurveFunction.Linear), new CurvePoint(200, 20, function), new CurvePoint(300, 30, function) };

            Assert.Equal(output, CurvePointHelpers.CalculateOutputAtSpecificWavelength(input, points), 6);
            if (!double.IsNaN(inputOf250))
            {
                Assert.Equal(inputOf250, CurvePointHelpers.CalculateWavelengthAtSpecificOutput(250, points), 2);
            }
        }

        [Fact]
        public void SuperUnitsFollowTheFormulaBothWays()
        {
            var units = new Abstractions.MotorSuperUnits { Expression = "2*x^2+1" };

            // 2 × 3² + 1 = 19. The inverse search within 0 to 10 returns 3. An unbalanced bracket
            // makes the formula give NaN and sets ExpressionHasError.
            Assert.Equal(19, units.CalculatePositionInSuperUnits(3), 9);
            Assert.Equal(3, units.CalculatePositionInUnits(19, 0, 10), 3);
            units.Expression = "2*(x";
            Assert.True(double.IsNaN(units.CalculatePositionInSuperUnits(3)));
            Assert.True(units.ExpressionHasError);
        }
    }
}
