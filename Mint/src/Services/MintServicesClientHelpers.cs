/*
 * Client-side helpers that look up servers and clients through UdpServiceFinder and build a
 * JSON-over-HTTP proxy for a server service contract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Mint.Abstractions.Generic;
using UdpLocatorV2;

namespace Mint.Services
{
    public static class MintServicesClientHelpers
    {
        public static List<Topas4LocatorPeerDescription> LocateDevices()
        {           
            // !CallerHasAccessRights sorts false before true, so accessible devices come first,
            // each group ordered by serial number.
            return UdpServiceFinder.Find(new Topas4LocatorPeerDescription(), 500).OrderBy(x => !x.CallerHasAccessRights).ThenBy(x => x.SerialNumber).ToList();
        }

        public static List<Topas4ClientLocatorPeerDescription> LocateClients()
        {
            return UdpServiceFinder.Find(new Topas4ClientLocatorPeerDescription(), 500);
        }

        public static T GetServerService<T>(IPAddress ipAddress, int port, string serialNumber, uint version, double sendTimeoutSeconds = 5, bool perCallContext = false) where T : class
        {
            var urlPostPort = RestServicesURLs.BuildUrlPostPort(serialNumber, typeof(T), version);
            var address = new Uri(string.Format("http://{0}:{1}/{2}", ipAddress.ToString(), port, urlPostPort));

            // When perCallContext is set, a binding with a new scope per call is used instead of
            // the shared one.
            if (perCallContext)
                return Utils.RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<T>(TimeSpan.FromSeconds(sendTimeoutSeconds), address);

            return Utils.RestClientUtils.CreateHttpJsonBinding<T>(TimeSpan.FromSeconds(sendTimeoutSeconds), address);
        }
    }
}
