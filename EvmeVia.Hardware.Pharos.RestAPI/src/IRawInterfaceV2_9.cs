/*
 * Single POST endpoint that takes an untyped object array body and returns a string.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EvmeVia.Hardware.Pharos.RestAPI
{
	[ServiceContract]
	public interface IRawInterfaceV2_9
	{
		[OperationContract, WebInvoke(UriTemplate = "/ExecuteWrapperFunction", Method = "POST")]
		string ExecuteWrapperFunction(object[] command);
	}
}
