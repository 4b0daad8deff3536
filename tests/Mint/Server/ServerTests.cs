/*
 * Runs against the shared Mint server from the collection fixture, talking to it over REST only.
 * One test sets a wavelength on the optical output and checks where the Demo motors end up, then
 * checks that an out-of-range wavelength is refused. The other test stops the server, reads the
 * saved output from the settings folder, and starts the same instance again. Because every test in
 * the collection uses this one server, the restart must succeed so that later tests find it
 * running.
 */
using System;
using System.IO;
using System.Net;
using Mint.Configuration;
using Mint.ServiceClients;
using Mint.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mint.Tests.Mint.MintTestData;

namespace Mint.Tests.Mint.Server
{
    [Collection(ServerCollection.Name)]
    public class ServerTests
    {
        private readonly ServerFixture Fixture;

        public ServerTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// Sends the interaction and wavelength as a JSON PUT and parses the reply. Any "NaN" text
        /// is turned into null before parsing, so those fields come back as null tokens.
        /// </summary>
        private static JObject PutOutput(string url, double wavelength)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(url, "PUT", "{\"Interaction\":\"SIG\",\"Wavelength\":" + wavelength + "}").Replace("NaN", "null"));
            }
        }

        [Fact]
        public void Wavelength_MovesDemoMotorsToCurvePositions_RefusesOutOfRange()
        {
            var motors = new MotorsServiceRestSharpClient(Fixture.Url("Motors"));
            var output = Fixture.Url("Optical/WavelengthControl/Output");

            var result = PutOutput(output, 1300);

            Assert.True((bool)result["IsSuccess"], (string)result["ErrorMessage"]);
            // SIG 1150-1600 nm: motor 0 from 30 to 25 deg, motor 1 from 2.0 to 2.5 mm.
            WaitUntil(() => motors.GetActualPositionInUnits(0) == 28.33 && motors.GetActualPositionInUnits(1) == 2.17);
            // At 1300 nm the fraction of the 1150-1600 range is 150/450 = 1/3. That gives 30 - 5/3
            // ≈ 28.33 deg for motor 0 and 2.0 + 0.5/3 ≈ 2.17 mm for motor 1.
            Assert.Equal(28.33, motors.GetActualPositionInUnits(0));
            Assert.Equal(2.17, motors.GetActualPositionInUnits(1));

            // 2000 nm is outside the SIG range. The reply must fail and name the value, and the
            // output snapshot must still hold the earlier 1300 nm.
            var refused = PutOutput(output, 2000);

            Assert.False((bool)refused["IsSuccess"]);
            Assert.Contains("2000", (string)refused["ErrorMessage"]);
            Assert.Equal(1300, ServerFixture.Server.WlControl.OutputSnapshot.Wavelength);
            // A motor index the Demo server does not have answers 404. WebClient raises that as a
            // WebException that carries the HTTP response.
            var e = Assert.Throws<WebException>(() => new WebClient().DownloadString(Fixture.Url("Motors/TargetPositionInUnits?id=7")));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void Server_StopsWithStateSaved_StartsAgainWithIt()
        {
            var server = ServerFixture.Server;
            var motors = new MotorsServiceRestSharpClient(Fixture.Url("Motors"));
            Assert.True(server.StartupOk);
            PutOutput(Fixture.Url("Optical/WavelengthControl/Output"), 1450);
            // Waits for the move to end so that the position read next is the settled one the
            // restart should restore.
            WaitUntil(() => !server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);
            var position = motors.GetActualPosition(0);

            server.StopAll(true);

            // StopAll(true) clears StartupOk and writes the actual output file, which must hold
            // the 1450 nm just set.
            Assert.False(server.StartupOk);
            var saved = JObject.Parse(File.ReadAllText(Path.Combine(ApplicationFolders.SettingsFolder, ConfigurationFileNames.ActualOutput)));
            Assert.Equal(1450, (double)saved["Wavelength"]);

            Assert.True(server.MainAsNewTask().Wait(TimeSpan.FromSeconds(30)));

            Assert.True(server.StartupOk);
            // A position read after the restart that matches the one read before the stop shows
            // that the saved state was applied again.
            Assert.Equal(position, new MotorsServiceRestSharpClient(Fixture.Url("Motors")).GetActualPosition(0));
        }
    }
}
