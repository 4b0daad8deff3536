using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace UdpLocatorV2
{
    /// <summary>
    /// Answers discovery requests: listens on the locator port of every local address (and on the
    /// locator group through loopback) and replies to the caller with its description as JSON when
    /// the requested identifier matches.
    /// </summary>
    public class UdpServiceSender : IDisposable
    {
        private readonly Func<IPEndPoint, PeerDescription> descriptionProvider;
        private readonly UdpClient listener;
        private readonly string senderGuid = Guid.NewGuid().ToString();
        private volatile bool disposed;

        public UdpServiceSender(PeerDescription description) : this(caller => description)
        {
        }

        /// <summary>
        /// The provider builds the description for each caller.
        /// </summary>
        public UdpServiceSender(Func<IPEndPoint, PeerDescription> descriptionProvider)
        {
            this.descriptionProvider = descriptionProvider;
            listener = new UdpClient();
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, UdpServiceFinderCommon.MulticastPort));
            // Several services on one computer share the port; only a group datagram reaches them all.
            listener.JoinMulticastGroup(UdpServiceFinderCommon.MulticastIP, IPAddress.Loopback);
            new Thread(ReceiveLoop) { IsBackground = true, Name = "UdpServiceSender" }.Start();
        }

        /// <summary>
        /// All IPv4 addresses of the interfaces that are up, loopback included.
        /// </summary>
        public static List<IPAddress> FindAllLocalIPs()
        {
            var result = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .ToList();
            if (!result.Contains(IPAddress.Loopback))
                result.Add(IPAddress.Loopback);
            return result;
        }

        private void ReceiveLoop()
        {
            while (!disposed)
            {
                try
                {
                    IPEndPoint caller = null;
                    var request = JObject.Parse(Encoding.UTF8.GetString(listener.Receive(ref caller)));
                    var description = descriptionProvider(caller);
                    if (description == null || (string)request["Identifier"] != description.Identifier)
                        continue;
                    description.SenderGUID = senderGuid;
                    description.PcName = Environment.MachineName;
                    var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(description));
                    listener.Send(reply, reply.Length, caller);
                }
                catch (Exception e)
                {
                    // Other traffic on the port (not JSON) is ignored; a closed socket ends the loop.
                    if (!disposed)
                        Log.Verbose("UdpServiceSender ignored a datagram: " + e.Message);
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener.Close();
        }
    }
}
