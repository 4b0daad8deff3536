/*
 * Keeps a list of configurations of one client type and tracks the active one by its GUID. Only
 * that list and the GUID are serialized, because of Json.NET opt-in. After construction or
 * deserialization, Setup must run: it makes sure at least one configuration exists and one is
 * active, then wires the active one. Switching the active configuration goes through
 * HandleDevicesConfChanged, which drops the old change subscription, passes the motor-name
 * function on, subscribes to Changed and recomputes the hash. Recomputing the hash also invokes
 * the save callback, so activation and edits both persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mint.Configuration;
using Newtonsoft.Json;
using Utils;

namespace Mint.Configuration
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfigurationManager<T> where T : IConfigurationManagerClient<T>, new()
    {
        /// <summary>
        /// Resolved by GUID on every read, so it follows replacements in the list; it is null when
        /// the GUID matches no entry, for example the empty default GUID.
        /// </summary>
        private T ActiveConfigurationOrNull
        {
            get { return Configurations.FirstOrDefault(x => (x.GUID == ActiveConfigurationGUID)); }
        }

        private bool HasNoActiveConfiguration
        {
            get { return ActiveConfigurationOrNull == null; }
        }

        /// <summary>
        /// Public mutators and the ActiveConfiguration getter take this lock; Monitor is
        /// re-entrant, so nested calls from the same thread do not deadlock.
        /// </summary>
        private object accesLock = new object();

        [JsonProperty]
        private List<T> Configurations { get; set; } = new List<T>();
        /// <summary>
        /// Handed to the active configuration's GetMotorNameFunc on each activation.
        /// </summary>
        public Func<int, string> GetFreshMotorName { get; set; }

        public Action<ConfigurationManager<T>> SaveConfigurationOnChange { get; set; }



        /// <summary>
        /// Throws ArgumentException instead of returning null when no configuration matches
        /// ActiveConfigurationGUID.
        /// </summary>
        public T ActiveConfiguration
        {
            get
            {
                lock (accesLock)
                {
                    if (this.HasNoActiveConfiguration)
                    {
                        throw new ArgumentException("Configuration has no active configuration!");
                    }
                    return ActiveConfigurationOrNull;
                }
            }
        }

        [JsonProperty]
        public string ActiveConfigurationGUID { get; private set; } = "";


        /// <summary>
        /// Not serialized; it starts as the hash of a fresh T and is recomputed on each activation
        /// and on each Changed notification from the active configuration.
        /// </summary>
        [JsonIgnore]
        public string ActiveConfigurationHash { get; private set; } = (new T()).CalculateHash();

        /// <summary>
        /// Leaves both callbacks null, so InitialCheck and every saving mutator would fail until
        /// Setup supplies them.
        /// </summary>
        public ConfigurationManager()
        {
            //NOTE: SKIP DUE TO SERIALIZATION
        }

        /// <summary>
        /// The argument is not read; this supplies a placeholder name function and a no-op save so
        /// the manager is usable without real callbacks.
        /// </summary>
        public ConfigurationManager(bool invalid)
        {
            Setup(x => "Unknown name", y => {; });
            InitialCheck();
        }

        public void Setup(Func<int, string> getFreshMotorName, Action<ConfigurationManager<T>> saveConfigurationOnChange)
        {
            GetFreshMotorName = getFreshMotorName;
            SaveConfigurationOnChange = saveConfigurationOnChange;
            InitialCheck();
        }

        /// <summary>
        /// Ensuring an active configuration must come first, because HandleDevicesConfChanged reads
        /// ActiveConfiguration, which throws when none is active.
        /// </summary>
        private void InitialCheck()
        {
            this.CheckToMakeSureHaveActiveConfiguration();
            this.HandleDevicesConfChanged();
            SaveConfigurationOnChange(this);
        }


        /// <summary>
        /// Function that tests if have suitable configuration, if not creates one
        /// </summary>
        private void CheckToMakeSureHaveActiveConfiguration()
        {
            if (Configurations.Count == 0)
            {
                Configurations.Add(new T() { Name = "Default" });
            }
            // Covers a stale GUID as well as a new list: for example, after the active entry is
            // removed, the first remaining entry becomes active.
            if (HasNoActiveConfiguration)
            {
                T firstConfiguration = this.Configurations.First();
                this.ActiveConfigurationGUID = firstConfiguration.GUID;
                HandleDevicesConfChanged();
            }
        }

        public void AddNewConfiguration(T conf)
        {
            lock (accesLock)
            {
                // Replacement is keyed by GUID, so re-adding an existing GUID drops the old object
                // and appends the new one at the end of the list.
                var prexists = Configurations.FirstOrDefault(x => x.GUID == conf.GUID);
                if (prexists != null)
                {
                    Configurations.Remove(prexists);
                }
                this.Configurations.Add(conf);
                // Re-wiring is needed only when the replaced entry was active, because the active
                // lookup now resolves to the new object whose Changed stream has no subscription
                // yet.
                if (conf.GUID == ActiveConfigurationGUID)
                {
                    HandleDevicesConfChanged();
                }
                SaveConfigurationOnChange(this);
            }
        }

        /// <summary>
        /// Returns the GUID of the added clone, or an empty string when no configuration has the
        /// source GUID.
        /// </summary>
        public string AddNewConfigurationByCloningExisting(string guidOfConfigurationToClone)
        {
            lock (accesLock)
            {
                T dt = this.Configurations.FirstOrDefault(x => x.GUID == guidOfConfigurationToClone);
                if (dt == null)
                {
                    return string.Empty;
                }

                T deepClone = dt.DeepClone();
                var newName = CreateNewName(deepClone.Name, 
                    Configurations.Select(x=>x.Name).ToList()
                    );
                deepClone.Name = newName;

                this.AddNewConfiguration(deepClone);
                return deepClone.GUID;
            }

            // With firstTryName "A" and existing names "A" and "A-copy", the loop goes from "A" to
            // "A-copy" to "A-copy 1" and returns that. After 999 taken names it falls back to the
            // original name.
            string CreateNewName(string firstTryName, List<string> takeNames)
            {
                string firstTestName = firstTryName;
                for (int i = 0; i < 999; i++)
                {
                    if (!takeNames.Contains(firstTestName))
                    {
                        return firstTestName;
                    }
                    firstTestName = firstTryName + "-copy" + (i > 0 ? " " + i : "");
                }
                return firstTryName;
            }
        }

        public void SetNewValueForCurrentlyActive(T conf)
        {
            lock (accesLock)
            {
                if (this.HasNoActiveConfiguration)
                {
                    throw new InvalidOperationException("ConfigurationManager has no active configuration in SetNewValueForCurrentlyActive call.");
                }
                // The new object keeps the old entry's position in the list, and the active GUID
                // follows the new object, so conf need not share the old GUID.
                int oldIndex = Configurations.IndexOf(ActiveConfigurationOrNull);
                Configurations[oldIndex] = conf;
                ActiveConfigurationGUID = conf.GUID;
                HandleDevicesConfChanged();
            }
        }

        public bool RemoveConfiguration(string guid)
        {
            lock (accesLock)
            {
                // Removes every entry with that GUID. The follow-up check then recreates a Default
                // entry or picks the first one if the active configuration was among those
                // removed.
                int countRemoved = this.Configurations.RemoveAll(x => x.GUID == guid);
                CheckToMakeSureHaveActiveConfiguration();
                if (countRemoved > 0)
                {
                    SaveConfigurationOnChange(this);
                }
                return countRemoved > 0;
            }
        }

        /// <summary>
        /// An unknown GUID returns false and leaves the current active configuration unchanged.
        /// </summary>
        public bool SetActiveConfiguration(string guid, bool activateLaserPreset = false)
        {
            lock (accesLock)
            {
                var key = this.Configurations.FirstOrDefault(x => x.GUID == guid);
                if (key == null)
                {
                    return false;
                }

                ActiveConfigurationGUID = guid;
                HandleDevicesConfChanged();
                return true;
            }
        }

        /// <summary>
        /// Returns a new list, so adding or removing items through it does not alter the manager's
        /// own list.
        /// </summary>
        public List<T> GetConfigurations()
        {
            lock (accesLock)
            {
                T[] copy = new T[this.Configurations.Count];
                this.Configurations.CopyTo(copy);
                return copy.ToList();
            }
        }

        /// <summary>
        /// Holds the subscription to the active configuration's Changed stream; it is cleared on
        /// each switch so edits to a formerly active configuration no longer trigger hashing or
        /// saving.
        /// </summary>
        List<IDisposable> StuffToDisposePerDeviceConf = new List<IDisposable>();

        void HandleDevicesConfChanged()
        {
            foreach (IDisposable item in StuffToDisposePerDeviceConf)
            {
                item.Dispose();
            }
            StuffToDisposePerDeviceConf.Clear();
            this.ActiveConfiguration.GetMotorNameFunc = this.GetFreshMotorName;
            this.ActiveConfiguration.UpdateMotorNames();

            StuffToDisposePerDeviceConf.Add(this.ActiveConfiguration.Changed.Subscribe(x =>
            {
                RecalculateHash();
            }));

            RecalculateHash();
        }

        /// <summary>
        /// Hashing and saving are coupled, so every activation and every edit of the active
        /// configuration calls the save callback.
        /// </summary>
        private void RecalculateHash()
        {
            this.ActiveConfigurationHash = this.ActiveConfiguration.CalculateHash();
            SaveConfigurationOnChange(this);
        }
    }
}
