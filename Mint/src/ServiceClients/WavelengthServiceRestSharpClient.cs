#pragma warning disable CS1591

namespace Mint.ServiceClients
{
	using System;
	using System.Collections.Generic;
	using RestSharp;
	using Mint.OpticalSystem;
	using Mint.Services;
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("linqpad temp script", "1.0.0.0")]
	public class WavelengthServiceRestSharpClient : RestSharpHelper, Mint.Services.IWavelengthService
	{
		public WavelengthServiceRestSharpClient(string url) : base(url)
		{
		}

		public WavelengthServiceRestSharpClient()
		{
		}

		public  Mint.Services.OpticalSystemData GetOpticalSystemData()
		{
			
			var _request_ = new RestRequest("/Info", RestSharp.Method.GET);
			return MakeRequestWithReturn<Mint.Services.OpticalSystemData>(_request_, null);
		}

		public  double GetOutputWavelength()
		{
			
			var _request_ = new RestRequest("/Output/Wavelength", RestSharp.Method.GET);
			return MakeRequestWithReturn_double(_request_, null);
		}

		public  string GetOutputInteraction()
		{
			
			var _request_ = new RestRequest("/Output/Interaction", RestSharp.Method.GET);
			return MakeRequestWithReturn_string(_request_, null);
		}

		public  List<Mint.Services.MessageData> GetMessages()
		{
			
			var _request_ = new RestRequest("/Output/Messages", RestSharp.Method.GET);
			return MakeRequestWithReturn<List<Mint.Services.MessageData>>(_request_, null);
		}

		public  Mint.Services.OutputData GetOutput()
		{
			
			var _request_ = new RestRequest("/Output", RestSharp.Method.GET);
			return MakeRequestWithReturn<Mint.Services.OutputData>(_request_, null);
		}

		public  List<Mint.OpticalSystem.BasicInteractionInfo> GetExpandedInteractions()
		{
			
			var _request_ = new RestRequest("/ExpandedInteractions", RestSharp.Method.GET);
			return MakeRequestWithReturn<List<Mint.OpticalSystem.BasicInteractionInfo>>(_request_, null);
		}

		public  bool FinishWavelengthSettingAfterUserActions(Mint.Services.FinishSettingWavelengthOptions options)
		{
			
			var _request_ = new RestRequest("/FinishOutputSettingAfterUserActions", RestSharp.Method.PUT);
			
			
			return MakeRequestWithReturn_bool(_request_, options);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutput(Mint.Services.WavelengthDataSingleInteraction wavelengthData)
		{
			
			var _request_ = new RestRequest("/Output", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutputMultipleInteractions(Mint.Services.WavelengthDataMultipleInteractions wavelengthData)
		{
			
			var _request_ = new RestRequest("/OutputMultipleInteractions", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutputForBackgroundMeasurement(Mint.Services.WavelengthDataSingleInteraction wavelengthData)
		{
			
			var _request_ = new RestRequest("/OutputForBackgroundMeasurement", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutputNoSeparation(Mint.Services.WavelengthDataSingleInteraction wavelengthData)
		{
			
			var _request_ = new RestRequest("/OutputIgnoreSeparation", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutputForBackgroundMeasurementNoSeparation(Mint.Services.WavelengthDataSingleInteraction wavelengthData)
		{
			
			var _request_ = new RestRequest("/OutputForBackgroundMeasurementIgnoreSeparation", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult SetOutputMultipleInteractionsNoSeparation(Mint.Services.WavelengthDataMultipleInteractions wavelengthData)
		{
			
			var _request_ = new RestRequest("/OutputMultipleInteractionsIgnoreSeparation", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  Mint.Services.WavelengthCalculationResult CheckIfCanSetOutput(Mint.Services.WavelengthDataSingleInteraction wavelengthData)
		{
			
			var _request_ = new RestRequest("/CheckIfCanSetOutput", RestSharp.Method.PUT);
			return MakeRequestWithReturn<Mint.Services.WavelengthCalculationResult>(_request_, wavelengthData);
		}

		public  List<Mint.Services.WavelengthCalculationResult> CheckIfCanSetOutputs(List<Mint.Services.WavelengthDataSingleInteraction> wavelengthData)
		{
			
			var _request_ = new RestRequest("/CheckIfCanSetOutputs", RestSharp.Method.PUT);
			return MakeRequestWithReturn<List<Mint.Services.WavelengthCalculationResult>>(_request_, wavelengthData);
		}

		public  List<Mint.Services.WavelengthCalculationResult> GetPossibleOutputsForWavelength(double wavelength)
		{
			
			var _request_ = new RestRequest("/PossibleOutputs", RestSharp.Method.POST);
			return MakeRequestWithReturn<List<WavelengthCalculationResult>>(_request_, wavelength);
		}

		public  List<double?> ConvertSigToIdler(List<double> wavelengths)
		{
			
			var _request_ = new RestRequest("/ConvertSignalToIdler", RestSharp.Method.PUT);
			return MakeRequestWithReturn<List<Nullable<double>>>(_request_, wavelengths);
		}

		public  List<double?> ConvertIdlerToSig(List<double> wavelengths)
		{
			
			var _request_ = new RestRequest("/ConvertIdlerToSignal", RestSharp.Method.POST);
			return MakeRequestWithReturn<List<Nullable<double>>>(_request_, wavelengths);
		}

		public  List<double?> ConvertSigToIdlerExplicitInteraction(Mint.Services.IdlerToSigConversion wavelengths)
		{
			
			var _request_ = new RestRequest("/ConvertSignalToIdlerExplicitInteraction", RestSharp.Method.PUT);
			return MakeRequestWithReturn<List<Nullable<double>>>(_request_, wavelengths);
		}

		public  List<double?> ConvertIdlerToSigExplicitInteraction(Mint.Services.IdlerToSigConversion wavelengths)
		{
			
			var _request_ = new RestRequest("/ConvertIdlerToSignalExplicitInteraction", RestSharp.Method.POST);
			return MakeRequestWithReturn<List<Nullable<double>>>(_request_, wavelengths);
		}
	}
}
