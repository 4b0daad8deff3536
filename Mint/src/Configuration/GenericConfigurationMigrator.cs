/*
 * Upgrades a versioned configuration by running the subclass's migrators in ascending version
 * order. Each migrator applies only when the object's version is older than its own. Work happens
 * on JSON deep clones, so the caller's object is not modified.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace Mint.Configuration
{
    public abstract class GenericConfigurationMigrator<T> where T : IHaveVersion, new()
    {
        public abstract List<SingleVersionMigrator> GetMigrators();

        public Tuple<bool, T> Migrate(T old)
        {
            T intermidiate = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(old);
            foreach (var migrator in GetMigrators().OrderBy(d => d.Version))
            {
                intermidiate = MigrateTo_X(intermidiate, migrator);
            }


            bool hadToConvert = JsonConvert.SerializeObject(old) != JsonConvert.SerializeObject(intermidiate);

            return Tuple.Create(hadToConvert, intermidiate);
        }

        private static T MigrateTo_X(T old, SingleVersionMigrator migrator)
        {
            // A migrator whose version is not newer than the object's is skipped, and the same
            // instance passes on unchanged.
            if (IsVersionOlderThan(old.Version, migrator.Version))
            {
                var copyForMigration = JsonSerializationHelpers.DeepCloneUsingJsonSerialization(old);
                migrator.Migrate(copyForMigration);
                copyForMigration.Version = migrator.Version.ToString();
                return copyForMigration;
            }
            else
            {
                return old;
            }
        }

        private static bool IsVersionOlderThan(string version, Version comparedTo)
        {
            // A null or empty version counts as older than every migrator, so all of them run.
            if (string.IsNullOrEmpty(version))
            {
                return true;
            }
            else
            {
                // Version.Parse throws on a malformed version string, which aborts the whole
                // migration.
                Version toMigrate = Version.Parse(version);
                return toMigrate < comparedTo;
            }
        }





        public abstract class SingleVersionMigrator
        {
            public abstract Version Version { get; }

            public abstract void Migrate(T old);

        }
    }
}
