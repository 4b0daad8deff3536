/*
 * Manages stored output presets over HTTP. SaveCurrent stores the current wavelength, interaction
 * and motor tuning under a name and returns a GUID string. That GUID is the key that Delete and
 * SetOutput read from the request body. Renaming goes through a PresetNameData body. SetOutput
 * returns the same WavelengthCalculationResult type as the wavelength service, so its outcome can
 * be checked in the same way.
 */
using Mint.OpticalSystem;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Mint.Services
{
    [ServiceContract]
    public interface IPresetsService
    {
        /// <summary>
        /// Gets all output presets
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/Presets")]
        [Description("Get all output presets.")]
        List<PresetData> GetAll();

        /// <summary>
        /// Adds new preset
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/SaveCurrent", Method = "POST")]
        [Description("Add new preset from currently set wavelength, interaction and motors tuning. Pass name. Returns GUID.")]
        string SaveCurrent(string name);

        /// <summary>
        /// Overwrites preset name
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Name", Method = "POST")]
        [Description("Sets new name for specified preset.")]
        void SetName(PresetNameData data);

        /// <summary>
        /// Deletes preset
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Preset", Method = "DELETE")]
        [Description("Delete existing preset. Pass GUID.")]
        void Delete(string GUID);

        /// <summary>
        /// Sets output preset
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/Output", Method = "PUT")]
        [Description("Set preset. Pass GUID.")]
        WavelengthCalculationResult SetOutput(string GUID);
    }
}
