using System;
using System.Diagnostics;
using System.Threading;
using Mint.Services;
using Xunit;

namespace Mint.Tests.Mint
{
    public class WavelengthControlTests
    {
        [Fact]
        public void SettingAWavelengthDrivesTheDemoMotorsToItsPositions()
        {
            using (var rig = new DemoRig())
            using (var control = new WavelengthControl(OutputData.Undefined, rig))
            {
                var result = control.SetTargetWavelength(new WavelengthDataSingleInteraction { Wavelength = 1300, Interaction = "SIG" });

                Assert.True(result.IsSuccess, result.ErrorMessage);
                Assert.Equal(28.33, rig.Motors[0].TargetPositionInUnits, 2);
                Assert.Equal(2.17, rig.Motors[1].TargetPositionInUnits, 2);

                var watch = Stopwatch.StartNew();
                while (control.OutputSnapshot.IsWavelengthSettingInProgress && watch.Elapsed < TimeSpan.FromSeconds(8))
                    Thread.Sleep(50);

                var output = control.OutputSnapshot;
                Assert.False(output.IsWavelengthSettingInProgress);
                Assert.Equal(1300, output.Wavelength);
                Assert.Equal(2833, rig.Motors[0].ActualPosition);
                Assert.Equal(1.0, control.WavelengthSettingCompletionPart);
            }
        }
    }
}
