/*
 * WCF REST contract for raw register access: both operations POST a parameter object and return a
 * result whose CommandResult text is checked by IsOk and IsTimeout.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EvmeVia.Hardware.Carbide.RestAPI
{
    [ServiceContract]
    public interface IRawInterfaceV3_6
    {
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Raw/GetRegister")]
        GetRegisterResult GetRegister(GetRegisterParams address);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "Raw/SetRegister")]
        SetRegisterResult SetRegister(SetRegisterParams address);
    }
}
