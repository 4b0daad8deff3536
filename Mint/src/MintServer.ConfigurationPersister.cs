/*
 * Keeps configuration objects in JSON files, one file per configuration type, and also holds part
 * of the MintServer class, whose constructor subscribes to system power-mode changes.
 * ConfigurationPersister finds each file's path from the object's type, writes objects as indented
 * JSON, and reads them back under a lock that each instance owns. It can also write a default
 * instance for any mapped file that is missing, and it can report missing or malformed files as
 * (path, message) pairs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Mint;
using Newtonsoft.Json;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Xaml;
using Mint.Abstractions;
using Mint.Abstractions.Services.DataClasses;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.Peripherals;
using Mint.Laser;
using Mint.OpticalSystem;
using Mint.Sensing;
using Mint.Services;
using Mint.Tools;
using Mint.Tools.MoveMotorSometimes;
using Mint.TrayNotification;
using Serilog;
using Utils;
using System.Diagnostics.CodeAnalysis;
using Microsoft.ApplicationInsights.DataContracts;
using System.Windows.Forms;
using Mint.Abstractions.Services;

namespace Mint
{
    internal partial class MintServer : IDisposable
        , IWavelengthControlInputs
        , IFullMotorsAccess
        , IOpticalConfiguration
        , Services.IExternalNetworkServicesInputs
        , IOpticalConfigurationManagers
        , IMotorAndCalibrationChangesSync
        , Sensing.IPowerMetersServiceInjection
        , IAmbientSensorsServiceInjection
        , IPowerFeedbacksServiceInjection
        , IShutterInterlockControllerInputs
        , ITelemetryMetricCollectorInputs
        , Services.IShutterOpenHoursCounterInputs
        , IMoveMotorSometimesServiceInjection
        , INotificationIconInjection
        {

        /// <summary>
        /// Subscribes to power-mode changes on every call, but runs OnInstanceConstructed only when
        /// the depth is zero.
        /// </summary>
        protected MintServer(PostSharp.Aspects.ConstructorDepth __depth)
        {
            SystemEvents.PowerModeChanged += OnPowerChange;

            if (__depth.IsZero)
            {
                this.OnInstanceConstructed();
            }
        }

        private class EthBoardAddressPatch {
            public string SN { get; set; }
            public string IP { get; set; }
            public int Index { get; set; }
        }
    }
    public class ConfigurationPersister
    {
        private string PathsRoot;
        private Dictionary<Type, string> FilePathMap = new Dictionary<Type, string>();

        private object _FileLock { get; } = new object();

        /// <summary>
        /// A relative map value is joined to a non-blank root, for example root "conf" and "a.json"
        /// give "conf\a.json". A blank or null root leaves every path unchanged.
        /// </summary>
        public ConfigurationPersister(Dictionary<Type, string> filePathMap, string pathsRoot = null)
        {
            PathsRoot = pathsRoot;
            foreach (var item in filePathMap)
            {
                var filePath = item.Value;
                if (!string.IsNullOrWhiteSpace(pathsRoot))
                {
                    filePath = Path.Combine(PathsRoot, filePath);
                }

                FilePathMap.Add(item.Key, filePath);
            }
        }

        /// <summary>
        /// The map stays empty, so FindPath throws for every type unless a subclass overrides it.
        /// </summary>
        public ConfigurationPersister()
        {
        }

        /// <summary>
        /// Throws KeyNotFoundException rather than returning null, so callers never get a path for
        /// an unmapped type.
        /// </summary>
        protected virtual string FindPath(Type type)
        {
            if (!FilePathMap.TryGetValue(type, out var path))
            {
                throw new KeyNotFoundException($"Type {type} not found in FilePathMap.");
            }

            return path;
        }

        [MethodImpl(MethodImplOptions.NoOptimization | MethodImplOptions.NoInlining)]
        public void SaveToFile<T>(T conf) where T : new()
        {
            // Uses the runtime type, not T, so a derived instance is looked up under its own type.
            // A null conf throws here, before the try.
            var type = conf.GetType();
            // FindPath is outside the try, so an unmapped type reaches the caller instead of being
            // logged.
            var path = FindPath(type);
            try
            {
                // Only SaveToFile and ReadFromFile take this lock, and only within one instance.
                lock (_FileLock)
                {
                    FileSystemHelpers.AtomicWriteAllText(path, JsonConvert.SerializeObject(conf, Formatting.Indented));
                }
            }
            catch (Exception exc)
            {
                // Write failures are swallowed after critical telemetry and a warning log, so the
                // caller never learns that the save failed.
                ApplicationInsightsWeaver.Logger.TrackException(new ExceptionTelemetry(exc)
                {
                    SeverityLevel = SeverityLevel.Critical,
                });
                Log.Warning(exc, $"Saving file to path {path} failed.");
            }
        }

        public T ReadFromFile<T>() where T : new()
        {
            // Looks up the path by the declared type T, unlike SaveToFile, which uses the runtime
            // type.
            var type = typeof(T);
            var path = FindPath(type);
            lock (_FileLock)
            {
                // File.ReadAllText throws when the file is missing. The lock keeps this read from
                // overlapping a save made by this instance.
                return JsonSerializationHelpers.ParseFromStringNoThrow<T>(File.ReadAllText(path));
            }
        }

        public void CreateDefaultFilesIfDontExist()
        {
            foreach (var item in FilePathMap)
            {
                if (!File.Exists(item.Value))
                {
                    // Needs a public parameterless constructor, because the map's key types have
                    // no new() constraint.
                    var defaultObj = Activator.CreateInstance(item.Key);
                    FileSystemHelpers.AtomicWriteAllText(item.Value, JsonConvert.SerializeObject(defaultObj, Formatting.Indented));
                }
            }
        }

        public List<Tuple<string, string>> CheckFilesSanity()
        {
            var ret = new List<Tuple<string, string>>();
            foreach (var item in FilePathMap)
            {
                if (!File.Exists(item.Value))
                {
                    ret.Add(Tuple.Create($"{item.Value}", "File not found."));
                }
                else
                {
                    // Reflection is used because the generic argument is known only at runtime. A
                    // non-blank return is taken as the problem text for that file.
                    var check = (string)typeof(JsonSerializationHelpers).GetMethod(nameof(JsonSerializationHelpers.CheckJsonFileSanity)).MakeGenericMethod(item.Key).Invoke(null, new object[] { item.Value });
                    if (!string.IsNullOrWhiteSpace(check))
                    {
                        ret.Add(Tuple.Create($"{item.Value}", check));
                    }
                }
            }
            // An empty list means every mapped file exists and passed its check.
            return ret;
        }
    }
}
