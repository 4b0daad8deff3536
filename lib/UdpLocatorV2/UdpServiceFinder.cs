using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace UdpLocatorV2
{
    /// <summary>
    /// Finds services that run a <see cref="UdpServiceSender"/>: sends a JSON request with the wanted
    /// identifier and collects the replies for the given time.
    /// </summary>
    public static class UdpServiceFinder
    {
        /// <summary>
        /// Asks every local address.
        /// </summary>
        public static List<T> Find<T>(T request, int timeoutMs) where T : PeerDescription
        {
            return Find(request, null, timeoutMs);
        }

        /// <summary>
        /// Asks the given addresses (null: every local address), each by a datagram to its locator port;
        /// this computer's own addresses are asked once, through the locator group on loopback, so that
        /// every service on it answers.
        /// </summary>
        public static List<T> Find<T>(T request, List<IPAddress> addresses, int timeoutMs) where T : PeerDescription
        {
            var found = new List<T>();
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { request.Identifier, SenderGUID = Guid.NewGuid().ToString() }));
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                var localIPs = UdpServiceSender.FindAllLocalIPs();
                var targets = (addresses ?? localIPs)
                    .Select(ip => localIPs.Contains(ip) ? UdpServiceFinderCommon.MulticastIP : ip)
                    .Distinct();
                foreach (var ip in targets)
                {
                    try
                    {
                        client.Send(payload, payload.Length, new IPEndPoint(ip, UdpServiceFinderCommon.MulticastPort));
                    }
                    catch (SocketException e)
                    {
                        Log.Debug("UdpServiceFinder could not ask " + ip + ": " + e.Message);
                    }
                }

                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                while (true)
                {
                    var left = (deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !client.Client.Poll((int)(left * 1000), SelectMode.SelectRead))
                        break;
                    try
                    {
                        IPEndPoint from = null;
                        var reply = JObject.Parse(Encoding.UTF8.GetString(client.Receive(ref from)));
                        if ((string)reply["Identifier"] != request.Identifier)
                            continue;
                        var description = (T)reply.ToObject(request.GetType());
                        if (found.Any(f => f.SenderGUID == description.SenderGUID))
                            continue;
                        description.Address = from.Address;
                        description.IsSameComputer = IsLocalIpAddress(from.Address.ToString());
                        found.Add(description);
                    }
                    catch (Exception e)
                    {
                        Log.Debug("UdpServiceFinder ignored a reply: " + e.Message);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// The IPv4 address of the interface holding the default gateway, else the first
        /// non-loopback one, else loopback.
        /// </summary>
        public static string GetDefaultIP()
        {
            var withGateway = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Any())
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            var ip = withGateway ?? UdpServiceSender.FindAllLocalIPs().FirstOrDefault(a => !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;
            return ip.ToString();
        }

        /// <summary>
        /// True for loopback and for this computer's own addresses.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            if (!IPAddress.TryParse(host, out var ip))
                return false;
            return IPAddress.IsLoopback(ip) || UdpServiceSender.FindAllLocalIPs().Contains(ip);
        }
    }
}
