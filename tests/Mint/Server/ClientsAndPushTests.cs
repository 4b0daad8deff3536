/*
 * Tests for the public API twins, the state push, the web page, discovery and the client library,
 * all against one server shared through ServerFixture. Call sends each REST request: GET downloads
 * the text, and any other verb uploads a JSON body. Wavelength and motor changes finish in the
 * background, so tests poll with WaitUntil or WaitForOutput before they assert. The web socket and
 * page ports are taken as the REST port plus one and plus two.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Mint.ServiceClients;
using Mint.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mint.Tests.Mint.MintTestData;

namespace Mint.Tests.Mint.Server
{
    /// <summary>
    /// The public API twins, the state push, the web page, discovery and the client library, each
    /// against the started program on 127.0.0.1.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class ClientsAndPushTests
    {
        private readonly ServerFixture Fixture;

        public ClientsAndPushTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// The REST port, read back from the fixture's URL because the server may not have taken
        /// 8000.
        /// </summary>
        private int Port => new Uri(Fixture.Url("")).Port;

        private string Call(string method, string service, string json = null)
        {
            // A new WebClient per call, so the header set below never carries over to a later GET.
            using (var client = new WebClient())
            {
                if (method == "GET")
                    return client.DownloadString(Fixture.Url(service));
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // A missing body is sent as an empty string, because UploadString needs a non-null
                // string.
                return client.UploadString(Fixture.Url(service), method, json ?? "");
            }
        }

        /// <summary>
        /// Until the motors reach the output, the shutter stays closed and a motor moved meanwhile
        /// keeps the setting from ending.
        /// </summary>
        private void WaitForOutput()
        {
            // The result of WaitUntil is ignored, so after 5 s this returns even if a setting is
            // still running; later asserts then fail.
            WaitUntil(() => !(bool)JObject.Parse(Call("GET", "Optical/WavelengthControl/Output"))["IsWavelengthSettingInProgress"]);
        }

        [Fact]
        public void PublicApi_TwinsServeWavelengthMotorsShutterAuthenticationPositionsPresetsAndScan()
        {
            var result = JObject.Parse(Call("PUT", "PublicAPI/Optical/WavelengthControl/SetWavelength", "{\"Interaction\":\"SIG\",\"Wavelength\":1350}"));
            Assert.True((bool)result["IsSuccess"]);
            // The wavelength is read back right after the set, before the motors arrive, and is
            // expected as the bare text 1350.
            Assert.Equal("1350", Call("GET", "PublicAPI/Optical/WavelengthControl/Output/Wavelength"));
            WaitForOutput();

            Call("PUT", "PublicAPI/Motors/TargetPositionInUnits?id=1", "2.4");
            // Compares the response text, so the position must come back written exactly as "2.4".
            // The assert after it repeats the check so that a timeout fails the test.
            WaitUntil(() => Call("GET", "PublicAPI/Motors/ActualPositionInUnits?id=1") == "2.4");
            Assert.Equal("2.4", Call("GET", "PublicAPI/Motors/ActualPositionInUnits?id=1"));

            // An empty PUT body, as the shutter commands take none.
            Call("PUT", "PublicAPI/ShutterInterlock/OpenShutter");
            WaitUntil(() => Call("GET", "PublicAPI/ShutterInterlock/IsShutterOpen") == "true");
            Assert.Equal("true", Call("GET", "PublicAPI/ShutterInterlock/IsShutterOpen"));
            Call("PUT", "PublicAPI/ShutterInterlock/CloseShutter");
            // The close is read back without polling, so it must take effect before CloseShutter
            // returns.
            Assert.Equal("false", Call("GET", "PublicAPI/ShutterInterlock/IsShutterOpen"));

            Assert.Equal("true", Call("GET", "PublicAPI/Authentication/CallerHasAccess"));
            // Contains compares text, so the positions list must write the saved position in the
            // same JSON layout that JToken.ToString gives.
            var position = JToken.Parse(Call("POST", "PublicAPI/SavedMotorPositions/SaveCurrent", "{\"Name\":\"twin\"}")).ToString();
            Assert.Contains(position, Call("GET", "PublicAPI/SavedMotorPositions/Positions"));
            // The preset name goes as a JSON string, and the reply is posted back unchanged as the
            // preset to set.
            var preset = Call("POST", "PublicAPI/Optical/Presets/SaveCurrent", "\"twin\"");
            Assert.True((bool)JObject.Parse(Call("PUT", "PublicAPI/Optical/Presets/Output", preset))["IsPreset"]);
            WaitForOutput();
            Assert.False((bool)JObject.Parse(Call("GET", "PublicAPI/SmoothWavelengthSetter/Status"))["IsRunning"]);
        }

        [Fact]
        public void WebSocket_PushesShutterAndWavelengthChanges()
        {
            using (var socket = new ClientWebSocket())
            {
                // The push endpoint listens on the REST port plus one. The connect gets up to 5 s.
                socket.ConnectAsync(new Uri("ws://127.0.0.1:" + (Port + 1) + "/DEMO1/v0/StateChanged"), CancellationToken.None).Wait(5000);
                Call("PUT", "ShutterInterlock/OpenShutter");
                WaitUntil(() => Call("GET", "ShutterInterlock/IsShutterOpen") == "true");
                Call("PUT", "ShutterInterlock/CloseShutter");
                Call("PUT", "Optical/WavelengthControl/Output", "{\"Interaction\":\"SIG\",\"Wavelength\":1320}");

                // Merges the "Values" object of every message until a value under "202" has come
                // and the value under "100" is false. A missing "100" casts to null, which also
                // keeps the loop going.
                var values = new JObject();
                // One message can come in several frames, so each receive appends at offset length
                // until EndOfMessage.
                var buffer = new byte[1 << 20];
                while (values["202"] == null || (bool?)values["100"] != false)
                {
                    int length = 0;
                    WebSocketReceiveResult received;
                    do
                    {
                        var receiving = socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), CancellationToken.None);
                        Assert.True(receiving.Wait(5000), "no push");
                        received = receiving.Result;
                        length += received.Count;
                    }
                    while (!received.EndOfMessage);
                    // Later messages replace the values of earlier ones under the same keys.
                    values.Merge(JObject.Parse(Encoding.UTF8.GetString(buffer, 0, length))["Values"]);
                }
                WaitForOutput();
                // The last pushed "202" value must carry the wavelength that was set.
                Assert.Equal(1320, (double)values["202"]["Output"]["Wavelength"]);
            }
        }

        [Fact]
        public void WebPage_IsServedWithTheServersUrls()
        {
            using (var client = new WebClient())
            {
                // The page server is on the REST port plus two. With REST on 8000 the script must
                // contain RestUrl = "8000/DEMO1/v0/"; and WebSockUrl =
                // "8001/DEMO1/v0/StateChanged";.
                Assert.Contains("topas4.js", client.DownloadString("http://127.0.0.1:" + (Port + 2) + "/DEMO1/Main.html"));
                var js = client.DownloadString("http://127.0.0.1:" + (Port + 2) + "/DEMO1/assets/js/topas4.js");
                Assert.Contains("RestUrl = \"" + Port + "/DEMO1/v0/\";", js);
                Assert.Contains("WebSockUrl = \"" + (Port + 1) + "/DEMO1/v0/StateChanged\";", js);
            }
        }

        [Fact]
        public void Discovery_LocatesTheServerOnThisComputer()
        {
            // Discovery can find other devices, so the one whose REST port matches is picked;
            // Single fails on none or two.
            var found = MintServicesClientHelpers.LocateDevices().Single(d => d.RestPort == Port);

            Assert.Equal("DEMO1", found.SerialNumber);
            Assert.True(found.CallerHasAccessRights);
        }

        [Fact]
        public void ClientLibrary_SetsOutputAndMovesMotors()
        {
            var wavelength = new WavelengthServiceRestSharpClient(Fixture.Url("Optical/WavelengthControl"));
            var motors = new MotorsServiceRestSharpClient(Fixture.Url("Motors"));

            // In this test process the first call to the server the fixture started can still take
            // longer than the clients' 2 s timeout (the program's own start waits that out).
            Call("PUT", "Optical/WavelengthControl/Output", "{\"Interaction\":\"SIG\",\"Wavelength\":1440}");
            WaitForOutput();

            // The clients take the service roots from the fixture, so their calls reach the same
            // server.
            var result = wavelength.SetOutput(new WavelengthDataSingleInteraction { Interaction = "SIG", Wavelength = 1450 });

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(1450, wavelength.GetOutput().Wavelength);
            WaitForOutput();
            motors.SetTargetPositionInUnits(1, 2.2);
            WaitUntil(() => motors.GetActualPositionInUnits(1) == 2.2);
            // Steps and units of motor 1 are tied at 100 steps a unit, as the asserts below show:
            // 2.2 units read as 220 steps, and a target of 210 steps reads as 2.1 units.
            Assert.Equal(2.2, motors.GetActualPositionInUnits(1));

            var motor = new MotorClient(1, motors, () => "DEMO1", () => "Demo") { MaximalPosition = motors.GetMotorMaximalPosition(1) };
            // The client only shows the new positions after it is refreshed from the server's list
            // of often-changing properties.
            motor.UpdateFromRepresentationalState(motors.GetPropertiesThatChangeOften().Single(m => m.Index == 1));
            Assert.Equal(220, motor.ActualPosition);
            motor.TargetPosition = 210;
            WaitUntil(() => motors.GetActualPosition(1) == 210);
            motor.UpdateFromRepresentationalState(motors.GetPropertiesThatChangeOften().Single(m => m.Index == 1));
            Assert.Equal(2.1, motor.ActualPositionInUnits);

            // A freeze the server refuses (it has no motor 9) is not shown as done.
            var missing = new MotorClient(9, motors, () => "DEMO1", () => "Demo");
            Assert.Throws<InvalidOperationException>(() => missing.IsFrozen = true);
            Assert.False(missing.IsFrozen);
        }
    }
}
