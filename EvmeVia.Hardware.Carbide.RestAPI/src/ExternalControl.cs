/*
 * WCF REST contract and reply shape for trigger configuration. Each setter sends a PUT with a
 * trigger name string to its own sub-path. The GET returns every source in one ExternalControl
 * object. The two enums supply the names: their member names are what the subclass sends and
 * parses.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    [ServiceContract]
    public interface ICarbideExternalControl
    {
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "ExternalControl/AomTriggerSource")]
        void SetPPTriggerSource(string source);

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "ExternalControl/ExternalSyncConfiguration")]
        void SetRATriggerSource(string source);


        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "ExternalControl")]
        ExternalControl GetExternalControl();

    }

    public class ExternalControl
    {
        public string AomTriggerSource { get; set; }
        public string AnalogControlSource { get; set; }
        public string ExternalSyncConfiguration { get; set; }
        public string FastEnergyControlSource { get; set; }
    }


    /// <summary>
    /// Member names, not numeric values, are what travel over the wire.
    /// </summary>
    public enum PPTriggerConfiguration { Internal = 0, ExternalLow, ExternalHigh }
    public enum RATriggerConfiguration { Disabled = 0, PpOpensAndClosesAutomatically, PpClosesOnFrequencyError }
}
