using System.IO;
using System.Linq;
using PowerScanner.src.spec;
using Xunit;

namespace Mint.Tests.PowerScanner
{
    public class SpecificationCurvesTests
    {
        private const string Spec = @"{ ""Devices"": [ { ""FriendlyModelName"": ""DEMO"",
            ""PumpRepRateRange"": { ""Min"": 1, ""Max"": 200 }, ""PumpPowerRange"": { ""Min"": 1, ""Max"": 10 },
            ""Interactions"": [
                { ""Name"": ""S+I"", ""Wavelengths"": [1200, 1300], ""PartsOfPump"": [0.1, 0.2], ""PowerSpec"": { ""PartOfPump"": 0.05, ""SpecType"": ""Peak"" } },
                { ""Name"": ""SIG"", ""Wavelengths"": [1400], ""PartsOfPump"": [0.02] },
                { ""Name"": ""IDL"", ""Wavelengths"": [2000], ""PartsOfPump"": [0.01] } ] } ] }";

        [Fact]
        public void SpecCurvesComeFromTheLocalFileWithLowerBounds()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Spec);
            try
            {
                var curves = new SpecificationCurves { SpecUrl = "", LocalSpecFile = file };

                // 2 W at 100 kHz: 20 uJ, inside both pump ranges; the peak of 400 mW scaled to 5 % of 2000 mW.
                var data = curves.GetSpecCurves("demo", 2, 100);
                Assert.Equal(new[] { "S+I", "SIG", "IDL", "S+I (LOW_BOUND_HACK)" }, data.Interactions.Select(i => i.GivenName));
                Assert.Equal(new[] { 200.0, 400.0 }, data.Interactions[0].Points.Select(p => System.Math.Round(p.Power, 6)));
                Assert.Equal(new[] { 50.0, 100.0 }, data.Interactions[3].Points.Select(p => System.Math.Round(p.Power, 6)));

                // The names map joins SIG+IDL to S+I; IDL has no lower bound.
                var match = curves.FindMatchingInteractionSpec("SIG+IDL", "SIG+IDL", data);
                Assert.Same(data.Interactions[0], match.Item1);
                Assert.Same(data.Interactions[3], match.Item2);
                Assert.Empty(curves.FindMatchingInteractionSpec("IDL", "IDL", data).Item2.Points);
                // Without a given name the interaction itself is matched: SIG, not the IDL after it, whose names map to "".
                Assert.Same(data.Interactions[1], curves.FindMatchingInteractionSpec("SIG", "", data).Item1);

                // 2 W at 0.5 kHz is outside the repetition rate range.
                Assert.Empty(curves.GetSpecCurves("DEMO", 2, 0.5).Interactions);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
