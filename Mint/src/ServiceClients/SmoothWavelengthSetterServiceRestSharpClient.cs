/*
 * Calls the smooth wavelength scan service over REST. Each method builds a RestSharp request for
 * one endpoint path and passes it to the class's request helpers, together with the parameters
 * object as the body or null when there is none. The helpers return either a typed result or
 * nothing. Every call uses PUT except the status query, which uses GET.
 */
namespace Mint.ServiceClients
{
	public partial class SmoothWavelengthSetterServiceRestSharpClient
	{
		/// <summary>
		/// The typed result is whatever the helper reads back from the /MoveFromAToB answer.
		/// </summary>
		public Mint.Services.SmoothWavelengthSetterResult MoveFromAToB(Mint.Services.SmoothWavelengthSetterParams wavelengthData)
		{
			var request = new RestSharp.RestRequest($"/MoveFromAToB", RestSharp.Method.PUT);
			return this.MakeRequestWithReturn<Mint.Services.SmoothWavelengthSetterResult>(request, wavelengthData);
		}

		/// <summary>
		/// All three stop calls send no body (null) and differ only in their endpoint path.
		/// </summary>
		public void StopScanImmediately()
		{
			var request = new RestSharp.RestRequest($"/StopScanImmediately", RestSharp.Method.PUT);
			MakeVoidRequest(request, null);
		}

		public void StopScanOnEndpoint()
		{
			var request = new RestSharp.RestRequest($"/StopScanOnEndpoint", RestSharp.Method.PUT);
			MakeVoidRequest(request, null);
		}

		public void StopScanOnStartingPosition()
		{
			var request = new RestSharp.RestRequest($"/StopScanOnStartingPosition", RestSharp.Method.PUT);
			MakeVoidRequest(request, null);
		}

		public Mint.Services.SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovement(Mint.Services.SmoothWavelengthSetterCalculatorParams wavelengthData)
		{
			var request = new RestSharp.RestRequest($"/CalculateMaxPossibleSpeedForSmoothMovement", RestSharp.Method.PUT);
			return this.MakeRequestWithReturn<Mint.Services.SmoothWavelengthSetterMaxSpeedCalculationResult>(request, wavelengthData);
		}

		/// <summary>
		/// Takes the same parameter type as the one-way calculation above; only the endpoint path
		/// differs.
		/// </summary>
		public Mint.Services.SmoothWavelengthSetterMaxSpeedCalculationResult CalculateMaxPossibleSpeedForSmoothMovementRoundTrip(Mint.Services.SmoothWavelengthSetterCalculatorParams wavelengthData)
		{
			var request = new RestSharp.RestRequest($"/CalculateMaxPossibleSpeedForSmoothMovementRoundTrip", RestSharp.Method.PUT);
			return this.MakeRequestWithReturn<Mint.Services.SmoothWavelengthSetterMaxSpeedCalculationResult>(request, wavelengthData);
		}

		/// <summary>
		/// This is the only GET in the client, and it sends no body.
		/// </summary>
		public Mint.Services.SmoothWavelengthSetterStatus GetStatus()
		{
			var request = new RestSharp.RestRequest($"/Status", RestSharp.Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.SmoothWavelengthSetterStatus>(request, null);
		}
	}
}
