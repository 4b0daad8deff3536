/*
 * Exposes a single HTTP PUT endpoint that toggles a simulated interlock, so its state can be
 * driven without real hardware.
 */
using Mint.Configuration;
using Mint.ConfSourceControl;
using System;
using System.ComponentModel;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.ServiceModel.Web;
using Serilog;
using static Mint.Services.IGeneralInformationService;

namespace Mint.Services
{
    [ServiceContract]
    public interface IFakeHardwareService
    {

        /// <summary>
        /// The bool is not in the UriTemplate, so WCF reads it from the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/OpenCloseInterlock", Method = "PUT")]
        [Description("Sets fake interlock if parameter is True, closes if false. Works only for fake hardware.")]
        void SetFakeInterlockOpenClose(bool open);

    }

}
