using System.Collections.Generic;
using System.Diagnostics;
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

        /// <summary>
        /// Read in a busy loop, as the smooth scan reads it, the motor still moves at its speed:
        /// 100 board units are about 1144 steps/s.
        /// </summary>
        [Fact]
        public void PolledMotorMovesAtItsSpeed()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(MintTestData.OneDemoMotorJson);
            using (var board = new DemoMotorBoardService(conf, new Dictionary<int, int> { { 0, 1000 } }))
            {
                Assert.True(board.Connect());
                var watch = Stopwatch.StartNew();
                board.SetMotorTargetPosition(0, 50000);
                while (watch.ElapsedMilliseconds < 300)
                {
                    board.GetMotorActualPosition(0);
                }
                Assert.InRange(board.GetMotorActualPosition(0) - 1000, 0.8 * 1144 * watch.Elapsed.TotalSeconds, 1.2 * 1144 * watch.Elapsed.TotalSeconds);
            }
        }
    }
}
