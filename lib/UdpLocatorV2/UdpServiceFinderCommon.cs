using System.Net;

namespace UdpLocatorV2
{
    /// <summary>
    /// Multicast group and port on which senders listen for discovery requests.
    /// </summary>
    public static class UdpServiceFinderCommon
    {
        public static IPAddress MulticastIP { get; } = IPAddress.Parse("239.255.76.86");

        public static int MulticastPort { get; } = 47686;
    }
}
