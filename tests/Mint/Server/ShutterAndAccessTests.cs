/*
 * Drives the shutter interlock, shutter open-hours and authentication REST services of the shared
 * server through plain WebClient calls. Send turns an HTTP error reply into its status code so
 * that refusals can be asserted, and Get parses a reply body as JSON. The access test rewrites the
 * access-control file and restarts the server so the file is read again. It then fakes interlock
 * changes by pushing values into a non-public subject of the hardware helper. Its finally block
 * puts the file back and restarts once more if loopback lacks access, so the other tests in the
 * collection can still act.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using Mint.Hardware;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mint.Tests.Mint.MintTestData;

namespace Mint.Tests.Mint.Server
{
    [Collection(ServerCollection.Name)]
    public class ShutterAndAccessTests
    {
        private readonly ServerFixture Fixture;

        public ShutterAndAccessTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// Returns OK when the upload succeeds and otherwise the reply's status code. A
        /// WebException with no HTTP response, such as a failed connection, is not caught and fails
        /// the test.
        /// </summary>
        internal static HttpStatusCode Send(string url, string method, string body = "{}")
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    client.UploadString(url, method, body);
                    return HttpStatusCode.OK;
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    return response.StatusCode;
                }
            }
        }

        internal static JToken Get(string url)
        {
            using (var client = new WebClient())
                return JToken.Parse(client.DownloadString(url));
        }

        /// <summary>
        /// Picks the entry with the given Index from the Shutters array of the interlock state.
        /// Single throws if no entry or more than one matches.
        /// </summary>
        private JToken Shutter(int index) => Get(Fixture.Url("ShutterInterlock/State"))["Shutters"].Single(s => (int)s["Index"] == index);

        [Fact]
        public void Shutter_OpensCloses_HeldClosedUntilNotice_SharedKeyOpensIndexedShutter()
        {
            var url = Fixture.Url("ShutterInterlock/");
            Assert.False((bool)Get(url + "IsInterlockOpen"));

            Send(url + "OpenShutter", "PUT");
            Assert.True((bool)Get(url + "IsShutterOpen"));

            // While a close-until-notice under key "test" is active, an open request leaves the
            // shutter shut and the state reports a temporary safety close. Ending the notice with
            // the same key brings the shutter back open with no further open request.
            Send(url + "StartCloseShutterUntilNotice", "PUT", "\"test\"");
            Send(url + "OpenShutter", "PUT");
            Assert.False((bool)Get(url + "IsShutterOpen"));
            Assert.True((bool)Get(url + "State")["IsShutterTemporarilyClosedDueSafetyReasons"]);
            Send(url + "EndCloseShutterUntilNotice", "PUT", "\"test\"");
            Assert.True((bool)Get(url + "IsShutterOpen"));

            Send(url + "CloseShutter", "PUT");
            Assert.False((bool)Get(url + "IsShutterOpen"));

            // Demo shutters 0-3, 10-13, 20-23: a key opens one until it is cleared; others are unknown.
            Send(url + "SetSharedShutterKey", "PUT", "{\"Index\":2,\"Key\":\"test\"}");
            Assert.True((bool)Shutter(2)["IsShutterOpen"]);
            Send(url + "ClearSharedShutterKey", "PUT", "{\"Index\":2,\"Key\":\"test\"}");
            Assert.False((bool)Shutter(2)["IsShutterOpen"]);
            // Index 7 is not one of the Demo shutters, so setting a key for it answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(url + "SetSharedShutterKey", "PUT", "{\"Index\":7,\"Key\":\"test\"}"));
        }

        [Fact]
        public void OpenHours_CountWhileShutterOpen_ResetToZero()
        {
            var hours = Fixture.Url("ShutterInfo/OpenHours");
            var before = (double)Get(hours)["TotalOpenHours"];

            Send(Fixture.Url("ShutterInterlock/OpenShutter"), "PUT");
            // One second open should add about 1/3600 hour. The asserted range of 0.9/3600 to
            // 2.0/3600 leaves room for timing slack.
            Thread.Sleep(1000);
            Send(Fixture.Url("ShutterInterlock/CloseShutter"), "PUT");
            // Polls because the total may update only after the close request has returned.
            WaitUntil(() => (double)Get(hours)["TotalOpenHours"] > before);

            Assert.InRange((double)Get(hours)["TotalOpenHours"] - before, 0.9 / 3600, 2.0 / 3600);
            Send(Fixture.Url("ShutterInfo/ResetHours"), "POST");
            Assert.Equal(0, (double)Get(hours)["TotalOpenHours"]);
        }

        /// <summary>
        /// The access list is read from its file at start: without 127.0.0.1 this caller may read
        /// but not act, until ten interlock changes (the Demo interlock's hardware reports) let it in.
        /// </summary>
        [Fact]
        public void Access_UnlistedCallerRefused_InterlockPressesGrantAccess()
        {
            var file = Path.Combine(ApplicationFolders.SettingsFolder, Configuration.ConfigurationFileNames.AccessControl);
            var original = File.ReadAllText(file);
            Func<string, string> auth = operation => Fixture.Url("Authentication/" + operation);
            try
            {
                // With the override off and both lists empty, no caller is allowed, this loopback
                // caller included.
                File.WriteAllText(file, "{\"OverrideAllowAll\":false,\"AllowedIPs\":[],\"AllowedPcNames\":[]}");
                Restart();

                // Read-only calls still answer, reporting no access and an empty user list, while
                // an action is refused with 403.
                Assert.False((bool)Get(auth("CallerHasAccess")));
                Assert.Empty(Get(auth("UsersWithAccessRights")));
                Assert.Equal(HttpStatusCode.Forbidden, Send(Fixture.Url("ShutterInterlock/CloseShutter"), "PUT"));

                Send(auth("StartAuthenticationByInterlock"), "POST");
                WaitUntil(() => (bool)Get(auth("AuthenticationStatus"))["IsAuthenticationInProgress"]);
                // Values pushed into this subject stand in for interlock changes reported by the
                // hardware. They are pushed only after the status shows authentication in
                // progress.
                var interlock = (Subject<bool>)typeof(ShutterInterlockHardwareHelperBase)
                    .GetField("InterlockStateChangeSub", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(((IShutterInterlockControllerInputs)ServerFixture.Server).ShutterHardware);
                for (int i = 0; i < 5; i++)
                {
                    interlock.OnNext(true);
                    interlock.OnNext(false);
                }
                WaitUntil(() => (bool)Get(auth("CallerHasAccess")));

                // Once granted, loopback is listed among the users, actions succeed, and the
                // address has been written into the access file.
                Assert.Contains(Get(auth("UsersWithAccessRights")), u => (string)u["IPAddress"] == "127.0.0.1");
                Assert.Equal(HttpStatusCode.OK, Send(Fixture.Url("ShutterInterlock/CloseShutter"), "PUT"));
                Assert.Contains("127.0.0.1", File.ReadAllText(file));
            }
            finally
            {
                File.WriteAllText(file, original);
                if (!ServerFixture.Server.IpFilter.AllAllowedIPs.Contains("127.0.0.1"))
                    Restart();
            }
        }

        /// <summary>
        /// Stops with state saved and starts the same instance again, requiring startup to finish
        /// within 30 seconds.
        /// </summary>
        private static void Restart()
        {
            ServerFixture.Server.StopAll(true);
            Assert.True(ServerFixture.Server.MainAsNewTask().Wait(TimeSpan.FromSeconds(30)));
        }
    }
}
