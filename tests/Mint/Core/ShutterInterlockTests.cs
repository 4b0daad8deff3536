/*
 * Drives the demo shutter interlock through DemoRig to show that close-until-notice reasons stack
 * up. While any reason is active, a request to open is held back, and once the last reason ends
 * the shutter opens to match the request made earlier. The helper waits for the state the demo
 * board reports and then checks that the state stays put.
 */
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
            // The wait lasts at most 2 s. If it runs out, the helper still returns the state read
            // below, and the caller's assert reports that value.
            MintTestData.WaitUntil(() => shutter.IsShutterOpen == expected, 2000);
            // Waiting 120 ms covers at least two 50 ms board reports, so a state that is only
            // reached briefly and then flips back would be caught.
            Thread.Sleep(120);
            return shutter.IsShutterOpen;
        }

        [Fact]
        public void ShutterStaysClosedUntilEveryReasonHasEnded()
        {
            using (var rig = new DemoRig())
            {
                var shutter = rig.ShutterInterlock;
                shutter.IsShutterOpen = true;
                Assert.True(IsOpenAfterBoardReport(shutter, true));

                shutter.CloseShutterUntilNotice("in range", CloseShutterReason.MotorForbiddenRange, 0);
                shutter.CloseShutterUntilNotice("homing", CloseShutterReason.MotorHoming, 1);
                // A request to open while reasons are active is not carried out. It takes effect
                // only after the last reason has been ended.
                shutter.IsShutterOpen = true;
                Assert.False(IsOpenAfterBoardReport(shutter, false));

                shutter.EndCloseShutterUntilNotice("in range");
                Assert.False(IsOpenAfterBoardReport(shutter, false));
                Assert.True(shutter.IsShutterClosedUntilNotice);

                shutter.EndCloseShutterUntilNotice("homing");
                // No new open request is made here: the shutter reopens on the request from before
                // the reasons were set.
                Assert.True(IsOpenAfterBoardReport(shutter, true));
                Assert.False(shutter.IsShutterClosedUntilNotice);
            }
        }
    }
}
