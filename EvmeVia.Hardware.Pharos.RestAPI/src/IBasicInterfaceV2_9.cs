/*
 * WCF REST contract for the Basic/ resource tree. WebGet operations read single values or the
 * whole BasicData snapshot. PUT operations write target values or the preset index. Parameterless
 * POST operations trigger state changes such as turning on, enabling output or going to standby.
 * Readings come in Actual/Target pairs, and only the Target side has a setter.
 */
using EvmeVia.Hardware.Pharos.RestAPI.Objects;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace EvmeVia.Hardware.Pharos.RestAPI
{
    [ServiceContract]
    public interface IBasicInterfaceV2_9
    {
		[OperationContract, WebGet(UriTemplate = "Basic/ActualPpDivider")]
		int GetActualPpDivider();

		[OperationContract, WebGet(UriTemplate = "Basic/TargetPpDivider")]
		int GetTargetPpDivider();

		/// <summary>
		/// With WebInvoke and no UriTemplate variable, WCF reads the single int parameter from the
		/// PUT request body.
		/// </summary>
		[OperationContract, WebInvoke(UriTemplate = "Basic/TargetPpDivider", Method = "PUT")]
		void SetTargetPpDivider(int targetDivider);

		[OperationContract, WebGet(UriTemplate = "Basic/ActualAttenuatorPercentage")]
		double GetActualAttenuatorPercentage();

		[OperationContract, WebGet(UriTemplate = "Basic/TargetAttenuatorPercentage")]
		double GetTargetAttenuatorPercentage();

		[OperationContract, WebInvoke(UriTemplate = "Basic/TargetAttenuatorPercentage", Method = "PUT")]
		void SetTargetAttenuatorPercentage(double targetPercentage);

		[OperationContract, WebGet(UriTemplate = "Basic/ActualOutputEnergy")]
		double GetActualOutputEnergy();

		[OperationContract, WebGet(UriTemplate = "Basic/ActualRaFrequency")]
		double GetActualRaFrequency();

		/// <summary>
		/// The bare "Basic" path returns the aggregated BasicData object rather than one field, so
		/// callers can read the whole state in one request.
		/// </summary>
		[OperationContract, WebGet(UriTemplate = "Basic")]
		BasicData GetBasicData();

		[OperationContract, WebGet(UriTemplate = "Basic/ActualOutputFrequency")]
		double GetActualOutputFrequency();

		[OperationContract, WebGet(UriTemplate = "Basic/ActualOutputPower")]
		double GetActualOutputPower();

		[OperationContract, WebGet(UriTemplate = "Basic/ActualRaPower")]
		double GetActualRaPower();

		[OperationContract, WebGet(UriTemplate = "Basic/GeneralStatusMessage")]
		string GetGeneralStatusMessage();

		[OperationContract, WebGet(UriTemplate = "Basic/IsOutputEnabled")]
		bool GetIsOutputEnabled();

		[OperationContract, WebInvoke(UriTemplate = "Basic/GoToStandby", Method = "POST")]
		void GoToStandby();

		[OperationContract, WebInvoke(UriTemplate = "Basic/SelectedPresetIndex", Method = "PUT")]
		void SetSelectedPresetIndex(int presetIndex);

		[OperationContract, WebInvoke(UriTemplate = "Basic/ApplySelectedPreset", Method = "POST")]
		void ApplySelectedPreset();

		[OperationContract, WebInvoke(UriTemplate = "Basic/TurnOn", Method = "POST")]
		void TurnOn();

		[OperationContract, WebInvoke(UriTemplate = "Basic/EnableOutput", Method = "POST")]
		void EnableOutput();

		[OperationContract, WebInvoke(UriTemplate = "Basic/CloseOutput", Method = "POST")]
		void CloseOutput();

		[OperationContract, WebInvoke(UriTemplate = "Basic/TurnOff", Method = "POST")]
		void TurnOff();

		/// <summary>
		/// This uses the same URI as the SelectedPresetIndex PUT setter, and WCF picks between them
		/// by HTTP method. WebInvoke with GET acts like WebGet here.
		/// </summary>
		[OperationContract, WebInvoke(UriTemplate = "Basic/SelectedPresetIndex", Method = "GET")]
		int GetSelectedPresetIndex();
	}
}
