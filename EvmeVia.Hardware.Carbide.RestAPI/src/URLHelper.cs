/*
 * Supplies the default host and port for each of the two controller types and builds their
 * versioned base URIs. Each default address is parsed again on every get.
 */
using System;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    public static class URLHelper
    {
        public static System.Net.IPAddress DefaultCarbideIPAddress { get { return System.Net.IPAddress.Parse("192.168.11.251"); } }
        public static int CarbidePort { get { return 20010; } }
        public static Uri CarbideSubAPIAddress(System.Net.IPAddress address)
        {
            return new Uri(String.Format("http://{0}:{1}/v1/", address.ToString(), CarbidePort));
        }

        public static System.Net.IPAddress DefaultCarbideToradexIPAddress { get { return System.Net.IPAddress.Parse("192.168.240.10"); } } 

        public static int CarbideToradexPort { get { return 20018; } } 
        /// <summary>
        /// Same pattern as the method above, but on port 20018.
        /// </summary>
        public static Uri CarbideSubToradexAPIAddress(System.Net.IPAddress address)
        {
            return new Uri(String.Format("http://{0}:{1}/v1/", address.ToString(), CarbideToradexPort));
        }
    }
}
