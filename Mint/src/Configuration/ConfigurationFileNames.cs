/*
 * Defines the fixed relative JSON file names under which each configuration and state document is
 * stored. The State-prefixed names place their files in a State subfolder, written with a Windows
 * backslash separator.
 */
using System;
using System.Windows.Threading;
using Utils;


namespace Mint.Configuration
{
    public static class ConfigurationFileNames
    {
        public static string Motors => "Motors.json";
        public static string General => "General.json";
        public static string Separation => "SeparationDevices.json";
        public static string Optical => "OpticalDevices.json";
        public static string SavedMotorPositions => "SavedMotorPositions.json";
        public static string Presets => "Presets.json";
        public static string DefaultUserPreferences => "DefaultUserPreferences.json";
        public static string AccessControl => "AccessControl.json";
        /// <summary>
        /// The interpolated strings here have no placeholders, so each evaluates to the same
        /// constant text on every read.
        /// </summary>
        public static string ActualOutput => $"State\\Output.json";
        public static string MoveMotorSometimesState => $"State\\MoveMotorSometimes.json";
        public static string MotorPositions => $"State\\MotorPositions.json";
        public static string ConfigBackupState => $"State\\ConfigBackup.json";
        public static string OutputOpenHours => $"State\\OutputOpenHours.json";
        public static string Shutter => "Shutter.json";
        public static string LaserControl => "LaserControl.json";
        public static string GeneralLogConfig => "Loggers.json";

        /// <summary>
        /// Passing true to Obsolete turns any use of this name into a compile error rather than a
        /// warning.
        /// </summary>
        [Obsolete("Moved to sensing" , true)]
        public static string PowerMetersConfig => "PowerMeters.json";
        public static string SensingConfig => "Sensing.json";
        public static string MoveMotorSometimes => "MoveMotorSometimes.json";
    }
}
