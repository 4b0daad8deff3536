/*
 * Extends the REST adapter for a second controller type that has its own default host and port and
 * also exposes an external-control contract. Each constructor chains to the empty base
 * constructor, then fills the inherited basic and advanced proxies and a third proxy for trigger
 * settings. Trigger settings travel as enum member names. The setters send ToString() of the
 * value. The getters read both strings back from one ExternalControl document and parse them with
 * Enum.Parse.
 */
using System;
using System.ServiceModel;
using BasicLaserInterface;
using EvmeVia.Hardware.Carbide.RestAPI;
using Utils;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    /// <summary>
    /// WCF service behavior asking for one shared instance, no synchronization context and
    /// exception details in faults; it takes effect when the class is hosted as a service.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false, IncludeExceptionDetailInFaults = true)]
    public class CarbideControlToradex : CarbideControl
    {
        /// <summary>
        /// Hides the base class's static property of the same name, so the value returned depends
        /// on which class name it is called through.
        /// </summary>
        public static System.Net.IPAddress DefaultCarbideIPAddress { get { return URLHelper.DefaultCarbideToradexIPAddress; } } 

        protected ICarbideExternalControl ExternalCarbide { get; set; }

        public CarbideControlToradex(string ipAddress, TimeSpan timeOut) : base()
        {
            BasicCarbide = GetServerService<IBasicInterfaceV3_6>(System.Net.IPAddress.Parse(ipAddress), URLHelper.CarbideToradexPort, timeOut);
            AdvancedCarbide = GetServerService<IAdvandcedInterfaceV3_6>(System.Net.IPAddress.Parse(ipAddress), URLHelper.CarbideToradexPort, timeOut);
            ExternalCarbide = GetServerService<ICarbideExternalControl>(System.Net.IPAddress.Parse(ipAddress), URLHelper.CarbideToradexPort, timeOut);
        }

        public CarbideControlToradex(TimeSpan timeOut) : base()
        {
            BasicCarbide = GetServerService<IBasicInterfaceV3_6>(URLHelper.DefaultCarbideToradexIPAddress, URLHelper.CarbideToradexPort, timeOut);
            AdvancedCarbide = GetServerService<IAdvandcedInterfaceV3_6>(URLHelper.DefaultCarbideToradexIPAddress, URLHelper.CarbideToradexPort, timeOut);
            ExternalCarbide = GetServerService<ICarbideExternalControl>(URLHelper.DefaultCarbideToradexIPAddress, URLHelper.CarbideToradexPort, timeOut);
        }

        public void SetRATriggerConfiguration(RATriggerConfiguration config)
        {
            ExternalCarbide.SetRATriggerSource(config.ToString());
        }

        public void SetPPTriggerConfiguration(PPTriggerConfiguration config)
        {
            ExternalCarbide.SetPPTriggerSource(config.ToString());
        }

        public RATriggerConfiguration GetRATriggerConfiguration()
        {
            // Enum.Parse is case-sensitive here and throws ArgumentException when the reported
            // text is not a member name, e.g. Disabled parses but disabled does not.
            return (RATriggerConfiguration)Enum.Parse(typeof(RATriggerConfiguration), ExternalCarbide.GetExternalControl().ExternalSyncConfiguration);
        }

        public PPTriggerConfiguration GetPPTriggerConfiguration()
        {
            return (PPTriggerConfiguration)Enum.Parse(typeof(PPTriggerConfiguration), ExternalCarbide.GetExternalControl().AomTriggerSource);
        }
    }
}
