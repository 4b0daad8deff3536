using UdpLocatorV2;

namespace Mint.Abstractions.Services
{
    public class EthMotorBoardPeerDescriptionBase : PeerDescription
    {
        
        /// <summary>
        /// The same identifier for every board instance; it overrides PeerDescription.
        /// </summary>
        public override string Identifier { get { return "EthMotorBoard"; } }

        public bool IsInBootloaderMode { get; set; }

        public string HardwareAddress { get; set; } = "";

        /// <summary>
        /// Useful in case when we have multiple PCs connected to a board.
        /// </summary>
        public string BoardName { get; set; } = "";
    }
}
