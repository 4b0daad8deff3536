using System.Collections.Generic;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Newtonsoft.Json;
using Xunit;

namespace Mint.Tests.Mint
{
    /// <summary>
    /// Moving, stopping and homing the demo motors run over HTTP in Server/MotorsTests; here, a
    /// homing stopped part way.
    /// </summary>
    public class DemoMotorTests
    {
        [Fact]
        public void StoppedHomingEndsUnsuccessfully()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(MintTestData.OneDemoMotorJson);
            using (var board = new DemoMotorBoardService(conf, new Dictionary<int, int> { { 0, 1000 } }))
            using (var motor = new MotorController(0, board, conf.GetMotorConfiguration))
            {
                Assert.True(board.Connect());
                Assert.True(MintTestData.WaitUntil(() => motor.IsAvailable && motor.ActualPosition == 1000));

                motor.StartHoming();
                Assert.True(MintTestData.WaitUntil(() => motor.IsHoming));
                motor.StopHoming();
                Assert.True(MintTestData.WaitUntil(() => !motor.IsHoming && motor.LastHomingResult != null));
                Assert.False(motor.LastHomingResult.IsSuccess);
            }
        }
    }
}
