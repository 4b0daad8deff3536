/*
 * Describes a Topas4 service peer for locator announcements: its serial number, REST port, whether
 * the caller has access rights, its web page and public API addresses, and a list of motor boards.
 * The peer description overrides Identifier with the fixed text "Topas4" and ToString with serial
 * number and port. Each motor board entry carries an index, an address and a hardware type.
 */
using UdpLocatorV2;
using System.Collections.Generic;
using Newtonsoft.Json;
using Mint.Configuration;
using System.Runtime.CompilerServices;

namespace Mint.Services
{    
    public class MotorBoardDescriptionForLocator
    {
        public int BoardIndex { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// The hardware type is written to and read from JSON as the enum member name instead of
        /// its number, and stays Topas3_V0 when it is never set.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MotorsHardwareType HardwareType { get; set; } = MotorsHardwareType.Topas3_V0;

        public MotorBoardDescriptionForLocator() { }
    }

    /// <summary>
    /// Describes the TOPAS service module
    /// </summary>
    public class Topas4LocatorPeerDescription: PeerDescription
    {
        public override string Identifier
        {
            get { return "Topas4"; }
        }

        /// <summary>
        /// The serial number of the instrument
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// The port where the service rest services are exposed
        /// </summary>
        public int RestPort { get; set; }

        /// <summary>
        /// Whether the request caller a trusted identity
        /// </summary>
        public bool CallerHasAccessRights { get; set; }
        public string WebPageAddress { get; set; }
        public string PublicApiRestUrl_Version0 { get; set; }
        /// <summary>
        /// The list is created here so that an instance built with either constructor has an empty
        /// list instead of null, because neither constructor fills it.
        /// </summary>
        public List<MotorBoardDescriptionForLocator> MotorBoards { get; set; } = new List<MotorBoardDescriptionForLocator>();
        public Topas4LocatorPeerDescription(string serialNumber, int restPort, bool callerHasAccessRights, string webPageAddress, string publicApiRestUrl)
        {
            SerialNumber = serialNumber;
            RestPort = restPort;
            CallerHasAccessRights = callerHasAccessRights;
            WebPageAddress = webPageAddress;
            PublicApiRestUrl_Version0 = publicApiRestUrl;
        }
        public override string ToString()
        {
            // For example, serial number "SN1" and port 8000 give "SN1 8000".
            return $"{SerialNumber} {RestPort}";
        }
        /// <summary>
        /// Leaves every property at its default, with MotorBoards still an empty list.
        /// </summary>
        public Topas4LocatorPeerDescription()
        {

        }
    }
}
