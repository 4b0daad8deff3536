using System.Net;

namespace UdpLocatorV2
{
    /// <summary>
    /// The locator port on which senders listen for discovery requests, and the multicast group that
    /// devices such as the ThermoLogger board listen on.
    /// </summary>
    public static class UdpServiceFinderCommon
    {
        public static IPAddress MulticastIP { get; } = IPAddress.Parse("239.255.76.86");

        public static int MulticastPort { get; } = 47686;
    }
}
