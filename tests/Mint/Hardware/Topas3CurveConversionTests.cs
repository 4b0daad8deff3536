/*
 * Converts a small TOPAS3 curve file, written to a temporary file, into a single optical device
 * and checks the resulting interaction, motor indices, offset and points. The file is deleted in
 * the finally block, whether or not the conversion succeeds.
 */
using System.IO;
using System.Linq;
using Mint.Hardware.Topas3;
using Xunit;

namespace Mint.Tests.Mint
{
    public class Topas3CurveConversionTests
    {
        [Fact]
        public void Topas3CurveFileBecomesOpticalDevice()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "Stage=3\nMotors=0 1\n[Interaction NON-NON-NON-SIG]\nOffsets=0 0.5\n"
                    + "1300 800 10 3\n1350 810 12 4\n1340 805 11 3.5 ; not increasing: dropped\n1400 820 15 6\n");

                var device = Topas3ToTopas4ConfigurationConverter.ConvertSingleCurve(path);

                Assert.Equal(0, device.Index);
                var interaction = Assert.Single(device.Interactions);
                Assert.Equal("SIG", interaction.Type);
                // The motors listed as 0 and 1 in the file come out with indices 1 and 2, and the
                // second one takes the offset 0.5.
                Assert.Equal(new[] { 1, 2 }, interaction.MotorPositionCurves.Select(d => d.MotorIndex));
                Assert.Equal(0.5, interaction.MotorPositionCurves[1].Offset);
                // The row with 1340 comes after 1350, so it is dropped as not increasing. Each
                // remaining row contributes its first column as input and its fourth column as
                // this motor's output.
                Assert.Equal(new double[] { 3, 4, 6 }, interaction.MotorPositionCurves[1].Points.Select(d => d.Output));
                Assert.Equal(new double[] { 1300, 1350, 1400 }, interaction.MotorPositionCurves[1].Points.Select(d => d.Input));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
