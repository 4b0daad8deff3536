using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using Utils;
using System.Globalization;

namespace EvmeVia.Software
{


    /// <summary>
    /// Class representing a section in an XML config file that is supposed to specify settings that are application specific
    /// For example, those include CSV or Log destination folders
    /// </summary>
    public class ConfigEntry
    {
        #region --- Public variables

        /// <summary>
        /// Section in which a constant is specified
        /// </summary>
        public string Section { get; set; }

        /// <summary>
        /// Name of a constant
        /// </summary>
        public string Parameter { get; set; }

        /// <summary>
        /// Value of a constant
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Type of a value (string, double, bool, int, ...)
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// For enums - these are the possible values that can be chosen
        /// </summary>
        public string[] ChooseFrom { get; set; }

        /// <summary>
        /// Defines whether this entry is read-only
        /// </summary>
        public bool IsReadOnly { get; set; }

        #endregion
    }

    /// <summary>
    /// Class to store application specific information such as logs folder location etc.
    /// </summary>
    public class AppConfiguration
    {
        #region --- Static constants

        /// <summary>
        /// File where the current settings will be saved
        /// </summary>
        public static string DefaultConfigFileName { get; set; } = "deviceSettings.xml";

        /// <summary>
        /// File where factory defaults are stored - this file should not be overwritten!
        /// </summary>
        public static string FactoryDefaultConfigFileName { get; set; } = "deviceSettings_factory.xml";

        /// <summary>
        /// Xml file header - version
        /// </summary>
        public static string XmlVersion { get; } = "1.0";

        /// <summary>
        /// Xml file header - character encoding
        /// </summary>
        public static string XmlEncoding { get; } = "UTF-8";

        /// <summary>
        /// Xml file header - whether the xml file is standalone; this can be set to null, yes or no
        /// Associated value can be null
        /// </summary>
        public static string XmlStandalone { get; } = null;

        /// <summary>
        /// Name which will be used for event and error logs
        /// </summary>
        public static string LogFilePrefix { get; set; } = "APP";

        /// <summary>
        /// Size limit of the logs folder - if reached, old files will be deleted
        /// </summary>
        public static double LogsFolderSizeLimit { get; set; } = 10 * 1024 * 1024 * 1024.0;
        #endregion

        #region --- Static events
        /// <summary>
        /// Event triggered when CurrentConfigurationAsList is changed
        /// </summary>
        public static event EventHandler CurrentConfigurationAsListChanged = delegate { };
        #endregion

        #region --- Main properties
        /// <summary>
        /// Default configuration file path
        /// </summary>
        public static string DefaultConfigFile
        {
            get
            {
                // When no explicit path has been set, the path is rebuilt on every read, so
                // changing DefaultConfigFileName, AppName or CompanyName moves it.
                return _defaultConfigFile != null ? _defaultConfigFile : Path.Combine(ApplicationSettingsFolder, DefaultConfigFileName);
            }
            set
            {
                _defaultConfigFile = value;
            }
        }
        static string _defaultConfigFile = null;

        /// <summary>
        /// Factory default configuration file path
        /// </summary>
        public static string FactoryDefaultConfigFile
        {
            get
            {
                // This falls back in the same way; InitializeFactoryConfigFileBySerialNumer relies
                // on it by changing FactoryDefaultConfigFileName and leaving this field null.
                return _factoryConfigFile != null ? _factoryConfigFile : Path.Combine(ApplicationSettingsFolder, FactoryDefaultConfigFileName);
            }
            set
            {
                _factoryConfigFile = value;
            }
        }
        static string _factoryConfigFile = null;

        public static bool IsConfigFileInitialized { get; private set; } = false;
        #endregion


        /// <summary>
        /// Current configuration settings that will be stored in XML file
        /// This serves as a dictionary that holds properties that may not be known at compile time
        /// </summary>
        public static XDocument CurrentConfigurationAsXml { get; set; }

        /// <summary>
        /// List representation of current configuration settings
        /// </summary>
        public static List<ConfigEntry> CurrentConfigurationAsList
        {
            get
            {
                return _currentConfigurationAsList;
            }
            set
            {
                // Only a different list instance raises the event. Add, Clear and RemoveAll on the
                // existing list never notify subscribers.
                if (value != _currentConfigurationAsList)
                {
                    _currentConfigurationAsList = value;
                    // Notify
                    OnCurrentConfigurationAsListChanged(EventArgs.Empty);
                }
            }
        }
        static List<ConfigEntry> _currentConfigurationAsList = new List<ConfigEntry>();

        /// <summary>
        /// Determines whether an error shoud be printed if looked-up parameter could not be found in the current configuration
        /// Note: using may cause problems when missing parameters are actualy default and general i.e. not specific properties of a given device such as a fluo filter angle
        /// </summary>
        public static bool NotifyMissingParameters { get; set; } = true;

        /// <summary>
        /// Disposable class for adding missing parameters. When added usind using(){} these settings will be automatically added, if a missing parameter is detected.
        /// </summary>
        public class AddMissingParametersClass : IDisposable
        {
            public AddMissingParametersClass()
            {
                // This is a single static flag rather than a counter. Nested scopes do not stack,
                // because disposing the inner one switches adding off for the outer scope too.
                AddMissingParameters = true;
            }
            public void Dispose()
            {
                AddMissingParameters = false;
            }
        }
        /// <summary>
        /// If enabled if a trying to look-up a parameter that does not exist (which results in a NULL value),
        /// the parameter will be automatically added to the conf with a default value that has been specified by the user.
        /// </summary>
        public static bool AddMissingParameters { get; set; } = false;

        /// <summary>
        /// If THE CURRENT DEFAULT CONFIG FILE is not found the factory default config file will be loaded instead
        /// </summary>
        public static bool LoadFactoryDefaultWhenFailure { get; set; } = true;

        #region --- Application data folders

        public static string AppName { get; set; } = "Unknown application";
        public static string CompanyName { get; set; } = "Northwind Photonics";

        public static string PublicDocuments
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            }
        }

        public static string CompanyFolder
        {
            get
            {
                return Path.Combine(PublicDocuments, CompanyName);
            }
        }

        public static string ApplicationDataFolder
        {
            get
            {
                return Path.Combine(CompanyFolder, AppName);
            }
        }

        public static string ApplicationLogsFolder
        {
            get
            {
                return Path.Combine(ApplicationDataFolder, "Logs");
            }
        }

        public static string ApplicationMeasuredDataFolder
        {
            get
            {
                return Path.Combine(ApplicationDataFolder, "Measured Data");
            }
        }

        public static string ApplicationSettingsFolder
        {
            get
            {
                return Path.Combine(ApplicationDataFolder, "Settings");
            }
        }

        public static string ApplicationCalibrationFolder
        {
            get
            {
                return Path.Combine(ApplicationSettingsFolder, "Calibration");
            }
        }

        public static string ApplicationEventLogFile
        {
            get
            {
                // The date is read on every access, so the event log file rolls over to a new name
                // at local midnight without a restart.
                return Path.Combine(ApplicationLogsFolder, LogFilePrefix + "_events_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");
            }
        }

        /// <summary>
        /// Creates folders
        /// </summary>
        public static void InitializeApplicationFolders()
        {
            // The folders are listed parent first. CreateDirectory would also create missing
            // parents, and the list order keeps the log folder in place before CheckLogsFolderSize
            // enumerates it.
            List<string> CreateIfDoesNotExists = new List<string> { CompanyFolder, ApplicationDataFolder, ApplicationLogsFolder, ApplicationSettingsFolder, ApplicationCalibrationFolder };
            try
            {
                foreach (string sPath in CreateIfDoesNotExists)
                    if (!Directory.Exists(sPath))
                        Directory.CreateDirectory(sPath);
                AppConfiguration.CheckLogsFolderSize();
            }
            catch (Exception exc)
            {
                // Rethrowing this way resets the stack trace to this line.
                throw exc;
            }
        }

        public static void CheckLogsFolderSize()
        {
            DirectoryInfo dir = new DirectoryInfo(ApplicationLogsFolder);
            FileInfo[] fi = dir.GetFiles();
            // The size is a double because the default limit of 10 GiB does not fit in an int. For
            // example, 10 * 1024 * 1024 * 1024.0 is 10737418240.
            double folderSize = 0;
            foreach (FileInfo f in fi)
            {
                folderSize += f.Length;
            }
            Logger.LogEvent($"{ApplicationLogsFolder} size {(int)(folderSize / 1024 / 1024)} Mbytes, limit {LogsFolderSizeLimit / 1024 / 1024} Mbytes");

            // Files are deleted oldest first by creation time until the total drops below the
            // limit. Only the top level is counted, and subfolders are ignored.
            foreach (FileInfo f in fi.OrderBy(ix => ix.CreationTime))
            {
                if (folderSize < LogsFolderSizeLimit)
                {
                    break;
                }
                else
                {
                    Logger.LogEvent($"Deleting {f.Name} of {f.Length} bytes");
                    // If this file is in use, File.Delete throws and the remaining cleanup is
                    // abandoned.
                    File.Delete(f.FullName);
                    folderSize -= f.Length;
                }
            }
        }

        #endregion

        #region --- Add missing parameters

        /// <summary>
        /// Use this in a using block so that AddMissingParameters is reset when the block ends,
        /// even if an exception is thrown.
        /// </summary>
        public static AddMissingParametersClass EnableAddMissingParameters()
        {
            return new AddMissingParametersClass();
        }


        #endregion

        #region --- Props changed

        /// <summary>
        /// Raises CurrentConfigurationAsListChanged
        /// </summary>
        public static void OnCurrentConfigurationAsListChanged(EventArgs e)
        {
            CurrentConfigurationAsListChanged?.Invoke(null, e);
        }

        #endregion


        #region --- Static file methods

        public static void InitializeFactoryConfigFileBySerialNumer(string sn)
        {
            // This must run before the load, because FactoryDefaultConfigFile derives its path
            // from this name unless a path was set explicitly.
            FactoryDefaultConfigFileName = "deviceSettings_" + sn + ".xml";
            InitializeFactoryDefaultConfigFile();
        }
        public static void InitializeFactoryDefaultConfigFile()
        {
            // Try to load the config file
            try
            {
                CurrentConfigurationAsXml = XDocument.Load(FactoryDefaultConfigFile);
            }
            catch (FileNotFoundException)
            {
                // A missing factory file leaves IsConfigFileInitialized unchanged and keeps the
                // current list. Other load errors, such as malformed XML, still propagate.
                return;
            }
            // Save to default as default
            try
            {
                // The factory content overwrites the current default settings file.
                CurrentConfigurationAsXml.Save(DefaultConfigFile);

            }
            catch (Exception exc)
            {
                throw exc;
            }

            // Reload as list so variables can be used elsewhere
            var preliminaryList = (from section in CurrentConfigurationAsXml.Root.Elements()
                                   from line in section.Elements()
                                   select new ConfigEntry
                                   {
                                       // Every section needs a name attribute, and every entry
                                       // needs type and isReadOnly attributes, or a
                                       // NullReferenceException is thrown. Only chooseFrom is
                                       // optional.
                                       Section = section.Attribute("name").Value.ToString(),
                                       Parameter = line.Name.ToString(),
                                       Value = line.Value.ToString(),
                                       Type = line.Attribute("type").Value.ToString(),
                                       IsReadOnly = (bool)line.Attribute("isReadOnly"),
                                       ChooseFrom =  line.Attribute("chooseFrom")?.Value.ToString().Split(new char[] { ';' })
                                   }).ToList();
            // The existing list is cleared and refilled rather than replaced, so the Changed event
            // is not raised here.
            CurrentConfigurationAsList.Clear();
            foreach (ConfigEntry ce in preliminaryList.ToList())
            {
                CurrentConfigurationAsList.Add(ce);
            }
            IsConfigFileInitialized = true;
        }
        /// <summary>
        /// Initialize config file by loading it to an XML file and register changes to as list variable
        /// </summary>
        public static void InitializeConfigFile()
        {
            InitializeConfigFile(DefaultConfigFile);
        }

        public static void InitializeConfigFile(bool saveNewFile)
        {
            InitializeConfigFile(DefaultConfigFile, saveNewFile);
        }

        /// <summary>
        ///Initialize config file by loading it to an XML file and register changes to as list variable
        ///CurrentConfigurationAsList variable is updated as well
        ///This variable is structured as follows: <Section, Parameter, Value, Type (string, double, int, or bool)>
        /// </summary>
        public static void InitializeConfigFile(string path)
        {
            InitializeConfigFile(path, true);
        }

        public static void InitializeConfigFile(string path, bool saveNewFile)
        {
            // This is cleared first so that any early return or throw below leaves the
            // configuration marked as not initialized.
            IsConfigFileInitialized = false;
            bool loadFactoryDefault = false;



            // Try to load the config file
            try
            {
                CurrentConfigurationAsXml = XDocument.Load(path);
            }
            catch (Exception exc)
            {
                // When fallback is disabled, the failed load leaves CurrentConfigurationAsXml as
                // it was before this call, which may be null.
                loadFactoryDefault = LoadFactoryDefaultWhenFailure;
                Logger.LogEvent("AppConfiguration.InitalizeConfigFile exception thrown when initializing config file: " + exc.Message);
                if (!loadFactoryDefault)
                    return;
            }

            // Try to load the factory default config file
            if (loadFactoryDefault)
            {
                try
                {
                    CurrentConfigurationAsXml = XDocument.Load(FactoryDefaultConfigFile);
                }
                catch (Exception exc)
                {
                    Logger.LogEvent("AppConfiguration.InitalizeConfigFile exception thrown when initializing factory default config file: " + exc.Message);
                    // If the factory file also fails, the method returns with
                    // IsConfigFileInitialized false and the list untouched.
                    return;
                }
            }
            // Save so that the file is updated i.e. new lines have been added to an XML file
            if (saveNewFile)
            {
                try
                {
                    // When the factory fallback was used, this writes the factory content to path
                    // and replaces the file that failed to load.
                    CurrentConfigurationAsXml.Save(path);
                }
                catch (Exception exc)
                {
                    throw exc;
                }
            }

            // Reload as list so variables can be used elsewhere
            var preliminaryList = (from section in CurrentConfigurationAsXml.Root.Elements()
                                   from line in section.Elements()
                                   select new ConfigEntry
                                   {
                                       Section = section.Attribute("name").Value.ToString(),
                                       Parameter = line.Name.ToString(),
                                       Value = line.Value.ToString(),
                                       Type = line.Attribute("type").Value.ToString(),
                                       IsReadOnly = (bool)line.Attribute("isReadOnly"),
                                       ChooseFrom = line.Attribute("chooseFrom")?.Value.ToString()?.Split(new char[] { ';' })
                                   }).ToList();
            CurrentConfigurationAsList.Clear();
            foreach (ConfigEntry ce in preliminaryList.ToList())
            {
                CurrentConfigurationAsList.Add(ce);
            }
            IsConfigFileInitialized = true;
        }

        /// <summary>
        /// Create empty configuration file
        /// </summary>
        public static void CreateEmptyConfigFile(string path)
        {
            if (CurrentConfigurationAsList is null)
            {
                CurrentConfigurationAsList = new List<ConfigEntry>();
            }
            // The file has only an empty config root. The in-memory list is neither written nor
            // cleared.
            XDocument currentConfigXMLFile = new XDocument(new XDeclaration(XmlVersion, XmlEncoding, XmlStandalone));
            XElement currentConfigXml = new XElement("config");
            currentConfigXMLFile.Add(currentConfigXml);
            try
            {
                currentConfigXMLFile.Save(path);
            }
            catch (Exception exc)
            {
                Console.WriteLine("CreateEmptyConfigFile exception: " + exc.Message);
                throw;
            }
        }

        /// <summary>
        /// Save current configuration to ConfigFile
        /// </summary>
        public static void SaveCurrentConfigurationToFile()
        {
            SaveCurrentConfigurationToFile(DefaultConfigFile);
        }

        /// <summary>
        /// Save current configuration to xml file specified by path
        /// </summary>
        public static void SaveCurrentConfigurationToFile(string path)
        {
            try
            {
                if (CurrentConfigurationAsList is null)
                {
                    CurrentConfigurationAsList = new List<ConfigEntry>();
                }

                XDocument currentConfigXMLFile = new XDocument(new XDeclaration(XmlVersion, XmlEncoding, XmlStandalone));
                XElement currentConfigXml = new XElement("config");

                // Sections are written in the order of their first appearance in the list, and
                // entries keep their list order within each section.
                List<string> sections = CurrentConfigurationAsList.Select(entry => entry.Section).Distinct().ToList();

                currentConfigXMLFile.Add(currentConfigXml);
                foreach (var sectionName in sections)
                {
                    var section = new XElement("configSection");
                    section.Add(new XAttribute("name", sectionName));
                    foreach (ConfigEntry entry in CurrentConfigurationAsList.Where(entry => entry.Section == sectionName).ToList())
                    {
                        // Parameter becomes the element name, so it must be a valid XML name or
                        // the whole save fails. Failures are written to the console and rethrown.
                        var line = new XElement(entry.Parameter, entry.Value);
                        line.Add(new XAttribute("type", entry.Type));
                        // The bool is written as "true" or "false", which matches the (bool)
                        // attribute cast used on load.
                        line.Add(new XAttribute("isReadOnly", entry.IsReadOnly));
                        if (entry.ChooseFrom != null)
                        {
                            line.Add(new XAttribute("chooseFrom", String.Join(";", entry.ChooseFrom)));
                        }
                        section.Add(line);
                    }
                    currentConfigXml.Add(section);
                }
                currentConfigXMLFile.Save(path);
            }
            catch (Exception exc)
            {
                Console.WriteLine("SaveCurrentConfigurationToFile exception: " + exc.Message);
                throw;
            }
        }
        #endregion

        #region --- Set parameters

        public static void SetParameter(string section, string parameter, IFormattable value, string type, string[] chooseFrom = null)
        {
            // Values are formatted in en-US format so that they match the en-US parsing on read.
            SetParameter(section, parameter, value.ToString(null, new CultureInfo("en-US")), type, chooseFrom);
        }

        public static void SetParameter(string section, string parameter, string value, string type, string[] chooseFrom = null)
        {
            bool found = false;

            foreach (var confEntry in CurrentConfigurationAsList)
            {
                if (confEntry.Section == section && confEntry.Parameter == parameter)
                {
                    // Only the value is updated, plus chooseFrom if one is given. The type and
                    // read-only flag of an existing entry are kept, and IsReadOnly is not enforced
                    // here.
                    CurrentConfigurationAsList[CurrentConfigurationAsList.IndexOf(confEntry)].Value = value;
                    // For choose from only
                    if (chooseFrom != null)
                    {
                        CurrentConfigurationAsList[CurrentConfigurationAsList.IndexOf(confEntry)].ChooseFrom = chooseFrom;
                    }
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                Logger.LogEvent("Added new " + type + " entry Section=" + section + ", Parameter=" + parameter + ", Value=" + value + " to AppConfiguration");
                // New entries are appended in memory only. Nothing is saved until
                // SaveCurrentConfigurationToFile is called.
                CurrentConfigurationAsList.Add(new ConfigEntry { Section = section, Parameter = parameter, IsReadOnly = false, Type = type, Value = value.ToString(), ChooseFrom = chooseFrom });
            }
        }

        public static void SetParameterAsDouble(string section, string parameter, double value)
        {
            SetParameter(section, parameter, value, "double");

        }
        public static void SetParameterAsInt(string section, string parameter, int value, string[] chooseFrom = null)
        {
            SetParameter(section, parameter, value, "int", chooseFrom);
        }
        public static void SetParameterAsBool(string section, string parameter, bool value)
        {
            SetParameter(section, parameter, value ? "true" : "false", "bool");
        }

        public static void SetParameterAsString(string section, string parameter, string value, string[] chooseFrom = null)
        {
            SetParameter(section, parameter, value, "string", chooseFrom);
        }


        #endregion

        #region --- Remove parameter

        /// <summary>
        /// Remove parameter from current configuration
        /// </summary>
        public static void RemoveParameter(string section, string parameter)
        {
            if (CurrentConfigurationAsList != null)
            {
                CurrentConfigurationAsList.RemoveAll(x => x.Section == section && x.Parameter == parameter);
            }

        }
        #endregion

        #region --- Get parameters

        /// <summary>
        /// Get application configuration as string or null; if the parameter is not found, null is returned
        /// </summary>
        public static string GetParameterAsStringOrNull(string section, string parameter)
        {
            if (CurrentConfigurationAsList == null)
                return null;

            // Only the first entry with a matching section and parameter is used. Lookups are
            // case-sensitive.
            var sEntry = CurrentConfigurationAsList.Where(entry => entry.Section == section && entry.Parameter == parameter).Select(entry => entry.Value).FirstOrDefault();
            if (sEntry == null && NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " not found in section " + section + " of current configuration");
            return sEntry;
        }

        /// <summary>
        /// Get application configuration as string or default
        /// </summary>
        public static string GetParameterAsStringOrDefault(string section, string parameter, string defaultValue)
        {
            if (CurrentConfigurationAsList == null)
                return defaultValue;

            var sEntry = CurrentConfigurationAsList.Where(entry => entry.Section == section && entry.Parameter == parameter).Select(entry => entry.Value).FirstOrDefault();

            if (sEntry == null)
            {
                // This calls GetParameterAsStringOrNull, which logs a second "not found" warning
                // for the same miss.
                if (NotifyMissingParameters)
                    Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
                if (AddMissingParameters)
                    SetParameter(section, parameter, defaultValue, "string");
            }
            return sEntry == null ? defaultValue : sEntry;
        }



        /// <summary>
        /// Get application configuration as bool or default
        /// </summary>
        public static bool GetParameterAsBoolOrDefault(string section, string parameter, bool defaultValue)
        {
            if (CurrentConfigurationAsList == null)
                return defaultValue;

            // A missing value becomes "null", so it takes the failure path. The comparison ignores
            // case, so "True" is accepted.
            string sOut = (GetParameterAsStringOrNull(section, parameter) ?? "null").ToLower();
            if (sOut == "true" || sOut == "false")
                return sOut == "true" ? true : false;
            if (NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
            // This adds an entry only if none exists yet. An unparsable existing entry is
            // overwritten with the default.
            if (AddMissingParameters)
                SetParameter(section, parameter, defaultValue ? "true" : "false", "bool");
            return defaultValue;
        }

        /// <summary>
        /// Get application configuration as bool or null
        /// </summary>
        public static bool? GetParameterAsBoolOrNull(string section, string parameter)
        {
            if (CurrentConfigurationAsList == null)
                return null;

            string sOut = (GetParameterAsStringOrNull(section, parameter) ?? "null").ToLower();
            if (sOut == "true" || sOut == "false")
                return sOut == "true" ? true : false;
            if (NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
            return null;
        }

        /// <summary>
        /// Get application configuration as int or default
        /// </summary>
        public static int GetParameterAsIntOrDefault(string section, string parameter, int defaultValue)
        {
            if (CurrentConfigurationAsList == null)
                return defaultValue;

            int iOut;
            if (int.TryParse(GetParameterAsStringOrNull(section, parameter), out iOut))
                return iOut;
            if (NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
            if (AddMissingParameters)
                SetParameterAsInt(section, parameter, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// Get application configuration as int or null
        /// </summary>
        public static int? GetParameterAsIntOrNull(string section, string parameter)
        {
            if (CurrentConfigurationAsList == null)
                return null;

            int iOut;
            if (int.TryParse(GetParameterAsStringOrNull(section, parameter), out iOut))
                return iOut;
            if (NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
            return null;
        }

        /// <summary>
        /// Get application configuration as double or null
        /// </summary>
        public static double? GetParameterAsDoubleOrNull(string section, string parameter)
        {
            if (CurrentConfigurationAsList == null)
                return null;

            double dOut;
            // This method never logs and never adds a missing parameter, unlike its OrDefault
            // counterpart.
            if (double.TryParse(GetParameterAsStringOrNull(section, parameter), System.Globalization.NumberStyles.Float, new CultureInfo("en-US"), out dOut))
                return dOut;
            return null;
        }

        /// <summary>
        /// Get application configuration as double or default
        /// </summary>
        public static double GetParameterAsDoubleOrDefault(string section, string parameter, double defaultValue)
        {
            if (CurrentConfigurationAsList == null)
                return defaultValue;

            double dOut;
            // Values are parsed in en-US format
            if (double.TryParse(GetParameterAsStringOrNull(section, parameter), System.Globalization.NumberStyles.Float, new CultureInfo("en-US"),  out dOut))
                return dOut;
            if (NotifyMissingParameters)
                Logger.LogEvent("AppConfiguration warning! Parameter " + parameter + " (" + GetParameterAsStringOrNull(section, parameter) + ") in section " + section + " could not be parsed");
            if (AddMissingParameters)
                SetParameterAsDouble(section, parameter, defaultValue);
            return defaultValue;
        }
        #endregion
    }
}
