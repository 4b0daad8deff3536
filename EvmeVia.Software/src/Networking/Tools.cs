/*
 * Returns the host's DNS domain name as reported by IPGlobalProperties, or null when no network is
 * available or any step throws.
 */
using System;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets; 

namespace EvmeVia.Software.Networking
{
    public class Tools
    {
        public static string GetLocalDomain()
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable() == false)
                    return null;
                IPHostEntry host;
                IPAddress[] localIP;
                // A failed host-name resolution throws a SocketException, which the catch turns
                // into null.
                host = Dns.GetHostEntry(Dns.GetHostName());
                localIP = host.AddressList;

                int ipPosition;
                for (ipPosition = 0; ipPosition < localIP.Length; ipPosition++)
                {
                    if (localIP[ipPosition].AddressFamily == AddressFamily.InterNetwork)
                        break;
                }
                return IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
