/*
 * WCF web contract exposing the latest ambient sensor readings as an HTTP GET at /State.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services {
    [ServiceContract()]
    public interface IAmbientSensorsService {
        [OperationContract]
        [System.ServiceModel.Web.WebGet(UriTemplate = "/State")]
        [Description("Get last measured values for all integrated ambient sensors")]
        AmbientSensorsData GetState();
    }
}
