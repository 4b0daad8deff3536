/*
 * Describes a thermo logger found on the network and turns its reported version strings into
 * Version values for the firmware updater.
 */
using System;
using System.Linq;
using System.Net;
using UdpLocatorV2;

namespace Mint.Hardware.ThermoLogger
{
    public class ThermoLoggerLocationDescription : PeerDescription, Mint.Abstractions.Services.IDeviceLocationForFWUpdate
    {
        public string HardwareAddress { get; set; }
        public bool IsInBootloaderMode { get; set; }
        public string BoardName { get; set; }
        public string HardwareVersion { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? BootloaderVersion { get; set; }
        /// <summary>
        /// Exposes the inherited Address through the update interface.
        /// </summary>
        IPAddress Mint.Abstractions.Services.IDeviceLocationForFWUpdate.Address => Address;
        /// <summary>
        /// Reading either parsed version throws when its string is null, since the string is used
        /// without a check.
        /// </summary>
        public Version FirmwareVersionParsed => ParseVersionInSomeFormat(FirmwareVersion!);
        public Version BootloaderVersionParsed => ParseVersionInSomeFormat(BootloaderVersion!);

        /// <summary>
        /// Dotted text such as "1.2.3" goes to Version.Parse; anything else must be a decimal
        /// integer in packed form.
        /// </summary>
        private static Version ParseVersionInSomeFormat(string version)
        {
            if (version.Contains("."))
                return Version.Parse(version);
            return ParseVersionFromInt(int.Parse(version, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Takes the major number from bits 16-19, the minor from bits 8-15 and the build from bits
        /// 0-7. For example, 66051 (0x010203) becomes 1.2.3, and bits above 19 are dropped.
        /// </summary>
        private static Version ParseVersionFromInt(int version)
        {
            return new Version((version >> 16) & 0x0F, (version >> 8) & 0xFF, (version) & 0xFF);
        }


        public override string Identifier => "ThermoLogger";
    }
}
