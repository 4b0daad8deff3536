/*
 * WCF REST contract for the advanced endpoint: two GETs, relative to the versioned base URI, that
 * return the preset list and the full AdvancedData document.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using EvmeVia.Hardware.Carbide.RestAPI;

 //! Contains Carbide Rest API implementation
namespace EvmeVia.Hardware.Carbide.RestAPI
{
    [ServiceContract]
    public interface IAdvandcedInterfaceV3_6
    {
        [OperationContract]
        [WebGet(UriTemplate = "Advanced/Presets")]
        List<PresetData> GetPresets();

        [OperationContract]
        [WebGet(UriTemplate = "Advanced")]
        AdvancedData GetAdvancedData();
    }
}
