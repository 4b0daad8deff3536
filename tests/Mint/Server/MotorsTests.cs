/*
 * Exercises motor, saved position and preset routes over HTTP on the shared server, reading
 * results back through GET routes and the server's own objects. Tests that change a motor setting
 * read every value they need, put the setting back and only then assert, so a failed assertion
 * does not leave the shared server altered. Moves are waited for by polling, which gives up after
 * the default 5 s and leaves the check to the assertion after it.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Mint.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mint.Tests.Mint.MintTestData;

namespace Mint.Tests.Mint.Server
{
    /// <summary>
    /// Motors, saved motor positions and output presets over HTTP on the started server (Demo motors:
    /// 0 Crystal, 1 Delay; 100 steps a unit). DELETE bodies arrive null under Mono's WCF, so the
    /// deletes go through the service classes over the server's own data.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class MotorsTests
    {
        private readonly ServerFixture Fixture;

        public MotorsTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// Answers come back as raw text, so scalar values such as "true" or "1234" are compared as
        /// strings.
        /// </summary>
        private string Get(string path)
        {
            using (var client = new WebClient())
                return client.DownloadString(Fixture.Url(path));
        }

        private string Send(string method, string path, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(Fixture.Url(path), method, body);
            }
        }

        private HttpStatusCode Refused(string method, string path, string body)
        {
            var e = Assert.Throws<WebException>(() => Send(method, path, body));
            return ((HttpWebResponse)e.Response).StatusCode;
        }

        /// <summary>
        /// Parses with the invariant culture so a decimal point reads the same on any locale.
        /// </summary>
        private double Number(string path) => double.Parse(Get(path), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Polls until the actual position in units equals the target exactly; e.g. 20 units at 100
        /// steps a unit is 2000 steps.
        /// </summary>
        private void MoveAndWait(int motor, double units)
        {
            Send("PUT", "Motors/TargetPositionInUnits?id=" + motor, units.ToString(System.Globalization.CultureInfo.InvariantCulture));
            WaitUntil(() => Number("Motors/ActualPositionInUnits?id=" + motor) == units);
        }

        [Fact]
        public void Motors_MoveStopAndHome_RefusedWhileHoming()
        {
            // While motor 1 homes, a new target must be ignored, so the target read after the
            // write still equals the homing target.
            Send("POST", "Motors/Home?id=1", "{}");
            Assert.Equal("true", Get("Motors/IsHoming?id=1"));
            var homingTarget = Get("Motors/TargetPosition?id=1");
            Send("PUT", "Motors/TargetPosition?id=1", "5000");
            Assert.Equal(homingTarget, Get("Motors/TargetPosition?id=1"));

            // Starting at 20 units, i.e. 2000 steps, the move to 4000 steps covers 2000 steps at
            // the lowered velocity.
            MoveAndWait(0, 20);
            Send("PUT", "Motors/MaximalVelocity?id=0", "50");   // ~570 steps/s
            Send("PUT", "Motors/TargetPosition?id=0", "4000");
            WaitUntil(() => Number("Motors/ActualPosition?id=0") > 2000);
            Send("POST", "Motors/Stop?id=0", "{}");
            // Gives the stop time to take effect before the position is read.
            Thread.Sleep(100);
            var stoppedAt = Number("Motors/ActualPosition?id=0");
            Send("PUT", "Motors/MaximalVelocity?id=0", "4000");

            // Stopped mid-move, the motor lies strictly between start and target, and its target
            // is reset to where it stopped.
            Assert.InRange(stoppedAt, 2001, 3999);
            Assert.Equal(stoppedAt, Number("Motors/TargetPosition?id=0"));
            WaitUntil(() => Get("Motors/IsHoming?id=1") == "false");
            var homing = JObject.Parse(Get("Motors/LastHomingProcedureResult?id=1"));
            Assert.True((bool)homing["IsSuccessful"]);
            // Motor 7 does not exist, so homing it answers NotFound.
            Assert.Equal(HttpStatusCode.NotFound, Refused("POST", "Motors/Home?id=7", "{}"));
        }

        [Fact]
        public void Motors_SettingsReadBack_FrozenMotorRefusesMoves()
        {
            Send("PUT", "Motors/Acceleration?id=0", "3000");
            Send("PUT", "Motors/Current?id=0", "80");
            Send("PUT", "Motors/Factor?id=0", "200");
            Send("PUT", "Motors/IsFrozen?id=0", "true");
            var target = Get("Motors/TargetPosition?id=0");
            // Picks a target other than the current one so a move would show; being frozen, the
            // motor must keep its old target.
            Send("PUT", "Motors/TargetPosition?id=0", target == "1000" ? "1500" : "1000");

            var motor = JObject.Parse(Get("Motors/"))["Motors"][0];
            var units = Number("Motors/ActualPositionInUnits?id=0");
            var steps = Number("Motors/ActualPosition?id=0");
            var current = Get("Motors/Current?id=0");
            Send("PUT", "Motors/IsFrozen?id=0", "false");
            Send("PUT", "Motors/Factor?id=0", "100");
            Send("PUT", "Motors/Current?id=0", "100");
            Send("PUT", "Motors/Acceleration?id=0", "4000");

            Assert.Equal(3000, (int)motor["Acceleration"]);
            Assert.Equal("80", current);
            Assert.Equal(200, (double)motor["Factor"]);
            Assert.True((bool)motor["IsFrozen"]);
            Assert.Equal(target, Get("Motors/TargetPosition?id=0"));
            // With factor 200, units are steps divided by 200, e.g. 3000 steps read as 15 units.
            Assert.Equal(steps / 200, units);
        }

        [Fact]
        public void Motors_NamedPositions_ForbiddenRangeHoldsShutter_SuperUnits()
        {
            // The named position is in steps, so 1234 is compared with ActualPosition, not the
            // units route.
            Send("POST", "Motors/NamedPositions?id=0", "{\"Name\":\"Park\",\"ShortName\":\"P\",\"Position\":1234}");
            var park = JArray.Parse(Get("Motors/NamedPositions?id=0")).Single(p => (string)p["Name"] == "Park");
            Send("PUT", "Motors/TargetPosition?id=0", (string)park["Position"]);
            WaitUntil(() => Get("Motors/ActualPosition?id=0") == "1234");
            Assert.Equal("1234", Get("Motors/ActualPosition?id=0"));
            // Deleted through the motors service over the server itself; the GET after it must no
            // longer list Park.
            new MotorsService(ServerFixture.Server, ServerFixture.Server.ShutterInterlock, ServerFixture.Server).DeleteNamedMotorPosition(0, "Park");
            Assert.DoesNotContain("Park", Get("Motors/NamedPositions?id=0"));

            const string held = "Motor 0 (Crystal) is in forbidden range.";
            Send("PUT", "Motors/ForbiddenRanges?id=0", "[{\"IsEnabled\":true,\"From\":40,\"To\":45}]");
            // 42 units lies inside the enabled range of 40 to 45, so the interlock must report
            // motor 0; at 30 the message must be gone.
            MoveAndWait(0, 42);
            Assert.Contains(held, Get("ShutterInterlock/State"));
            MoveAndWait(0, 30);
            Assert.DoesNotContain(held, Get("ShutterInterlock/State"));
            Send("PUT", "Motors/ForbiddenRanges?id=0", "[]");

            // With 2*x+1, 25 units read as 2 * 25 + 1 = 51 super units, and a target of 41 super
            // units gives (41 - 1) / 2 = 20 units.
            Send("PUT", "Motors/SuperUnitsCalculator?id=0", "{\"Expression\":\"2*x+1\",\"ParserType\":0,\"UnitName\":\"ps\",\"ValidUnitsRange\":{\"From\":-1e300,\"To\":1e300}}");
            MoveAndWait(0, 25);
            var superUnits = Number("Motors/TargetPositionInSuperUnits?id=0");
            Send("PUT", "Motors/TargetPositionInSuperUnits?id=0", "41");
            var units = Number("Motors/TargetPositionInUnits?id=0");
            Send("PUT", "Motors/SuperUnitsCalculator?id=0", "{\"Expression\":\"x\",\"ParserType\":0,\"UnitName\":\"\",\"ValidUnitsRange\":{\"From\":-1e300,\"To\":1e300}}");

            Assert.Equal(51, superUnits);
            Assert.Equal(20, units);
        }

        [Fact]
        public void SavedPositions_SaveListMoveBackDelete_RefusesNoName()
        {
            // The answer is the new GUID as a JSON string; the trimmed form is looked up in the
            // list, the quoted form is sent back as the body of MoveMotorsToPosition.
            var saved = Send("POST", "SavedPositions/SaveCurrent", "{\"Name\":\"here\",\"Folder\":\"\"}");
            var guid = saved.Trim('"');
            var steps = Get("Motors/ActualPosition?id=0");
            var entry = JArray.Parse(Get("SavedPositions/Positions")).Single(p => (string)p["GUID"] == guid);
            Assert.Equal("Default", (string)entry["Folder"]);
            // Saved positions map motor index to steps, compared as text with ActualPosition; an
            // empty folder is stored as Default.
            Assert.Equal(steps, (string)entry["MotorPositions"].Single(p => (int)p["Key"] == 0)["Value"]);

            // Moves to 6000 steps, or 6500 if already there, and waits until the motor stops
            // elsewhere so the move back is visible.
            Send("PUT", "Motors/TargetPosition?id=0", steps == "6000" ? "6500" : "6000");
            WaitUntil(() => Get("Motors/IsMoving?id=0") == "false" && Get("Motors/ActualPosition?id=0") != steps);
            Send("PUT", "SavedPositions/MoveMotorsToPosition", saved);
            WaitUntil(() => Get("Motors/ActualPosition?id=0") == steps);

            Assert.Equal(steps, Get("Motors/ActualPosition?id=0"));
            // A name of only a space is refused with BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Refused("POST", "SavedPositions/SaveCurrent", "{\"Name\":\" \"}"));
            new SavedMotorPositionsService(ServerFixture.Server.SavedMotorPositions, null, null, null, null).DeleteSavedPosition(guid);
            Assert.DoesNotContain(guid, Get("SavedPositions/Positions"));
        }

        [Fact]
        public void Presets_SaveRenameApplyDelete_RefusesUnknown()
        {
            var server = ServerFixture.Server;
            Send("PUT", "Optical/WavelengthControl/Output", "{\"Interaction\":\"SIG\",\"Wavelength\":1300}");
            WaitUntil(() => !server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);
            // Motor 0 is set off the curve, so the preset saved next holds the difference from the
            // curve as an offset.
            MoveAndWait(0, 28.5);   // the curve gives 28.33 deg at 1300 nm

            var saved = Send("POST", "Optical/Presets/SaveCurrent", "\"first\"");
            var guid = saved.Trim('"');
            Send("POST", "Optical/Presets/Name", "{\"GUID\":" + saved + ",\"Name\":\"renamed\"}");
            Send("PUT", "Optical/WavelengthControl/Output", "{\"Interaction\":\"SIG\",\"Wavelength\":1500}");
            WaitUntil(() => !server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);
            // Bare NaN is replaced by null before parsing, so such values read as null.
            var applied = JObject.Parse(Send("PUT", "Optical/Presets/Output", saved).Replace("NaN", "null"));
            WaitUntil(() => !server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);

            Assert.True((bool)applied["IsSuccess"], (string)applied["ErrorMessage"]);
            var preset = JArray.Parse(Get("Optical/Presets/Presets")).Single(p => (string)p["GUID"] == guid);
            Assert.Equal("renamed", (string)preset["Name"]);
            // The offset is 28.5 - 28.33, i.e. 0.17 after rounding to two places.
            Assert.Equal(0.17, Math.Round((double)preset["MotorOffsets"].Single(p => (int)p["Key"] == 0)["Value"], 2));
            // Applying the preset after the change to 1500 nm must bring back 1300 nm and motor 0
            // at 28.5 units.
            Assert.Equal(1300, server.WlControl.OutputSnapshot.Wavelength);
            Assert.Equal(28.5, Number("Motors/TargetPositionInUnits?id=0"));
            // An unknown preset is answered with IsSuccess false rather than an error status,
            // while renaming one answers NotFound.
            Assert.False((bool)JObject.Parse(Send("PUT", "Optical/Presets/Output", "\"none\"").Replace("NaN", "null"))["IsSuccess"]);
            Assert.Equal(HttpStatusCode.NotFound, Refused("POST", "Optical/Presets/Name", "{\"GUID\":\"none\",\"Name\":\"x\"}"));
            new PresetsService(server.WlControl, server.Presets, server).Delete(guid);
            Assert.DoesNotContain(guid, Get("Optical/Presets/Presets"));
        }
    }
}
