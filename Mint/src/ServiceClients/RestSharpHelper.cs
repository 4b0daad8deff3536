/*
 * Sends requests through one RestSharp client bound to a base URL and turns each reply into a
 * typed result or an exception. Every helper runs Execute and then HandleNonHttpOk, so a transport
 * failure or any non-OK status throws before the body is read. The body is then returned as a
 * deserialized object, raw text, an invariant-culture number, a boolean or an in-memory stream.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Mint.ServiceClients
{
	public abstract class RestSharpHelper
	{
		public string Url { get; }
		RestClient Client { get; }

		public RestSharpHelper(string url)
		{
			Url = url;
			// Timeout is 2000 ms for the whole request; ReadWriteTimeout gives reading or writing
			// the stream up to 8000 ms.
			Client = new RestClient(Url) { Timeout = 2000, ReadWriteTimeout=8000 };
			Client.AddHandler("application/json", new DotNetSerializer());
		}

		public RestSharpHelper()
		{
		}


		protected T MakeRequestWithReturn<T>(RestRequest request, object data=null) where T : new()
		{
			request.JsonSerializer = new DotNetSerializer();
			if (data != null)
			{
				// Only null is skipped: a boxed 0 or false is non-null, so it is still sent as a
				// JSON body.
				request.AddJsonBody(data);
			}
			IRestResponse<T> response = Client.Execute<T>(request);

			HandleNonHttpOk(response);
			return response.Data;
		}

		protected IRestResponse MakeRequestWithReturn_Internal(RestRequest request, object data=null)
		{
			request.JsonSerializer = new DotNetSerializer();
			if (data != null)
			{
				request.AddJsonBody(data);
			}
			IRestResponse response = Client.Execute(request);

			HandleNonHttpOk(response);
			return response;
		}

		protected void HandleNonHttpOk(IRestResponse response)
		{
			if (response.ResponseStatus == ResponseStatus.Completed)
			{
				// Only 200 passes, so a completed 204 or 201 also throws.
				if (response.StatusCode != System.Net.HttpStatusCode.OK)
				{
					// throw a non http error
					throw new InvalidOperationException(response.ErrorMessage);
				}
				else
				{
					return;
				}
			}
			else
			{
				// not a http request error but something else
				throw new InvalidOperationException(response.ErrorMessage);
			}
		}

		protected string MakeRequestWithReturn_string(RestRequest request, object data=null)
		{
			var returnBlock = MakeRequestWithReturn_Internal(request, data);

			return returnBlock.Content;
		}


		protected int MakeRequestWithReturn_int(RestRequest request, object data = null)
		{
			var returnBlock = MakeRequestWithReturn_Internal(request, data);

			// A body of "42" yields 42; an empty or non-numeric body throws FormatException.
			return int.Parse(returnBlock.Content, CultureInfo.InvariantCulture);
		}

		protected double MakeRequestWithReturn_double(RestRequest request, object data = null)
		{
			var returnBlock = MakeRequestWithReturn_Internal(request, data);

			return double.Parse(returnBlock.Content, CultureInfo.InvariantCulture);
		}



		protected bool MakeRequestWithReturn_bool(RestRequest request, object data = null)
		{
			var returnBlock = MakeRequestWithReturn_Internal(request, data);

			// bool.Parse ignores case and surrounding whitespace, so "True" and " false " both
			// parse.
			return bool.Parse(returnBlock.Content);
		}

		protected Stream MakeRequestWithReturn_stream(RestRequest request, object data = null)
		{
			var returnBlock = MakeRequestWithReturn_Internal(request, data);

			// A null RawBytes yields an empty stream rather than null.
			return new MemoryStream(returnBlock.RawBytes ?? new byte[0]);
		}


		protected void MakeVoidRequest(RestRequest request, object data = null)
		{
			MakeRequestWithReturn_Internal(request, data);
		}
	}
}
