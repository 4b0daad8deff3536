using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace Mint.Tests.Mint
{
    public class ShutterInterlockTests
    {
        /// <summary>
        /// The controller learns the shutter state from the demo board, which reports every 50 ms.
        /// </summary>
        private static bool IsOpenAfterBoardReport(ShutterInterlockController shutter, bool expected)
        {
            var watch = Stopwatch.StartNew();
            while (shutter.IsShutterOpen != expected && watch.Elapsed < TimeSpan.FromSeconds(2))
                Thread.Sleep(20);
            Thread.Sleep(120);
            return shutter.IsShutterOpen;
        }

        [Fact]
        public void ForbiddenRangeClosesTheOpenShutterUntilTheMotorLeavesIt()
        {
            using (var rig = new DemoRig())
            {
                var shutter = rig.ShutterInterlock;
                shutter.IsShutterOpen = true;
                Assert.True(IsOpenAfterBoardReport(shutter, true));

                shutter.CloseShutterUntilNotice("Motor 0 (M0) is in forbidden range.", CloseShutterReason.MotorForbiddenRange, 0);
                shutter.IsShutterOpen = true;

                Assert.False(IsOpenAfterBoardReport(shutter, false));
                Assert.True(shutter.IsShutterClosedUntilNotice);

                shutter.EndCloseShutterUntilNotice("Motor 0 (M0) is in forbidden range.");

                Assert.True(IsOpenAfterBoardReport(shutter, true));
                Assert.False(shutter.IsShutterClosedUntilNotice);
            }
        }

        [Fact]
        public void ShutterStaysClosedUntilEveryReasonHasEnded()
        {
            using (var rig = new DemoRig())
            {
                var shutter = rig.ShutterInterlock;
                shutter.IsShutterOpen = true;
                shutter.CloseShutterUntilNotice("in range", CloseShutterReason.MotorForbiddenRange, 0);
                shutter.CloseShutterUntilNotice("homing", CloseShutterReason.MotorHoming, 1);

                shutter.EndCloseShutterUntilNotice("in range");
                Assert.False(IsOpenAfterBoardReport(shutter, false));

                shutter.EndCloseShutterUntilNotice("homing");
                Assert.True(IsOpenAfterBoardReport(shutter, true));
            }
        }
    }
}
