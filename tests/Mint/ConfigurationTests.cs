/*
 * Checks the configuration layer on small fixtures: command-line parsing, reading hardware JSON
 * into the motor class of its hardware, version migration, the sanity checkers for motors, optical
 * and separation setups, and the configuration-set manager. Most tests deserialize MotorsJson or a
 * MintTestData fixture with Newtonsoft.Json, change one field, and check that the consumer reacts
 * to just that change. MotorsJson is deserialized anew in each test and Motors builds a fresh list
 * on every read, so edits in one test do not reach another.
 */
using System.Collections.Generic;
using System.Linq;
using Mint.Configuration;
using Mint.OpticalSystem;
using Mint.Services;
using Newtonsoft.Json;
using Utils;
using Xunit;

namespace Mint.Tests.Mint
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Motors.json of an Eth board with two motors, written by version 1.145.
        /// </summary>
        private const string MotorsJson = @"{""Version"":""1.145.0.0"",""HardwareType"":""Eth_V0"",""MotorBoards"":[{""Index"":0,""Address"":""127.0.0.1""}],""Motors"":[
            {""Index"":0,""Title"":""Crystal"",""UnitName"":""deg"",""HardwareType"":""Eth_V0"",""MotorBoardIndex"":0,""Socket"":""M1"",""Factor"":1000,""MinimalVelocity"":10,""MaximalVelocity"":1000,""Acceleration"":100,""MaximalPosition"":100000,""ReverseDirection"":true,""St_Slp"":7},
            {""Index"":1,""Title"":""Delay"",""UnitName"":""mm"",""HardwareType"":""Eth_V0"",""MotorBoardIndex"":0,""Socket"":""M2"",""Factor"":1000,""MinimalVelocity"":10,""MaximalVelocity"":1000,""Acceleration"":100,""MaximalPosition"":100000}]}";

        /// <summary>
        /// Three motors, indices 0 to 2, each with Factor 1 and MaximalPosition 1000; the getter
        /// builds a new list on every read, so a checker that changes it cannot affect the next
        /// call.
        /// </summary>
        private static List<MotorData> Motors => Enumerable.Range(0, 3).Select(i => new MotorData { Index = i, Title = "M" + i, Factor = 1, MaximalPosition = 1000 }).ToList();

        [Fact]
        public void ConfigurationFolderOptionCarriesItsPath()
        {
            // A flag followed by an option that takes a value checks that the path is bound to
            // ConfigurationFolder and not left as a stray argument.
            var parsed = CommandLine.Parser.Default.ParseArguments<CommandLineParameters>(new[] { "--autostart", "--ConfigurationFolder", "/tmp/conf" });

            // A parse error would yield NotParsed instead of Parsed, so the test fails here before
            // any value is read.
            var parameters = Assert.IsType<CommandLine.Parsed<CommandLineParameters>>(parsed).Value;
            Assert.True(parameters.AutoStart);
            Assert.Equal("/tmp/conf", parameters.ConfigurationFolder);
        }

        [Fact]
        public void MotorsAreReadBackIntoTheClassOfTheirHardware()
        {
            // The JSON round trip of DeepCloneUsingJsonSerialization checks that the Eth-specific
            // motor class, and with it St_Slp, survives serialization and not only the first read.
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(MotorsJson).DeepCloneUsingJsonSerialization();

            var crystal = Assert.IsType<EthV0MotorConfiguration>(conf.GetMotorConfiguration(0));
            Assert.Equal(7u, crystal.St_Slp);
            Assert.Equal(MotorBoardSocket.M2, conf.GetMotorConfiguration(1).Socket);
            // Only indices 0 and 1 exist, so an unknown index gives null instead of throwing.
            Assert.Null(conf.GetMotorConfiguration(5));
        }

        [Fact]
        public void MigrationTo1147SwapsSwitchesOfReversedEthMotorsOnlyFrom1145()
        {
            var old = JsonConvert.DeserializeObject<HardwareConfiguration>(MotorsJson);

            // Migrate returns a pair: Item1 tells whether anything changed, Item2 is the migrated
            // configuration. This result is taken before the version and motor 1 are changed
            // below.
            var migrated = new HardwareConfigurationMigrator().Migrate(old);
            old.Version = "1.100.0.0";
            old.Motors[1].SwapSwitches = true;
            var fromOlder = new HardwareConfigurationMigrator().Migrate(old).Item2;

            Assert.True(migrated.Item1);
            Assert.Equal("1.147.0.0", migrated.Item2.Version);
            // Only motor 0 has ReverseDirection true in MotorsJson, so starting from 1.145 only
            // its switches end up swapped.
            Assert.Equal(new[] { true, false }, migrated.Item2.Motors.Select(x => x.SwapSwitches));
            Assert.Equal(new[] { false, false }, fromOlder.Motors.Select(x => x.SwapSwitches));
            // A configuration already at 1.147 needs no migration step, so the changed flag is
            // false.
            Assert.False(new HardwareConfigurationMigrator().Migrate(migrated.Item2).Item1);
        }

        [Fact]
        public void MotorCheckerFindsAMotorOnABoardThatIsNotThere()
        {
            var conf = JsonConvert.DeserializeObject<HardwareConfiguration>(MotorsJson);
            // A sane configuration yields an empty string, not null.
            Assert.Equal("", new MotorConfigurationChecker().CheckSanity(conf));

            // MotorsJson defines only board 0, so index 3 points at no board.
            conf.Motors[1].MotorBoardIndex = 3;

            Assert.Contains("MotorBoardIndex that does not match any of the boards", new MotorConfigurationChecker().CheckSanity(conf));
        }

        [Fact]
        public void ConfigurationSetsAreAddedClonedActivatedRemovedAndSavedOnEveryChange()
        {
            // LoadManager is given this list, and each save the manager makes is expected to land
            // in it as JSON, newest last.
            var saved = new List<string>();
            var manager = MintTestData.LoadManager(saved);

            // Cloning g1 yields a new GUID and a name with the -copy suffix; the clone is not
            // active until SetActiveConfiguration is called.
            var cloneGuid = manager.AddNewConfigurationByCloningExisting("g1");
            Assert.True(manager.SetActiveConfiguration(cloneGuid));
            Assert.Equal("Default-copy", manager.ActiveConfiguration.Name);
            var hash = manager.ActiveConfigurationHash;
            manager.ActiveConfiguration.OpticalDevices[1].Title = "SHG";
            // The hash follows edits deep inside the active set, here the title of one device.
            Assert.NotEqual(hash, manager.ActiveConfigurationHash);
            Assert.True(manager.RemoveConfiguration(cloneGuid));
            // Removing the active set makes g1 active again.
            Assert.Equal("g1", manager.ActiveConfigurationGUID);

            var reloaded = JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(saved.Last());
            Assert.Equal(new[] { "g1" }, reloaded.GetConfigurations().Select(x => x.GUID));
            // One of the stored snapshots carries the new title, so the edit itself was saved
            // before the removal.
            Assert.Contains(saved, x => x.Contains("\"SHG\""));
        }

        [Fact]
        public void RemovingAnInactiveSetIsSaved()
        {
            var saved = new List<string>();
            var manager = MintTestData.LoadManager(saved);
            var cloneGuid = manager.AddNewConfigurationByCloningExisting("g1");

            // Removing a set that was never activated must still cause a save, which the last
            // snapshot shows.
            Assert.True(manager.RemoveConfiguration(cloneGuid));
            var reloaded = JsonConvert.DeserializeObject<ConfigurationManager<OpticalDevicesConfiguration>>(saved.Last());
            Assert.Equal(new[] { "g1" }, reloaded.GetConfigurations().Select(x => x.GUID));
        }

        [Fact]
        public void OpticalCheckerPassesTheDeviceAndWarnsOfAShortCurve()
        {
            var conf = MintTestData.Optical;
            Assert.Empty(new OpticalConfigurationChecker().CheckSanity(conf, Motors));

            // Moving one point of the second curve of the first interaction to 1500 is expected to
            // yield one non-critical item whose path names the device, the interaction and the
            // motor.
            conf.OpticalDevices[0].Interactions[0].MotorPositionCurves[1].Points[1].Input = 1500;
            var items = new OpticalConfigurationChecker().CheckSanity(conf, Motors);

            var item = Assert.Single(items);
            Assert.False(item.IsCritical);
            Assert.Equal("OPA=>SIG=>Motor 1", item.JoinedLogicalPath);
        }

        [Fact]
        public void SeparationCheckerFindsTwoDevicesWithOneIndex()
        {
            var conf = new SeparationDevicesConfiguration();
            conf.SeparationDevices.Add(new SeparationDevice { Index = 1, Title = "Prism" });
            Assert.Empty(new SeparationConfigurationChecker().CheckSanity(conf, Motors, new List<string>()));

            // A second device reusing index 1 must be reported, while the single device above
            // passes with an empty list of names.
            conf.SeparationDevices.Add(new SeparationDevice { Index = 1, Title = "Filter" });

            Assert.Contains(new SeparationConfigurationChecker().CheckSanity(conf, Motors, new List<string>()), x => x.Description.Contains("same index 1"));
        }
    }
}
