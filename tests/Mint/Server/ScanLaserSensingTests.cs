/*
 * Runs the smooth wavelength scan, laser control, sensing, a Carbide laser host on loopback and
 * the periodic motor mover against the shared server over HTTP. Tests that need light wrap their
 * checks in WithBeam, which sets SIG to 1300 nm, opens the shutter and enables the laser output,
 * and afterwards turns power feedback off, closes the shutter, disables the output and returns
 * motor 1 to its 1300 nm place. Where a test changes the laser setup or the motor mover, a finally
 * block restores it so later tests start from the same state. Waits here allow 9 s.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using BasicLaserInterface;
using CarbideLaser;
using EvmeVia.Hardware.Carbide.RestAPI;
using Mint.Configuration;
using Mint.Laser;
using Mint.Services;
using Mint.Tests.Carbide;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mint.Tests.Mint.Server
{
    /// <summary>
    /// Smooth scan, laser control, sensing (Demo meter and power feedback from the shipped
    /// Sensing.json) and the motor mover tool over HTTP on the started program.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class ScanLaserSensingTests
    {
        private readonly ServerFixture Fixture;

        public ScanLaserSensingTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// An empty answer comes back as null; otherwise bare NaN is replaced by null before
        /// parsing so such values read as null.
        /// </summary>
        private JToken Call(string service, string method = "GET", string body = null)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                var text = method == "GET" ? client.DownloadString(Fixture.Url(service)) : client.UploadString(Fixture.Url(service), method, body);
                return text.Length == 0 ? null : JToken.Parse(text.Replace("NaN", "null"));
            }
        }

        private static void WaitUntil(Func<bool> done) => MintTestData.WaitUntil(done, 9000);

        /// <summary>
        /// Reads the units position from the full motor list rather than a per motor route.
        /// </summary>
        private double Position(int motor) => (double)Call("Motors/")["Motors"][motor]["ActualPositionInUnits"];

        /// <summary>
        /// The body always scans SIG from 1300 to 1320 nm; more is pasted before the closing brace,
        /// so it must start with a comma, as in the refused case below.
        /// </summary>
        private JToken Scan(int repeats, double speed = 200, string more = "") => Call("Optical/SmoothWavelengthSetter/MoveFromAToB", "PUT",
            "{\"Interaction\":\"SIG\",\"StartWavelength\":1300,\"EndWavelength\":1320,\"NanometersPerSeconds\":" + speed + ",\"Repeats\":" + repeats + more + "}");

        /// <summary>
        /// The rate includes start and stop, so the tests check it against wide ranges around the
        /// asked speed.
        /// </summary>
        private double Pace() => (double)Call("Optical/SmoothWavelengthSetter/Status")["NanometersPerSecondIncludingStartStop"];

        private bool ScanRunning() => (bool)Call("Optical/SmoothWavelengthSetter/Status")["IsRunning"];

        /// <summary>
        /// Opens the shutter with the laser output on (power readings count only then), runs the
        /// action and closes both again.
        /// </summary>
        private void WithBeam(Action action)
        {
            Call("Optical/WavelengthControl/Output", "PUT", "{\"Interaction\":\"SIG\",\"Wavelength\":1300}");
            // The shutter opens only once the output is set (slow on the first setting after a restart).
            WaitUntil(() => !ServerFixture.Server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);
            Call("ShutterInterlock/OpenShutter", "PUT", "{}");
            Call("LaserControl/EnableOutput", "POST", "{}");
            try
            {
                action();
            }
            finally
            {
                Call("Sensing/PowerFeedbacks/IsFeedbackEnabled?id=0", "PUT", "false");
                Call("ShutterInterlock/CloseShutter", "PUT", "{}");
                Call("LaserControl/DisableOutput", "POST", "{}");
                // 2.17 is motor 1 at SIG 1300 nm, 2 + 0.5 * 150 / 450 = 2.167, so a motor stepped
                // by the mover tests returns there.
                Call("Motors/TargetPositionInUnits?id=1", "PUT", "2.17");
            }
        }

        [Fact]
        public void SmoothScan_MovesDemoMotorsFromAToBAtTheAskedPace_StopsOnStartOrEndOrAtOnce_RefusesWithoutErrorAllowed()
        {
            // The maximal smooth speed over the 20 nm span must lie between 200 and 400 nm/s, so
            // the 200 nm/s scans below fit under it.
            var max = Call("Optical/SmoothWavelengthSetter/CalculateMaxPossibleSpeedForSmoothMovement", "PUT", "{\"Interaction\":\"SIG\",\"StartWavelength\":1300,\"EndWavelength\":1320}");
            Assert.True((bool)max["IsSuccess"]);
            Assert.InRange((double)max["MaxSpeed"], 200, 400);

            Assert.True((bool)Scan(1)["IsSuccess"]);
            // Waits both for the run to end and for motor 0 to reach its 1320 nm value.
            WaitUntil(() => !ScanRunning() && Position(0) == 28.11);
            // SIG 1320 nm: motor 0 at 30 - 5 * 170 / 450 deg, motor 1 at 2 + 0.5 * 170 / 450 mm.
            Assert.Equal(28.11, Position(0));
            Assert.Equal(2.19, Position(1));
            Assert.InRange(Pace(), 100, 250);

            Assert.True((bool)Scan(40)["IsSuccess"]);
            // With 40 repeats the scan is still running; stopping on the start leaves SIG at 1300
            // nm, so motor 0 at 28.33 and motor 1 at 2.17.
            Call("Optical/SmoothWavelengthSetter/StopScanOnStartingPosition", "PUT", "{}");
            WaitUntil(() => !ScanRunning() && Position(0) == 28.33);
            Assert.Equal(28.33, Position(0));
            Assert.Equal(2.17, Position(1));

            Scan(40);
            Call("Optical/SmoothWavelengthSetter/StopScanOnEndpoint", "PUT", "{}");
            WaitUntil(() => !ScanRunning());
            // Stopping on an endpoint may finish at either end of the span, so both wavelengths
            // are accepted.
            Assert.Contains((double)Call("Optical/WavelengthControl/Output")["Wavelength"], new[] { 1300.0, 1320.0 });
            Scan(40);
            Call("Optical/SmoothWavelengthSetter/StopScanImmediately", "PUT", "{}");
            WaitUntil(() => !ScanRunning());
            // Stopping at once drops all remaining repeats.
            Assert.Equal(0, (int)Call("Optical/SmoothWavelengthSetter/Status")["RepeatsLeft"]);

            // At 20 nm/s motor 0 moves less than a step in some segments; their planned time still counts.
            Assert.True((bool)Scan(1, 20)["IsSuccess"]);
            WaitUntil(() => !ScanRunning() && Position(0) == 28.11);
            // At a tenth of the speed the pace range is a tenth of the one above, give or take.
            Assert.InRange(Pace(), 10, 25);

            // The Delay motor has 50 steps over the whole curve: too coarse to follow with no position or timing error allowed.
            var refused = Scan(1, 40, ",\"MaxMotorPositionError\":0,\"MaxSpeedError\":0");
            // The refusal names the Delay motor in its message.
            Assert.False((bool)refused["IsSuccess"]);
            Assert.Contains("Delay", (string)refused["ErrorMessage"]);
        }

        [Fact]
        public void SmoothScan_SameStartAndEnd_AnswersAndLeavesTheSetterFree()
        {
            var e = Assert.Throws<WebException>(() => Call("Optical/SmoothWavelengthSetter/MoveFromAToB", "PUT",
                "{\"Interaction\":\"SIG\",\"StartWavelength\":1300,\"EndWavelength\":1300,\"NanometersPerSeconds\":200,\"Repeats\":1}"));
            // Equal start and end fail with InternalServerError; the next scan must still be
            // accepted and finish, showing the failed call left the setter free.
            Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)e.Response).StatusCode);
            Assert.True((bool)Scan(1)["IsSuccess"]);
            WaitUntil(() => !ScanRunning());
        }

        [Fact]
        public void Laser_FakeLaserRunsPresetsOutputAndStandby()
        {
            // The Fake laser offers these two presets in this order.
            Assert.Equal(new[] { "OPA preset", "OPA preset #2" }, Call("LaserControl/Presets").Select(p => (string)p["Name"]));
            Call("LaserControl/ExecutePreset", "POST", "0");
            // Right after executing preset 0 the laser reports Housekeeping, and later
            // Operational.
            Assert.Equal((int)LaserStatus.Housekeeping, (int)Call("LaserControl/State")["ActualStatus"]);
            WaitUntil(() => (int)Call("LaserControl/State")["ActualStatus"] == (int)LaserStatus.Operational);

            Call("LaserControl/EnableOutput", "POST", "{}");
            Assert.True((bool)Call("LaserControl/State")["IsOutputEnabled"]);
            Call("LaserControl/DisableOutput", "POST", "{}");
            Call("LaserControl/Standby", "POST", "{}");

            var state = Call("LaserControl/State");
            Assert.False((bool)state["IsOutputEnabled"]);
            // After Standby the output is off and the status is GoingToStandby.
            Assert.Equal((int)LaserStatus.GoingToStandby, (int)state["ActualStatus"]);
        }

        /// <summary>
        /// The Demo server keeps the Fake laser whatever LaserControl.json names, so the Carbide
        /// stand-in is reached by the program's probe and setup routes, and driven by the control
        /// class the program makes for a Carbide configuration.
        /// </summary>
        [Fact]
        public void Laser_CarbideFoundAndSetUpOnLoopback_DrivenByTheProgramsControl()
        {
            // The LaserControl settings file, read to check what SetupLaser stored.
            var file = Path.Combine(ApplicationFolders.SettingsFolder, ConfigurationFileNames.LaserControl);
            var address = URLHelper.CarbideSubAPIAddress(IPAddress.Loopback);
            // Hosts a CarbideDevice on the loopback Carbide sub-API address; the finally block
            // closes it.
            var host = CarbideLaserHost.Start(new CarbideDevice(), typeof(ICarbideDevice), address);
            try
            {
                // A freshly opened host can be slow to answer its first request, longer than the probe waits.
                WaitUntil(() => { try { new WebClient().DownloadString(address + "Basic"); return true; } catch (WebException) { return false; } });
                var found = Call("LaserControl/FindLasersByIP", "PUT", "\"127.0.0.1\"");
                Assert.Equal((int)LaserControllerType.Carbide, (int)found.Single()["Type"]);

                // SetupLaser must store Type 2 in the file as given.
                Call("LaserControl/SetupLaser", "PUT", "{\"Type\":2,\"Address\":\"127.0.0.1\"}");
                Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(file))["Type"]);

                // Its commands are those of CarbideControlTests, wrapped as for the Fake laser above.
                var laser = new CommonLaserControl(LaserControllerType.Carbide);
                // Connects to the loopback host with a 3 s timeout and reads the presets the
                // hosted device offers.
                Assert.True(laser.Start("127.0.0.1", TimeSpan.FromSeconds(3)).Result);
                Assert.Equal(new[] { "Orpheus-F pump", "200 kHz" }, laser.GetPresets().Select(p => p.Name));
                laser.Dispose();
            }
            finally
            {
                host.Close();
                // Sets Type 3 with an empty address back, which the file must hold after the test.
                Call("LaserControl/SetupLaser", "PUT", "{\"Type\":3,\"Address\":\"\"}");
            }
            Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(file))["Type"]);
        }

        [Fact]
        public void Sensing_DemoMeterReadsWithBeamOnly_PowerFeedbackTakesSetpointAndLocks()
        {
            // No ambient sensors are set up in the Demo sensing.
            Assert.Empty(Call("Sensing/AmbientSensors/State")["Sensors"]);
            WithBeam(() =>
            {
                // The Demo meter is hinted 0.23 W and reports mW, with 1 % noise.
                WaitUntil(() => (bool)Call("Sensing/PowerMeters/State")["Meters"][0]["LastMeasured"]["IsValid"]);
                var meter = Call("Sensing/PowerMeters/State")["Meters"][0];
                Assert.Equal("Demo meter", (string)meter["Name"]);
                Assert.InRange((double)meter["LastMeasured"]["Value"], 227, 233);

                // Setpoint 200 with feedback enabled must read back as the setpoint of an active
                // feedback.
                Call("Sensing/PowerFeedbacks/Setpoint?id=0", "PUT", "200");
                Call("Sensing/PowerFeedbacks/IsFeedbackEnabled?id=0", "PUT", "true");
                var feedback = Call("Sensing/PowerFeedbacks/State")["Feedbacks"][0];
                Assert.Equal(200, (double)feedback["Setpoint"]);
                Assert.True((bool)feedback["IsActive"]);

                Call("Sensing/PowerFeedbacks/IsFeedbackEnabled?id=0", "PUT", "false");
                // With feedback disabled, LockToCurrent takes the current reading as setpoint,
                // moving it from 200 to about 230, and the feedback reads active again.
                Call("Sensing/PowerFeedbacks/LockToCurrent?id=0", "PUT", "{}");
                WaitUntil(() => (double)Call("Sensing/PowerFeedbacks/State")["Feedbacks"][0]["Setpoint"] != 200);
                feedback = Call("Sensing/PowerFeedbacks/State")["Feedbacks"][0];
                Assert.InRange((double)feedback["Setpoint"], 227, 233);
                Assert.True((bool)feedback["IsActive"]);
            });
            // Once the shutter is closed and the output off, the meter reading turns invalid.
            WaitUntil(() => !(bool)Call("Sensing/PowerMeters/State")["Meters"][0]["LastMeasured"]["IsValid"]);
            Assert.False((bool)Call("Sensing/PowerMeters/State")["Meters"][0]["LastMeasured"]["IsValid"]);
            // Feedback 5 does not exist, so setting its setpoint answers NotFound.
            var e = Assert.Throws<WebException>(() => Call("Sensing/PowerFeedbacks/Setpoint?id=5", "PUT", "1"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void MoveMotorSometimes_StepsTheMotorWhileTheBeamIsOn()
        {
            // MoveEveryNHours of 0.0001 h makes motor 1 step well within the wait while the beam
            // is on.
            Call("Tools/MoveMotorSometimes/Config", "PUT", "{\"Motors\":[{\"Index\":1,\"IsEnabled\":true,\"StepsToMove\":3,\"MoveEveryNHours\":0.0001,\"ForbiddenRanges\":[]}]}");
            try
            {
                Assert.Equal(3, (int)Call("Tools/MoveMotorSometimes/Config")["Motors"].Single()["StepsToMove"]);
                WithBeam(() =>
                {
                    var start = (int)Call("Motors/")["Motors"][1]["TargetPosition"];
                    // Every 0.36 s with the beam on, 3 steps on.
                    WaitUntil(() => (int)Call("Motors/")["Motors"][1]["TargetPosition"] != start);
                    // Each move is exactly StepsToMove, 3 steps, in either direction.
                    Assert.Equal(3, Math.Abs((int)Call("Motors/")["Motors"][1]["TargetPosition"] - start));
                    Assert.True((bool)Call("Tools/MoveMotorSometimes/State")["Motors"].Single()["IsEnabled"]);
                });
            }
            finally
            {
                // An empty list removes the motor from the tool, which the State check after it
                // confirms.
                Call("Tools/MoveMotorSometimes/Config", "PUT", "{\"Motors\":[]}");
            }
            Assert.Empty(Call("Tools/MoveMotorSometimes/State")["Motors"]);
        }

        [Fact]
        public void MoveMotorSometimes_StepLongerThanTheMotorRange_StopsAtTheEnd()
        {
            // 20000 steps is more than the Delay motor's whole range.
            Call("Tools/MoveMotorSometimes/Config", "PUT", "{\"Motors\":[{\"Index\":1,\"IsEnabled\":true,\"StepsToMove\":20000,\"MoveEveryNHours\":0.0001,\"ForbiddenRanges\":[]}]}");
            try
            {
                WithBeam(() =>
                {
                    var start = (int)Call("Motors/")["Motors"][1]["TargetPosition"];
                    // The Delay motor's range is 0 to 10000 steps.
                    WaitUntil(() => (int)Call("Motors/")["Motors"][1]["TargetPosition"] != start);
                    // The target ends on one end of the range rather than beyond it.
                    Assert.Contains((int)Call("Motors/")["Motors"][1]["TargetPosition"], new[] { 0, 10000 });
                });
            }
            finally
            {
                Call("Tools/MoveMotorSometimes/Config", "PUT", "{\"Motors\":[]}");
            }
        }
    }
}
