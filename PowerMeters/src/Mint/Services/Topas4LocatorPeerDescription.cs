/*
 * Announces a Topas4 peer to the UDP locator under the fixed identifier "Topas4", carrying its
 * serial number, REST port, access flag, URLs and motor boards.
 */
using System.Collections.Generic;
using UdpLocatorV2;

namespace PowerMeters.Mint.Services
{
    internal class Topas4LocatorPeerDescription : PeerDescription
    {
        public override string Identifier => "Topas4";

        public string SerialNumber { get; set; }
        public int RestPort { get; set; }
        public bool CallerHasAccessRights { get; set; }
        public string WebPageAddress { get; set; }

        public override string ToString()
        {
            // For example, serial "A1" and port 8000 give "A1 8000"; a null serial concatenates as
            // empty and gives " 8000".
            return (SerialNumber + " " + RestPort.ToString());
        }

        public string PublicApiRestUrl_Version0 { get; set; }
        public List<MotorBoardDescriptionForLocator> MotorBoards { get; set; } = new List<MotorBoardDescriptionForLocator>();
    }
}
