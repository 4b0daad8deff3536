using System.Net;
using Newtonsoft.Json;

namespace UdpLocatorV2
{
    /// <summary>
    /// What a service tells about itself when a finder asks for its <see cref="Identifier"/>.
    /// Derived classes add their own public properties; all travel as JSON in the reply.
    /// </summary>
    public abstract class PeerDescription
    {
        /// <summary>
        /// Kind of service; a finder only collects replies carrying the identifier it asked for.
        /// </summary>
        public abstract string Identifier { get; }

        /// <summary>
        /// Unique per running sender, so replies arriving through several interfaces count once.
        /// </summary>
        public string SenderGUID { get; set; }

        /// <summary>
        /// Machine name of the sender.
        /// </summary>
        public string PcName { get; set; }

        /// <summary>
        /// Address the reply came from; set by the finder.
        /// </summary>
        [JsonIgnore]
        public IPAddress Address { get; set; }

        /// <summary>
        /// True when the reply came from one of this computer's own addresses; set by the finder.
        /// </summary>
        [JsonIgnore]
        public bool IsSameComputer { get; set; }

        [JsonIgnore]
        public IPAddress AddressLoopBackIfSamePC => IsSameComputer ? IPAddress.Loopback : Address;
    }
}
