/*
 * Reads and changes the device's general information and hardware configuration over HTTP on the
 * shared server. The nickname is changed, read back and put back; the configuration zip is opened
 * in memory to check for its settings files; a changed hardware configuration is applied, checked
 * after the program starts again, and replaced by the original.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Mint.Tests.Mint.MintTestData;
using static Mint.Tests.Mint.Server.ShutterAndAccessTests;

namespace Mint.Tests.Mint.Server
{
    [Collection(ServerCollection.Name)]
    public class GeneralInformationTests
    {
        private readonly ServerFixture Fixture;

        public GeneralInformationTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        private string Url(string operation) => Fixture.Url("GeneralInformation/" + operation);

        [Fact]
        public void GeneralInformation_NicknameSet_ConfigurationZipHoldsSettings()
        {
            // Kept so the nickname can be restored for later tests.
            var nickname = (string)Get(Url("GeneralInformation"))["Nickname"];

            Send(Url("Nickname"), "PUT", "\"Bench 7\"");

            var info = Get(Url("GeneralInformation"));
            Assert.Equal("Bench 7", (string)info["Nickname"]);
            Assert.Equal("DEMO1", (string)info["SerialNumber"]);
            // SerializeObject turns the old nickname into a quoted JSON string body.
            Send(Url("Nickname"), "PUT", JsonConvert.SerializeObject(nickname));
            using (var client = new WebClient())
            using (var zip = new ZipArchive(new MemoryStream(client.DownloadData(Url("WholeConfigurationAsZip")))))
            {
                // Backslashes become slashes so the names match whichever separator the archive
                // entries were written with.
                var names = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();
                Assert.Contains("Settings/Motors.json", names);
                Assert.Contains("Settings/General.json", names);
            }
        }

        /// <summary>
        /// A valid configuration is saved and the server restarts with it; an invalid one is
        /// refused with the checker's text.
        /// </summary>
        [Fact]
        public void HardwareConfiguration_SetRestartsServerWithIt_InvalidRefused()
        {
            var server = ServerFixture.Server;
            string original;
            using (var client = new WebClient())
                original = client.DownloadString(Url("GetHardwareConfiguration")).TrimStart('\uFEFF');
            var changed = JObject.Parse(original);
            changed["Motors"][1]["Title"] = "Delay B";

            // An empty JSON string answer means the configuration was accepted.
            Assert.Equal("\"\"", Put(Url("SetHardwareConfiguration"), changed.ToString(), "application/octet-stream"));
            // Waiting for StartupOk to drop first keeps the next wait from passing on the state
            // before the restart; the start then gets up to 30 s.
            WaitUntil(() => !server.StartupOk);
            WaitUntil(() => server.StartupOk, 30000);

            Assert.Equal("Delay B", (string)Get(Fixture.Url("Motors/"))["Motors"][1]["Title"]);
            // A body holding only a version fails the check, and the answer carries the checker's
            // text.
            Assert.Contains("Invalid", Put(Url("SetHardwareConfiguration_v2"), "{\"Version\":\"1.0\"}"));
            // Puts the original configuration back and waits through the same restart so later
            // tests see the original motor titles.
            Put(Url("SetHardwareConfiguration"), original, "application/octet-stream");
            WaitUntil(() => !server.StartupOk);
            WaitUntil(() => server.StartupOk, 30000);
        }

        private static string Put(string url, string body, string contentType = "application/json")
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadString(url, "PUT", body);
            }
        }
    }
}
