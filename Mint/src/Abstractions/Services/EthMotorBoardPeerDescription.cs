using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using UdpLocatorV2;
using System.Globalization;
namespace Mint.Abstractions.Services
{
    public class EthMotorBoardPeerDescription : EthMotorBoardPeerDescriptionBase,IEthMotorBoardPeerDescription, IDeviceLocationForFWUpdate
    {
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string BootloaderVersion { get; set; }

        /// <summary>
        /// Parsed again on every read from the stored string.
        /// </summary>
        public Version FirmwareVersionParsed => ParseVersionInSomeFormat(FirmwareVersion);
        public Version BootloaderVersionParsed => ParseVersionInSomeFormat(BootloaderVersion);

        /// <summary>
        /// Dotted strings are parsed as they are; any other value must be a decimal integer, else
        /// int.Parse throws.
        /// </summary>
        private static Version ParseVersionInSomeFormat(string version)
        {
            if (version.Contains("."))
            {
                return Version.Parse(version);
            }

            return ParseVersionFromInt(int.Parse(version, CultureInfo.InvariantCulture));

        }

        /// <summary>
        /// Fields come from the bytes of the packed integer. Example: 66051 (0x010203) gives 1.2.3.
        /// </summary>
        private static Version ParseVersionFromInt(int version)
        {
            return new Version((version >> 16) & 0x0F, (version >> 8) & 0xFF, version & 0xFF);
        }

        /// <summary>
        /// Address space has been extended to about 65k addresses.
        /// Each address is locked by a board for the device session.
        /// Please update UDPLocatorV2 to 1.3.1 and locate as usal
        /// </summary>
        [Obsolete("Address space has been extended to about 65k addresses. Please update UDPLocatorV2 to 1.3.1 and locate as usal", true)]
        public static List<IPAddress> AllPossibleStaticIPs { get => throw new NotSupportedException(); }

        /// <summary>
        /// Knowing the start of the static IP address is useful for trying to reach boards in case its address
        /// is locked in a arp table
        /// </summary>
        public static string StaticIPStart { get { return "10.1."; } }
    }
}
