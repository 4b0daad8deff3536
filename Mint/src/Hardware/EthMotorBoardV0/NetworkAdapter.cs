using System;
using System.Net;

namespace EthInterfaces
{
    /// <summary>
    /// One IPv4 address of a local network adapter.
    /// </summary>
    public class NetworkAdapter
    {
        public string Description { get; set; }
        public bool IsOperating { get; set; }
        public IPAddress IPAddress { get; set; }
        public IPAddress Mask { get; set; }
        public string IPAddressAsString => IPAddress?.ToString();

        /// <summary>
        /// Time since this process first saw the adapter operating; zero while it is down.
        /// </summary>
        public TimeSpan UpTime { get; set; }
    }
}
