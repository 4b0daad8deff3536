/*
 * Saves chosen properties of a target object to a text file and restores them by reflection. Save
 * writes a header line, then one line per value in the form prefix$collection$property$type$value.
 * It writes the SavedParameter properties found inside the target's non-ignored properties first,
 * then the target's own SavedParameter properties under the local identifier. Load checks the
 * header, splits each prefixed line and sets the value either on the target or on the nested
 * object named by the collection field. A line that fails to load is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvmeVia.Abstractions;

namespace EvmeVia.Software
{
    /// <summary>
    /// Is used to save objects of specified type to user folder.
    /// PropertyLineDelimiter - character, that is used to split line in file into elements.
    /// ArrayDelimiter - character, that is used to split array elements in property line
    /// PropertyLinePrefix - string, that identifies property line in settings file
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class SavedParameterAttribute : Attribute
    {
        public string Name { get; set; }
    }
    /// <summary>
    /// Keeps a property of the target from being scanned by Save as a container of saved values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class IgnoreSavedParameterAttribute : Attribute
    {
        public string Name { get; set; }
    }
    public class SaveService
    {
        // Version of settings file format. Currently is is considered to be always 1.
        public int Version { get; set; } = 1;
        // String, that means this is property line
        private string PropertyLinePrefix { get; set; } = "Property";
        /// <summary>
        /// Collection field written for the target's own properties; Load compares against it to
        /// decide whether to set a value directly on the target or on a nested object.
        /// </summary>
        private string LocalPropertyIdentifier { get; set; }
        // This char is between in a line as a delimiter between properties of a line
        private char PropertyLineDelimiter { get; set; } = '$';
        // This char is between array elements of the same property
        public char ArrayDelimiter { get; set; } = ';';
        /// <summary>
        /// Name identifier, that is used as a first line of the output file.
        /// </summary>
        private string Header { get; set; }
        public string FileName { get; set; }
        public string FolderPath { get; private set; }
        /// <summary>
        /// Full file path
        /// </summary>
        public string FilePath
        {
            get
            {
                return Path.Combine(FolderPath, FileName);
            }
        }
        /// <summary>
        /// Global shared logger
        /// </summary>
        private ILogger Logger { get; set; }
        /// <summary>
        /// Reflection walks TargetType's properties and reads and writes them on TargetViewModel,
        /// so the object must be an instance of that type.
        /// </summary>
        public Type TargetType;
        public object TargetViewModel;

        public SaveService(object model, Type modelType, string fileName, ILogger logger, string header, string localPropertyIdentifier = "Local", string folderPath = null)
        {
            TargetViewModel = model;
            TargetType = modelType;
            FileName = fileName;
            Logger = logger;
            LocalPropertyIdentifier = localPropertyIdentifier;
            Header = header;
            // A null folder falls back to the application settings folder before FilePath combines
            // it with FileName.
            FolderPath = folderPath ?? AppConfiguration.ApplicationSettingsFolder;
        }

        public static bool TryLoad(string path)
        {
            return true;
        }

        /// <summary>
        /// Loads settings using field collection.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool Load()
        {
            return Load(FilePath);
        }
        /// <summary>
        /// Saved settings to file using field collection.
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            return Save(FilePath);
        }

        public bool Load(string path)
        {
            // A missing file returns false and leaves the target unchanged; an unreadable header
            // does the same.
            if (File.Exists(path) == false)
                return false;
            using (StreamReader file = new StreamReader(path))
            {
                if (ReadHeader(file) == false)
                    return false;

                while (file.EndOfStream == false)
                {
                    string line = file.ReadLine();
                    // Lines without the prefix, including blank lines, are skipped.
                    if (line.StartsWith(PropertyLinePrefix))
                    {
                        // The fields are prefix, collection, property, type name and value, for
                        // example Property$Local$Count$System.Int32$5.
                        string[] args = line.Split(new char[] { PropertyLineDelimiter });

                        string collectionName = args[1];
                        string propertyName = args[2];
                        // Type.GetType resolves a name without an assembly only in the calling
                        // assembly or the core library. A null result makes the next member access
                        // throw, and the catch logs it.
                        Type propertyType = Type.GetType(args[3]);
                        string rawValue = args[4];

                        try
                        {
                            if (collectionName == LocalPropertyIdentifier)
                            {
                                // Enums are handled first because Convert.ChangeType cannot turn a
                                // string into an enum.
                                if (propertyType.IsEnum)
                                {
                                    TargetType.GetProperty(propertyName).SetValue(TargetViewModel, Enum.Parse(propertyType, rawValue));
                                }
                                else if (typeof(IEnumerable<double>).IsAssignableFrom(propertyType))
                                {
                                    // The parsed values are assigned as a List<double>, so the
                                    // property must accept that type; otherwise SetValue throws
                                    // and the line is logged. Parsing uses the current culture, as
                                    // does the join in Save.
                                    var array = rawValue.Split(ArrayDelimiter).Select(ix => double.Parse(ix)).ToList();
                                    TargetType.GetProperty(propertyName).SetValue(TargetViewModel, array);
                                }
                                else if (typeof(IEnumerable<string>).IsAssignableFrom(propertyType))
                                {
                                    var array = rawValue.Split(ArrayDelimiter).Select(ix => ix).ToList();
                                    TargetType.GetProperty(propertyName).SetValue(TargetViewModel, array);
                                }
                                else
                                    TargetType.GetProperty(propertyName).SetValue(TargetViewModel, Convert.ChangeType(rawValue, propertyType));
                            }
                            else
                            {
                                // The collection field names a property of the target whose
                                // current object receives the value, so that object must already
                                // exist; if it is null, the next call throws and the line is
                                // logged.
                                object collection = TargetType.GetProperty(collectionName).GetValue(TargetViewModel);
                                if (propertyType.IsEnum)
                                {
                                    collection.GetType().GetProperty(propertyName).SetValue(collection, Enum.Parse(propertyType, rawValue));
                                }
                                else if (typeof(IEnumerable<double>).IsAssignableFrom(propertyType))
                                {
                                    var array = rawValue.Split(ArrayDelimiter).Select(ix => double.Parse(ix)).ToList();
                                    collection.GetType().GetProperty(propertyName).SetValue(collection, array);
                                }
                                else if (typeof(IEnumerable<string>).IsAssignableFrom(propertyType))
                                {
                                    var array = rawValue.Split(ArrayDelimiter).Select(ix => ix).ToList();
                                    collection.GetType().GetProperty(propertyName).SetValue(collection, array);
                                }
                                else
                                    collection.GetType().GetProperty(propertyName).SetValue(collection, Convert.ChangeType(rawValue, propertyType));
                            }
                        }
                        catch (Exception e)
                        {
                            // Each failing line is logged and skipped, and Load still returns
                            // true.
                            Logger.LogEvent("GeneralSaveService.Load exception when reading line " + line + ": " + e.Message + "\n" + e.StackTrace);
                        }
                    }
                }
                return true;
            }
        }
        public bool Save(string path)
        {
            // The writer overwrites any existing file. Exceptions are not caught here, but the
            // using block still closes the file.
            using (StreamWriter file = new StreamWriter(path))
            {
                PrintHeader(file);
                // Every non-ignored property of the target is treated as a possible container; one
                // whose type has no SavedParameter properties writes nothing.
                foreach (var collection in TargetType.GetProperties().Where(prop => !Attribute.IsDefined(prop, typeof(IgnoreSavedParameterAttribute))))
                {
                    foreach (var property in collection.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(SavedParameterAttribute))))
                    {
                        string collectionName = collection.Name;
                        string propertyName = property.Name;
                        Type propertyType = property.PropertyType;
                        // Each branch reads the nested object from the target again. Double and
                        // string sequences become one field joined by ArrayDelimiter, the same
                        // shape the Load branches split.
                        object value = typeof(IEnumerable<double>).IsAssignableFrom(propertyType) ?
                            string.Join(ArrayDelimiter.ToString(), (property.GetValue(collection.GetValue(TargetViewModel)) as IEnumerable<double>))
                            : typeof(IEnumerable<string>).IsAssignableFrom(propertyType) ?
                            string.Join(ArrayDelimiter.ToString(), (property.GetValue(collection.GetValue(TargetViewModel)) as IEnumerable<string>))
                            : property.GetValue(collection.GetValue(TargetViewModel));
                        file.WriteLine($"{PropertyLinePrefix}{PropertyLineDelimiter}{collectionName}{PropertyLineDelimiter}{propertyName}{PropertyLineDelimiter}{propertyType}{PropertyLineDelimiter}{value}");
                    }
                }
                // The target's own properties are written after the nested ones, so on load they
                // are set after any nested values.
                foreach(var property in TargetType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(SavedParameterAttribute))))
                {
                    string collectionName = LocalPropertyIdentifier;
                    string propertyName = property.Name;
                    Type propertyType = property.PropertyType;
                    // Double and string sequences are joined here; other values are written with
                    // their string form.
                    object value = typeof(IEnumerable<double>).IsAssignableFrom(propertyType) ?
                        string.Join(ArrayDelimiter.ToString(), property.GetValue(TargetViewModel) as IEnumerable<double>)
                        : typeof(IEnumerable<string>).IsAssignableFrom(propertyType) ?
                        string.Join(ArrayDelimiter.ToString(), (property.GetValue(TargetViewModel) as IEnumerable<string>) ?? Enumerable.Empty<string>())
                        : property.GetValue(TargetViewModel);
                    file.WriteLine($"{PropertyLinePrefix}{PropertyLineDelimiter}{collectionName}{PropertyLineDelimiter}{propertyName}{PropertyLineDelimiter}{propertyType}{PropertyLineDelimiter}{value}");
                }
            }
            return true;
        }

        /// <summary>
        /// Reads current header
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool ReadHeader(StreamReader file)
        {
            try
            {
                int version;
                // Strips '#', the header and '$v', which is Header.Length + 3 characters: header
                // App with line #App$v2 leaves 2. An unparsable version keeps the current Version
                // and still returns true. An empty file or a too-short first line throws, and the
                // method returns false.
                if (int.TryParse(file.ReadLine().Remove(0, Header.Length + 3), out version))
                    Version = version;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private void PrintHeader(StreamWriter file)
        {
            // Writes the line ReadHeader expects: '#', the header, '$v' and the version, for
            // example #App$v1.
            file.WriteLine($"#{Header}$v{Version}");
        }
    }
}
