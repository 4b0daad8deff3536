using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Serilog;
using WCFRestHelpGenerator.Generator;

namespace Utils
{
    /// <summary>
    /// Hosting of REST services (WCF WebServiceHost) and the port checks around it. URL
    /// reservations, firewall rules and admin rights are Windows (netsh) matters; on this
    /// platform nothing is reserved, so those helpers report nothing missing and do nothing.
    /// </summary>
    public static class RESTHostHelpers
    {
        /// <summary>
        /// TCP ports that are listened on or used by a connection on this computer.
        /// </summary>
        public static List<int> GetUsedTCPPorts()
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            return properties.GetActiveTcpListeners().Select(e => e.Port)
                .Concat(properties.GetActiveTcpConnections().Select(c => c.LocalEndPoint.Port))
                .Distinct().ToList();
        }

        public static bool CheckIfPermissionsAreMissing(int port, string subAddress) => false;

        public static bool CheckIfTCPPortRightsHasDirectionIn(int port) => true;

        public static bool CheckIfThisApplicationHasRights() => true;

        public static bool HasThisUserAdminRights() => false;

        public static void AllowThisAPplicationThroughFirewall()
        {
        }

        public static void AllowTCPPortTroughFirewallDirectionIn(int port)
        {
        }

        public static void AllowUDPPortTroughFirewallDirectionIn(int port)
        {
        }

        /// <summary>
        /// The netsh commands that reserve the port's URLs and open it in the firewall: none here.
        /// </summary>
        public static List<string> GetNetshURLAndFirewallCommands(int port) => new List<string>();

        public static List<string> GetNetshCommandsOfPortsThatNeedToBeAllowed(int[] ports) => new List<string>();

        public static void RunNetshAsAdmin(string[] commands)
        {
        }

        /// <summary>
        /// Like InitializeAndStartWebServiceHost, with JSON as the default reply format, no
        /// size limit on messages, and a request without a body read as an empty message. The
        /// help page (helpPath, with the sample objects of helpObjects) is rendered by the help
        /// generator, which is not part of this build.
        /// </summary>
        public static WebServiceHost InitializeAndStartWebServiceHostWithNiceHelp(int port, string subAddress, object instance, Type contract, List<IServiceBehavior> behaviors, string helpPath, PremadeObjectFinder helpObjects)
        {
            var binding = new CustomBinding(new EmptyBodyEncodingElement(), new HttpTransportBindingElement { ManualAddressing = true, MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue });
            return OpenHost(port, subAddress, instance, contract, behaviors, binding, new WebHttpBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
        }

        /// <summary>
        /// Hosts the singleton instance at http://host:port/subAddress with the REST (webHttp)
        /// binding and opens it. Returns null when the host cannot be opened.
        /// </summary>
        public static WebServiceHost InitializeAndStartWebServiceHost(int port, string subAddress, object instance, Type contract, List<IServiceBehavior> behaviors)
        {
            return OpenHost(port, subAddress, instance, contract, behaviors, new WebHttpBinding(), null);
        }

        private static WebServiceHost OpenHost(int port, string subAddress, object instance, Type contract, List<IServiceBehavior> behaviors, Binding binding, WebHttpBehavior webBehavior)
        {
            var host = new WebServiceHost(instance, new Uri("http://localhost:" + port + "/" + subAddress.Trim('/')));
            try
            {
                var endpoint = host.AddServiceEndpoint(contract, binding, "");
                if (webBehavior != null)
                    endpoint.Behaviors.Add(webBehavior);
                foreach (var behavior in behaviors ?? new List<IServiceBehavior>())
                {
                    host.Description.Behaviors.Add(behavior);
                }
                host.Open();
                return host;
            }
            catch (Exception e)
            {
                Log.Error(e, "REST host on port " + port + " could not be started.");
                host.Abort();
                return null;
            }
        }
    }
}
