using Mint.Hardware;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utils;

namespace Mint.SmoothWavelengthMover
{
    /// <summary>
    /// Vault used to remember Native Units Smooth Mover state in case of a crash (so that the motors could be left in common
    ///  religable state, i.e. not pushed into engine limits). Works just like an old time vault - you put data in, and store it.
    ///  When motors.init is happening, it will restore motor speeds before it finishes. Then, old files are backed up, new are
    ///  loaded and motors are back in initial situation.
    /// </summary>
    internal class MotorSpeedParametersVault
    {
        /// <summary>
        /// Internal structure used to store three central parameters for each motor.
        /// </summary>
        internal class MotorSpeedParameters
        {
            /// <summary>
            /// Native board units, as read from MotorController, unlike PhysicalMotorParameters.
            /// </summary>
            public int Acceleration { get; }
            public int MinVelocity { get; }
            public int MaxVelocity { get; }

            /// <summary>
            /// Lets Json.NET fill the get-only properties through constructor arguments matched by
            /// name.
            /// </summary>
            [JsonConstructor]
            public MotorSpeedParameters(int acceleration, int minVelocity, int maxVelocity)
            {
                this.Acceleration = acceleration;
                this.MinVelocity = minVelocity;
                this.MaxVelocity = maxVelocity;
            }

            public MotorSpeedParameters()
            {
            }
        }

        /// <summary>
        /// Where will we store our stuff?
        /// </summary>
        private static string VaultFile => Path.Combine(ApplicationFolders.ConfigurationFolder, "MotorsSpeedParametersVault.json");

        /// <summary>
        /// Parameters we are going to remember.
        /// </summary>
        private Dictionary<int, MotorSpeedParameters> Parameters { get; set; } = new Dictionary<int, MotorSpeedParameters>();

        /// <summary>
        /// Only Parameters is written to the vault file; these physical values live in memory only.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<int, PhysicalMotorParameters> PhysicalParameters { get; private set; } = new Dictionary<int, PhysicalMotorParameters>();

        public MotorSpeedParametersVault(Dictionary<int, MotorController> motorsToRemember)
        {
            foreach (var motorIndex in motorsToRemember.Keys)
            {
                var motor = motorsToRemember[motorIndex];
                // Add throws on a duplicate index, though keys of a dictionary cannot repeat.
                this.Parameters.Add(motorIndex, new MotorSpeedParameters(motor.Acceleration, motor.MinimalVelocity, motor.MaximalVelocity));

                this.PhysicalParameters.Add(motorIndex, new PhysicalMotorParameters(motor));
            }
        }

        public MotorSpeedParametersVault()
        {
        }

        public void CreateBackupFile()
        {

            // Written atomically so a crash mid-write does not leave a half-written vault that
            // fails to parse on restore.
            FileSystemHelpers.AtomicWriteAllText(VaultFile, JsonConvert.SerializeObject(this.Parameters, Formatting.Indented));
        }

        /// <summary>
        /// If the vault exists, this will restore remembered values to passed motors.
        /// </summary>
        /// <param name="target"></param>
        public static void RestoreFromBackUpFile(Dictionary<int, MotorController> target)
        {
            // No file means there is nothing to restore.
            if (!File.Exists(VaultFile))
                return;

            Dictionary<int, MotorSpeedParameters> vault;

            try
            {
                vault = JsonConvert.DeserializeObject<Dictionary<int, MotorSpeedParameters>>(File.ReadAllText(VaultFile));
            }
            catch (Exception e)
            {
                // An unreadable vault is logged and left on disk, so no motor gets partial
                // settings from it.
                exceptionLogger.logException(e);

                return;
            }


            // The file is deleted only when every stored motor was restored; otherwise it stays
            // for a later attempt.
            if (Restore(vault, target) && File.Exists(VaultFile))
                File.Delete(VaultFile);
        }
        public static void RestoreFromBackupFile(List<Configuration.MotorConfiguration> target)
        {
            if (!File.Exists(VaultFile))
                return;

            Dictionary<int, MotorSpeedParameters> vault;

            try
            {
                vault = JsonConvert.DeserializeObject<Dictionary<int, MotorSpeedParameters>>(File.ReadAllText(VaultFile));
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);

                return;
            }


            if (Restore(vault, target) && File.Exists(VaultFile))
                File.Delete(VaultFile);
        }

        private static bool Restore(Dictionary<int, MotorSpeedParameters> source, Dictionary<int, MotorController> target)
        {
            // Stays true only if every stored index matched an available motor.
            var div = true;
            foreach (var index in source.Keys)
            {
                if (target.ContainsKey(index))
                {
                    var motor = target[index];
                    // An unavailable motor keeps the vault file alive by making the result false,
                    // and is skipped.
                    if (!motor.IsAvailable)
                    {
                        div = false;
                        continue;
                    }
                    var parameters = source[index];
                    // Acceleration is set before the velocities, following the order stored in the
                    // vault.
                    motor.Acceleration = parameters.Acceleration;
                    motor.MinimalVelocity = parameters.MinVelocity;
                    motor.MaximalVelocity = parameters.MaxVelocity;
                }
                else
                    div = false;
            }

            return div;
        }
        private static bool Restore(Dictionary<int, MotorSpeedParameters> source, List<Configuration.MotorConfiguration> target)
        {
            var div = true;
            foreach (var index in source.Keys)
            {
                // Matched on the configuration Index, not the list position; only the first match
                // is updated.
                var motorConfiguration = target.FirstOrDefault(x => x.Index == index);
                if (motorConfiguration != null)
                {

                    var parameters = source[index];
                    motorConfiguration.Acceleration = parameters.Acceleration;
                    motorConfiguration.MinimalVelocity = parameters.MinVelocity;
                    motorConfiguration.MaximalVelocity = parameters.MaxVelocity;
                }
                else
                    div = false;
            }

            return div;
        }

        /// <summary>
        /// Restores from memory and deletes the file whatever the result, even if some motors were
        /// skipped.
        /// </summary>
        public void Restore(Dictionary<int, MotorController> target)
        {
            Restore(this.Parameters, target);
            if (File.Exists(VaultFile))
                File.Delete(VaultFile);
        }
    }

}
