/*
 * Drives the configuration routes through WebClient against the shared server and checks their
 * effect on the running program. Cloning, switching and overwriting optical sets show up in where
 * motor 0 lands at SIG 1300 nm. Sensing clones and separation images are checked by listing and
 * reading them back, and git restore points are compared and restored. Each test returns the
 * server to its starting set or removes what it made, because later tests in the collection share
 * the same server.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Mint.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mint.Tests.Mint.Server
{
    /// <summary>
    /// Configuration sets and their git history over HTTP on the started server. DELETE bodies arrive
    /// null and /CompareTwoCommits/A={a}&amp;B={b} answers 404 under Mono's WCF: those go through
    /// the service classes over the server's own data.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class ConfigurationTests
    {
        private readonly ServerFixture Fixture;

        public ConfigurationTests(ServerFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// GET goes through DownloadString and every other verb through UploadString with the body;
        /// a status other than success surfaces as a WebException.
        /// </summary>
        private string Send(string method, string path, string body, string type = "application/json")
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = type;
                return method == "GET" ? client.DownloadString(Fixture.Url(path)) : client.UploadString(Fixture.Url(path), method, body);
            }
        }

        /// <summary>
        /// Parsing and printing the answer unwraps a JSON string, so a quoted GUID comes back bare
        /// and can be wrapped in quotes again for the next request.
        /// </summary>
        private string Text(string method, string path, string body) => JToken.Parse(Send(method, path, body)).ToString();

        /// <summary>
        /// Expects the call to fail and returns the HTTP status of the error answer, e.g. NotFound
        /// for an unknown set.
        /// </summary>
        private HttpStatusCode Refused(string method, string path, string body)
        {
            var e = Assert.Throws<WebException>(() => Send(method, path, body));
            return ((HttpWebResponse)e.Response).StatusCode;
        }

        /// <summary>
        /// On the Demo curve from 30 deg at 1150 nm to 25 deg at 1600 nm, 1300 nm gives 30 - 5 *
        /// 150 / 450 = 28.33.
        /// </summary>
        private double MotorAt1300()
        {
            Send("PUT", "Optical/WavelengthControl/Output", "{\"Interaction\":\"SIG\",\"Wavelength\":1300}");
            MintTestData.WaitUntil(() => !ServerFixture.Server.WlControl.OutputSnapshot.IsWavelengthSettingInProgress);
            return double.Parse(Send("GET", "Motors/ActualPositionInUnits?id=0", null), System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void OpticalConfiguration_ClonedAndOverwritten_MovesMotorsElsewhere()
        {
            const string root = "Optical/OpticalConfiguration/";
            var original = Text("GET", root + "ActiveConfigurationGUID", null);
            var clone = Text("POST", root + "CloneConfiguration", "\"" + original + "\"");
            Send("POST", root + "SetActiveConfiguration", "\"" + clone + "\"");
            // The answer may start with a byte order mark, which JObject.Parse would reject, so it
            // is trimmed first.
            var conf = JObject.Parse(Send("POST", root + "GetActiveConfiguration", "{}").TrimStart('\uFEFF'));
            // Motor 0 curve over SIG 1150-1600 nm: 30-25 deg in the Demo set, 40-35 in the clone.
            foreach (var point in conf.SelectTokens("OpticalDevices[0].Interactions[0].MotorPositionCurves[0].Points[*]"))
                point["Output"] = (double)point["Output"] + 10;
            Send("PUT", root + "OverwriteActiveConfiguration", conf.ToString(), "application/octet-stream");

            Assert.Equal(clone, Text("GET", root + "ActiveConfigurationGUID", null));
            // Raising the curve by 10 moves the 1300 nm point to 38.33, which shows the motor
            // positions were recomputed from the overwritten clone while the original still gives
            // 28.33.
            Assert.Equal(38.33, MotorAt1300());

            Send("POST", root + "SetActiveConfiguration", "\"" + original + "\"");
            Assert.Equal(28.33, MotorAt1300());
            Assert.Equal(HttpStatusCode.NotFound, Refused("POST", root + "CloneConfiguration", "\"no such set\""));
            // Deletes the clone through the service object over the server's own configuration
            // data, so the GET on AvailableConfigurations that follows sees the removal.
            IConfigurationSystemService service = new OpticalConfigurationRESTService(ServerFixture.Server.FullOpticalConfigurationInfo, g => true);
            Assert.True(service.DeleteConfiguration(clone));
            Assert.DoesNotContain(clone, Send("GET", root + "AvailableConfigurations", null));
        }

        [Fact]
        public void SensingClone_KeepsOriginal_SeparationImages_UploadRenameDelete()
        {
            var sensing = ServerFixture.Server.FullSensingConfigurationInfo;
            var original = sensing.ActiveConfigurationGUID;
            // The clone must get a new GUID while the original stays listed; the clone is then
            // removed through the server's sensing data.
            var clone = Text("POST", "Sensing/General/CloneConfiguration", "\"" + original + "\"");
            Assert.NotEqual(original, clone);
            Assert.Contains(sensing.GetConfigurations(), c => c.GUID == original);
            Assert.True(sensing.RemoveConfiguration(clone));

            const string root = "Optical/SeparationConfiguration/";
            // Upload answers with the stored name as a JSON string, which is renamed to a known
            // name so it can be listed, read back and deleted, after which reading it answers
            // NotFound.
            var uploaded = (string)JToken.Parse(Send("PUT", root + "Image", "a picture", "application/octet-stream"));
            Send("POST", root + "RenameImage", "{\"OldName\":\"" + uploaded + "\",\"NewName\":\"conftest.png\"}");
            Assert.Contains("conftest.png", Send("GET", root + "Images", null));
            Assert.Equal("a picture", Send("GET", root + "Images/conftest.png", null));
            Send("DELETE", root + "Image/conftest.png", "");
            Assert.Equal(HttpStatusCode.NotFound, Refused("GET", root + "Images/conftest.png", null));
        }

        [Fact]
        public void History_RestorePointSingleFileCompareRestore()
        {
            var server = ServerFixture.Server;
            const string root = "ConfigurationSourceControl/";
            var before = Text("PUT", root + "CreateConfigurationRestorePoint", "\"before\"");
            Send("POST", "Optical/SeparationConfiguration/AddNewConfiguration", "{\"GUID\":\"conftest-set\",\"Name\":\"x\"}", "application/octet-stream");
            var after = Text("PUT", root + "CreateConfigurationRestorePoint", "\"after\"");

            var history = JObject.Parse(Send("GET", root + "GetAllCommitsHistory", null));
            // History lists the newest commit first, so the first two entries are after and then
            // before.
            Assert.Equal(new[] { after, before }, history["Entries"].Take(2).Select(e => (string)e["CommitSHA"]));
            var file = Send("POST", root + "GetSingeFile", "{\"File\":\"SeparationDevices.json\",\"CommitSha\":\"" + before + "\"}");
            Assert.DoesNotContain("conftest-set", file);
            var compared = new ConfigurationSourceControlService(server.ConfSourceControl).CompareTwoCommits(before, after);
            Assert.Contains("conftest-set", compared.Changes.Single(c => c.FileName == "SeparationDevices.json").Additions);
            Assert.Equal(HttpStatusCode.NotFound, Refused("GET", root + "GetFullCommitInfo/0123456789abcdef", null));

            var control = server.WlControl;
            // Restoring only SeparationDevices.json from before makes the program start again, so
            // the wait is for StartupOk together with a WlControl instance other than the old one,
            // for up to 10 s.
            Send("PUT", root + "RestoreConfigurationToCommit", "{\"CommitSha\":\"" + before + "\",\"FilesToRestore\":[\"SeparationDevices.json\"]}");
            MintTestData.WaitUntil(() => server.StartupOk && server.WlControl != control, 10000);
            Assert.True(server.StartupOk);
            Assert.DoesNotContain(server.FullSeparationConfigurationInfo.GetConfigurations(), c => c.GUID == "conftest-set");
        }
    }
}
