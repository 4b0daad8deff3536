/*
 * Works out every folder and file path the application uses. Local folders sit under the
 * executable's directory, settings, images and measurements under the configuration folder, and
 * logs under the common documents folder, in a subfolder for the company and then the application.
 * Each path is computed again on every access, so a change to ConfigurationFolderOption or
 * CompanyName affects all later lookups. The Serilog folder is named after the serial number read
 * from the general settings file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Mint.Configuration;
using Newtonsoft.Json;

namespace Mint
{
    internal static class ApplicationFolders
    {
        /// <summary>
        /// Configuration, temporary, resource and log folders are all relative to the running
        /// executable's directory, not the working directory. The configuration folder may be
        /// given on the command line, as a full path or relative to that directory.
        /// </summary>
        public static string ConfigurationFolder => Path.Combine(ExecutableDirectory, ConfigurationFolderOption ?? "Configuration");

        /// <summary>
        /// The --ConfigurationFolder option, set when the command line is parsed.
        /// </summary>
        public static string ConfigurationFolderOption { get; set; }

        public static string TempFolder => Path.Combine(ExecutableDirectory, "Temporary");

        public static string ResourcesFolder => Path.Combine(ExecutableDirectory, "Resources");

        public static string LogsFolder => Path.Combine(ExecutableDirectory, "Logs");

        public static string SettingsFolder => Path.Combine(ConfigurationFolder, "Settings");

        public static string ImagesFolder => Path.Combine(ConfigurationFolder, "Images");

        public static string MeasurementsFolder => Path.Combine(ConfigurationFolder, "Measured Data");
        public static string PowerMeasurementsData => Path.Combine(MeasurementsFolder, "Energy");

        /// <summary>
        /// With CompanyName at its default, this is the machine's shared documents folder plus a
        /// subfolder named after the company.
        /// </summary>
        public static string CommonDocumentsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), CompanyName);

        public static string ApplicationLogsFolder => Path.Combine(CommonDocumentsFolder, ApplicationName);

        /// <summary>
        /// Uses the name of the assembly that holds this class, not the file name of the process.
        /// </summary>
        public static string ApplicationName => Assembly.GetExecutingAssembly().GetName().Name;
        
        public static string SerilogLogsFile => Path.Combine(SerilogFolder, "log_.txt");

        public static string FolderWithinApplicationLogsFolder(string folder) =>
            Path.Combine(ApplicationLogsFolder, folder);
        /// <summary>
        /// Reads the settings file every time it is accessed, so a change to the serial number
        /// moves later logs to another folder.
        /// </summary>
        public static string SerilogFolder => FolderWithinApplicationLogsFolder(GetServerName());

        /// <summary>
        /// A missing or malformed file, or one whose whole content is null, throws inside the try
        /// and yields "Unknown".
        /// </summary>
        private static string GetServerName()
        {
            var configurationFilePath = Path.Combine(SettingsFolder, ConfigurationFileNames.General);
            try
            {
                var configuration = JsonConvert.DeserializeObject<GeneralConfiguration>(File.ReadAllText(configurationFilePath));
                return configuration.SerialNumber;
            }
            catch (Exception)
            {
                // ignored
            }

            return "Unknown";
        }

        /// <summary>
        /// The application domain's base directory, which can differ from the current working
        /// directory.
        /// </summary>
        public static string ExecutableDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string CompanyName { get; set; } = "Contoso Photonics";
    }
}
