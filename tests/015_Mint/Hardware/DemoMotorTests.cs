using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Demo;
using Newtonsoft.Json;
using Xunit;

namespace Mint.Tests.Mint
{
    public class DemoMotorTests
    {
        private static bool WaitFor(Func<bool> condition, int ms = 3000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < ms)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        [Fact]
        public void DemoBoardMovesStopsAndHomesMotorThroughController()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(@"{""HardwareType"":""Demo"",""MotorBoards"":[{""Index"":0,""Address"":""demo""}],
                ""Motors"":[{""Index"":0,""Title"":""M0"",""HardwareType"":""Demo"",""MotorBoardIndex"":0,""Factor"":100,""MinimalVelocity"":10,""MaximalVelocity"":100,""Acceleration"":100,""MaximalPosition"":100000}]}");
            using (var board = new DemoMotorBoardService(conf, new Dictionary<int, int> { { 0, 1000 } }))
            using (var motor = new MotorController(0, board, conf.GetMotorConfiguration))
            {
                Assert.True(board.Connect());
                Assert.True(WaitFor(() => motor.IsAvailable && motor.ActualPosition == 1000));

                // 1144 steps/s: 20.00 units (2000 steps) is reached in about a second.
                motor.TargetPositionInUnits = 20;
                Assert.True(WaitFor(() => motor.ActualPosition == 2000));
                Assert.Equal(20, motor.ActualPositionInUnits, 6);

                motor.TargetPosition = 90000;
                Assert.True(WaitFor(() => motor.ActualPosition > 2200));
                motor.StopMoving();
                int stoppedAt = motor.ActualPosition;
                Thread.Sleep(200);
                Assert.InRange(motor.ActualPosition, stoppedAt, stoppedAt + 300);
                Assert.Equal(motor.ActualPosition, board.GetMotorTargetPosition(0));
                Assert.True(motor.ActualPosition < 10000);

                motor.StartHoming();
                Assert.True(WaitFor(() => motor.IsHoming));
                motor.TargetPosition = 50000;
                Assert.NotEqual(50000, motor.TargetPosition);
                motor.StopHoming();
                Assert.True(WaitFor(() => !motor.IsHoming && motor.LastHomingResult != null));
                Assert.False(motor.LastHomingResult.IsSuccess);
            }
        }
    }
}
