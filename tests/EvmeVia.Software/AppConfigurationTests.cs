/*
 * Tests the static AppConfiguration store, the loggers and SaveService, all of which write below
 * folders derived from CompanyName and AppName. The constructor points those at a fresh temp root,
 * resets the parameter list and the config file paths, and creates the folders; Dispose deletes
 * the whole root again. Parameters are set in memory and reach disk only through
 * SaveCurrentConfigurationToFile or SaveService.Save, and are read back through
 * InitializeConfigFile or Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvmeVia.Abstractions;
using EvmeVia.Software;
using Xunit;

namespace Mint.Tests.EvmeViaSoftware
{
    /// <summary>
    /// AppConfiguration is static and the loggers and SaveService write below its folders, so these
    /// tests share one class (run one after another), each in its own temp company folder.
    /// </summary>
    public class AppConfigurationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "software-tests-" + Guid.NewGuid().ToString("N"));

        public AppConfigurationTests()
        {
            // Under Mono CommonDocuments is "", so an absolute company name places every folder here.
            AppConfiguration.CompanyName = root;
            AppConfiguration.AppName = "Test";
            // Both paths are nulled before InitializeApplicationFolders, which fills them under
            // the new root; the factory-file test writes straight to FactoryDefaultConfigFile
            // afterwards.
            AppConfiguration.DefaultConfigFile = null;
            AppConfiguration.FactoryDefaultConfigFile = null;
            // The list is static, so a fresh one drops parameters left over from earlier tests.
            AppConfiguration.CurrentConfigurationAsList = new List<ConfigEntry>();
            AppConfiguration.InitializeApplicationFolders();
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private class RecordingLogger : ILogger
        {
            public List<string> Messages { get; } = new List<string>();
            public void LogEvent(string message) { Messages.Add(message); }
        }

        public class Nested
        {
            [SavedParameter] public double Gain { get; set; }
            [SavedParameter] public List<string> Names { get; set; }
        }

        public class Model
        {
            [SavedParameter] public int Count { get; set; }
            [SavedParameter] public DayOfWeek Day { get; set; }
            [SavedParameter] public List<double> Values { get; set; }
            [SavedParameter] public List<string> Tags { get; set; }
            /// <summary>
            /// Child carries no SavedParameter mark itself, yet the round-trip test shows its
            /// marked members Gain and Names are saved and loaded through it.
            /// </summary>
            public Nested Child { get; set; } = new Nested();
        }

        [Fact]
        public void ParametersSurviveSaveAndReloadFromXml()
        {
            AppConfiguration.SetParameterAsDouble("Laser", "Wavelength", 800.5);
            // The string array lists the allowed choices; it returns as ChooseFrom of the second
            // entry, following the order in which parameters were added.
            AppConfiguration.SetParameterAsInt("Laser", "Divider", 4, new[] { "2", "4" });
            AppConfiguration.SetParameterAsBool("Shutter", "Open", true);
            AppConfiguration.SetParameterAsString("Shutter", "Mode", "Auto");
            AppConfiguration.SaveCurrentConfigurationToFile();
            // Clearing the in-memory list proves that the values read below come from the file.
            AppConfiguration.CurrentConfigurationAsList.Clear();

            AppConfiguration.InitializeConfigFile();

            Assert.True(AppConfiguration.IsConfigFileInitialized);
            Assert.Equal(800.5, AppConfiguration.GetParameterAsDoubleOrDefault("Laser", "Wavelength", 0));
            Assert.Equal(4, AppConfiguration.GetParameterAsIntOrNull("Laser", "Divider"));
            Assert.Equal(new[] { "2", "4" }, AppConfiguration.CurrentConfigurationAsList[1].ChooseFrom);
            Assert.True(AppConfiguration.GetParameterAsBoolOrDefault("Shutter", "Open", false));
            Assert.Equal("Auto", AppConfiguration.GetParameterAsStringOrNull("Shutter", "Mode"));

            // A parameter name that is no XML element name cannot be saved, and the caller learns it.
            AppConfiguration.SetParameterAsString("Shutter", "Open mode", "Auto");
            Assert.Throws<System.Xml.XmlException>(() => AppConfiguration.SaveCurrentConfigurationToFile());
        }

        [Fact]
        public void MissingConfigFileFallsBackToFactoryFile()
        {
            // Factory file with one section, Motor, holding a read-only int parameter Speed of 12.
            File.WriteAllText(AppConfiguration.FactoryDefaultConfigFile,
                "<config><configSection name=\"Motor\"><Speed type=\"int\" isReadOnly=\"true\">12</Speed></configSection></config>");

            AppConfiguration.InitializeConfigFile();

            Assert.Equal(12, AppConfiguration.GetParameterAsIntOrDefault("Motor", "Speed", 0));
            Assert.True(AppConfiguration.CurrentConfigurationAsList[0].IsReadOnly);
            // Loading from the factory file also writes the default config file.
            Assert.True(File.Exists(AppConfiguration.DefaultConfigFile));

            File.Delete(AppConfiguration.DefaultConfigFile);
            File.Delete(AppConfiguration.FactoryDefaultConfigFile);
            // With neither file present, InitializeConfigFile leaves IsConfigFileInitialized false
            // instead of throwing.
            AppConfiguration.InitializeConfigFile();
            Assert.False(AppConfiguration.IsConfigFileInitialized);
        }

        [Fact]
        public void UnparsableValueGivesDefaultAndIsReplacedOnlyInsideAddMissingScope()
        {
            AppConfiguration.SetParameterAsString("S", "N", "abc");
            AppConfiguration.SetParameterAsString("S", "B", "True");

            // "abc" is no int, so the default comes back while the stored text stays "abc"; "True"
            // parses as a bool.
            Assert.Equal(5, AppConfiguration.GetParameterAsIntOrDefault("S", "N", 5));
            Assert.Equal("abc", AppConfiguration.GetParameterAsStringOrNull("S", "N"));
            Assert.Null(AppConfiguration.GetParameterAsDoubleOrNull("S", "N"));
            Assert.True(AppConfiguration.GetParameterAsBoolOrDefault("S", "B", false));
            using (AppConfiguration.EnableAddMissingParameters())
            {
                // Inside the scope the unparsable value is overwritten by the default and the
                // missing "New" is added with 2.5; disposing the scope switches
                // AddMissingParameters off again.
                Assert.Equal(5, AppConfiguration.GetParameterAsIntOrDefault("S", "N", 5));
                Assert.Equal(2.5, AppConfiguration.GetParameterAsDoubleOrDefault("S", "New", 2.5));
            }
            Assert.False(AppConfiguration.AddMissingParameters);
            // The stored value is now the text "5".
            Assert.Equal("5", AppConfiguration.GetParameterAsStringOrNull("S", "N"));
            Assert.Equal(2.5, AppConfiguration.GetParameterAsDoubleOrNull("S", "New"));
        }

        [Fact]
        public void LoggersAppendTimestampedLines()
        {
            // InstanceLogger writes to ApplicationEventLogFile, which lies in the Logs folder
            // under root and the app name.
            new InstanceLogger().LogEvent("instance event");
            string local = Path.Combine(root, "local.log");
            new LocalLogger(local).LogEvent("first");
            // Two LocalLogger instances on one file append, so both lines stay; each line is a
            // "yyyy.MM.dd HH:mm:ss.fff" time stamp, a tab and the message.
            new LocalLogger(local).LogEvent("second");

            Assert.Equal(Path.Combine(root, "Test", "Logs"), Path.GetDirectoryName(AppConfiguration.ApplicationEventLogFile));
            Assert.Contains(File.ReadAllLines(AppConfiguration.ApplicationEventLogFile), l => l.EndsWith("\tinstance event"));
            string[] lines = File.ReadAllLines(local);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3}\tsecond$", lines[1]);
        }

        [Fact]
        public void SaveServiceRoundTripsOwnAndNestedProperties()
        {
            var model = new Model { Count = 7, Day = DayOfWeek.Friday, Values = new List<double> { 1.5, 3 }, Tags = new List<string> { "x", "y" } };
            model.Child.Gain = 0.25;
            model.Child.Names = new List<string> { "a", "b" };
            // Given a file name only, the service places the file in ApplicationSettingsFolder; a
            // second service then reads the same file into a fresh Model.
            new SaveService(model, typeof(Model), "model.txt", new RecordingLogger(), "Model").Save();

            var loaded = new Model();
            var service = new SaveService(loaded, typeof(Model), "model.txt", new RecordingLogger(), "Model");
            Assert.True(service.Load());

            Assert.Equal(Path.Combine(AppConfiguration.ApplicationSettingsFolder, "model.txt"), service.FilePath);
            Assert.Equal(7, loaded.Count);
            Assert.Equal(DayOfWeek.Friday, loaded.Day);
            Assert.Equal(new[] { 1.5, 3 }, loaded.Values);
            Assert.Equal(new[] { "x", "y" }, loaded.Tags);
            Assert.Equal(0.25, loaded.Child.Gain);
            Assert.Equal(new[] { "a", "b" }, loaded.Child.Names);
        }

        [Fact]
        public void SaveServiceRejectsMissingOrEmptyFileAndLogsBadLines()
        {
            var logger = new RecordingLogger();
            var loaded = new Model();
            // folderPath places the file in root, where nothing has been written yet, so the first
            // Load fails; an empty file fails as well.
            var service = new SaveService(loaded, typeof(Model), "model.txt", logger, "Model", folderPath: root);
            Assert.False(service.Load());
            File.WriteAllText(service.FilePath, "");
            Assert.False(service.Load());

            // The file holds a "#Model$v3" header line giving version 3, a Count line whose value
            // "many" is no Int32, and a nested Child Gain line with 2.
            File.WriteAllText(service.FilePath, "#Model$v3\nProperty$Local$Count$System.Int32$many\nProperty$Child$Gain$System.Double$2\n");
            Assert.True(service.Load());

            Assert.Equal(3, service.Version);
            Assert.Equal(0, loaded.Count);
            Assert.Equal(2, loaded.Child.Gain);
            // The bad line is logged once and skipped; Count keeps its 0 while the following line
            // still loads.
            Assert.Contains("Count$System.Int32$many", Assert.Single(logger.Messages));
        }
    }
}
