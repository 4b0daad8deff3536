/*
 * Lists the host's network interfaces as one NetworkAdapter entry per IPv4 address, and tests
 * whether an address lies in an adapter's subnet. Across calls, GetAllAdapters remembers when each
 * interface was first seen operating. UpTime therefore grows while the interface stays up and
 * starts again from zero after it goes down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EthInterfaces
{
    /// <summary>
    /// Lists the local adapters' IPv4 addresses and checks which subnet a board address is in.
    /// </summary>
    public static class EthIntefaceHelper
    {
        /// <summary>
        /// Keyed by interface Id, and shared by every call and thread, hence the concurrent
        /// dictionary.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> FirstSeenUp = new ConcurrentDictionary<string, DateTime>();

        public static List<NetworkAdapter> GetAllAdapters()
        {
            var ret = new List<NetworkAdapter>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback reports Unknown under Mono, yet carries traffic.
                bool operating = nic.OperationalStatus == OperationalStatus.Up
                    || (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback && nic.OperationalStatus == OperationalStatus.Unknown);
                // The first sighting while operating stores the current time, and later sightings
                // keep it. An interface that is not operating gets an UpTime near zero.
                var since = operating ? FirstSeenUp.GetOrAdd(nic.Id, DateTime.UtcNow) : DateTime.UtcNow;
                if (!operating)
                {
                    // Dropping the entry makes the next sighting while operating restart the
                    // uptime from zero.
                    FirstSeenUp.TryRemove(nic.Id, out _);
                }
                // An interface with several IPv4 addresses yields one entry per address, and one
                // with no IPv4 address yields none.
                foreach (var ua in nic.GetIPProperties().UnicastAddresses.Where(d => d.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    ret.Add(new NetworkAdapter
                    {
                        Description = nic.Description,
                        IsOperating = operating,
                        IPAddress = ua.Address,
                        Mask = ua.IPv4Mask ?? IPAddress.Any,
                        UpTime = DateTime.UtcNow - since
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// True when <paramref name="ip"/> is in the subnet given by the interface address and mask.
        /// </summary>
        public static bool CheckIsIPInRangeForInterface(IPAddress interfaceAddress, IPAddress mask, IPAddress ip)
        {
            byte[] a = interfaceAddress.GetAddressBytes(), m = mask.GetAddressBytes(), b = ip.GetAddressBytes();
            // An IPv4 address against an IPv6 one, or a mask of a different length, never matches.
            if (a.Length != b.Length || m.Length != a.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if ((a[i] & m[i]) != (b[i] & m[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
