using System.Collections.Generic;
using System.Linq;

namespace Mint.Hardware.PiezoV0
{
    public static class PiezoMotorBoardV0VersionControl
    {
        /// <summary>
        /// Creates a dictionary of piezo-available features as a function of Firmware version.
        /// </summary>
        public enum BoardFeatures
        {
            VoltageRamping
        }

        /// <summary>
        /// Each feature maps to the lowest firmware version that supports it; a board at or above
        /// that version has the feature.
        /// </summary>
        public static Dictionary<BoardFeatures, System.Version> BoardVersionFeatures { get; } = new Dictionary<BoardFeatures, System.Version>
            {
                {BoardFeatures.VoltageRamping, System.Version.Parse("1.18.0")}
            };

        // Get available board features for a given firmware version.
        // Done this way to bypass the C++ style "list.contains" method;
        // .contains() requires exact key,value match here, and the available features
        // are not 1:1 with vesion numbers on same releases.
        public static List<BoardFeatures> GetAvailableFirmwareFeatures(System.Version version)
        {
            // A board with no known version is treated as supporting no features.
            if (version == null)
            {
                return new List<BoardFeatures>();
            }

            // For example, version 1.18.0 or 1.19 yields VoltageRamping, while 1.17.5 yields an
            // empty list.
            return BoardVersionFeatures
                .Where(entry => version.CompareTo(entry.Value) >= 0)
                .Select(entry => entry.Key)
                .ToList();
        }
    }
}
