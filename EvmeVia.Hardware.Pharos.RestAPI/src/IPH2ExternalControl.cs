/*
 * WCF REST contract under ExternalControl/. One GET returns the ExternalConfiguration object. Each
 * PUT sets one external source as a string, or sets the target external RA frequency as a double,
 * read from the request body.
 */
using EvmeVia.Hardware.Pharos.RestAPI.Objects;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EvmeVia.Hardware.Pharos.RestAPI
{
	[ServiceContract]
	public interface IPH2ExternalControl
	{
		/// <summary>
		/// This signature does not limit which source strings are accepted; it takes whatever text
		/// the body carries.
		/// </summary>
		[OperationContract, WebInvoke(UriTemplate = "ExternalControl/PpTriggerSource", Method = "PUT")]
		void SetPPTriggerSource(string source);

		[OperationContract, WebInvoke(UriTemplate = "ExternalControl/RaSyncSource", Method = "PUT")]
		void SetRATriggerSource(string source);

		[OperationContract, WebGet(UriTemplate = "ExternalControl")]
		ExternalConfiguration GetExternalConfiguration();

		[OperationContract, WebInvoke(UriTemplate = "ExternalControl/PpVoltageControlSource", Method = "PUT")]
		void SetPPVoltageSource(string source);

		[OperationContract, WebInvoke(UriTemplate = "ExternalControl/TargetExternalRaFrequency", Method = "PUT")]
		void SetTargetExternalRaReprate(double reprate);

		[OperationContract, WebInvoke(UriTemplate = "ExternalControl/FecControlSource", Method = "PUT")]
		void SetFECSource(string source);
	}

	public enum PPSyncSource
	{
		Internal,
		ExternalActiveLow,
		ExternalActiveHigh
	}
}
