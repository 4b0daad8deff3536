using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Mint.Services;
using Utils;
using Xunit;

namespace Mint.Tests.Mint
{
    [ServiceContract]
    public interface IAccessProbeService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/Value", Method = "DELETE")]
        void Delete();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AccessProbeService : IAccessProbeService
    {
        public void Delete()
        {
        }
    }

    public class AccessControlTests
    {
        /// <summary>
        /// Sends a DELETE with a one-byte JSON body and a 10 second timeout. Returns the status
        /// code whether the call succeeds or ends in an HTTP error reply.
        /// </summary>
        private static int Delete(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "DELETE";
            request.ContentType = "application/json";
            request.Timeout = 10000;
            using (var body = request.GetRequestStream())
            {
                body.Write(new[] { (byte)'4' }, 0, 1);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return (int)response.StatusCode;
            }
        }

        /// <summary>
        /// Refused PUTs run over HTTP in Server/ShutterAndAccessTests; Mono leaves the caller's
        /// address out of a DELETE, so the filter finds it another way.
        /// </summary>
        [Fact]
        public void OnlyWhitelistedCallersMayDelete()
        {
            // Binding to port 0 lets the system choose a free port. The port is read and then
            // released so both web service hosts can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var local = new IpAddressOrPCNameFilter();
            local.AddIPToWhiteList("127.0.0.1");
            // Both hosts share the port but use different paths, so a request's path selects which
            // filter checks the caller.
            var hosts = new[]
            {
                RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(port, "SN/v0/Local", new AccessProbeService(), typeof(IAccessProbeService),
                    new List<IServiceBehavior> { new IPAddressFilterBehaviorAttribute(local.CheckIpAddress) }, "Local", null),
                RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(port, "SN/v0/Other", new AccessProbeService(), typeof(IAccessProbeService),
                    new List<IServiceBehavior> { new IPAddressFilterBehaviorAttribute(new IpAddressOrPCNameFilter().CheckIpAddress) }, "Other", null),
            };
            try
            {
                var url = "http://127.0.0.1:" + port + "/SN/v0/";
                Assert.Equal(200, Delete(url + "Local/Value"));
                Assert.Equal(403, Delete(url + "Other/Value"));
            }
            finally
            {
                // Aborts both hosts whatever the outcome. The null-conditional call skips any
                // entry that is null.
                Array.ForEach(hosts, h => h?.Abort());
            }
        }
    }
}
