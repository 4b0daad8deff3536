// Stands in for the Carbide laser device: serves an object that implements the device's REST contracts
// (the product's demo CarbideDemoV3_6) on 127.0.0.1 in a WCF WebServiceHost, JSON in and out.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using Utils;

namespace CarbideLaser
{
    public static class CarbideLaserHost
    {
        /// <summary>
        /// Opens a host at baseAddress (e.g. http://127.0.0.1:20010/v1/) for one instance of service,
        /// which implements contract; Mono's host takes one contract per address, so a contract that
        /// inherits the device contracts joins them.
        /// </summary>
        public static WebServiceHost Start(object service, Type contract, Uri baseAddress)
        {
            var host = new WebServiceHost(service, baseAddress);
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            var binding = new CustomBinding(new EmptyBodyEncodingElement(), new HttpTransportBindingElement { ManualAddressing = true });
            host.AddServiceEndpoint(contract, binding, "").Behaviors.Add(new WebHttpBehavior { DefaultOutgoingResponseFormat = WebMessageFormat.Json });
            host.Open();
            return host;
        }
    }
}
