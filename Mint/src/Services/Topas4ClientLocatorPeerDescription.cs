using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using LibGit2Sharp;
using UdpLocatorV2;

namespace Mint.Services
{
    /// <summary>
    /// <see cref="PeerDescription"/> for Topas4 client device.
    /// Used to find Topas4 clients
    /// </summary>
    /// <seealso cref="PeerDescription" />
    public class Topas4ClientLocatorPeerDescription : PeerDescription
    {        
        #region Properties

        /// <summary>
        /// Gets the identifier. (used to exclude irrelevant services)
        /// </summary>
        /// <value>The identifier.</value>
        public override string Identifier { get; } = $"Topas4-Client";

        public List<string> SerialNumbers { get; private set; } = new List<string>();
        /// <summary>
        /// ClientName stays "Undefined" unless a constructor or caller sets it.
        /// </summary>
        public string ClientName { get; set; } = "Undefined";
      
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Topas4ClientLocatorPeerDescription"/> class.
        /// </summary>
        /// <param name="connectedSerials">list of connected serials</param>
        /// <param name="clientName">client name</param>
        public Topas4ClientLocatorPeerDescription(List<string> connectedSerials, string clientName)
        {
            // Keeps the caller's list, not a copy.
            SerialNumbers = connectedSerials;
            ClientName = clientName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Topas4ClientLocatorPeerDescription"/> class.
        /// </summary>
        public Topas4ClientLocatorPeerDescription()
        {
        }
        #endregion

        public override string ToString()
        {
            // Example: serials A1 and B2 give "A1, B2". An empty list gives an empty string, and a
            // null list makes string.Join throw.
            return string.Join(", ", SerialNumbers);
        }
    }
}
