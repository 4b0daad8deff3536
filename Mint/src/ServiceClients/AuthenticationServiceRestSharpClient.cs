using RestSharp.Deserializers;
using RestSharp;
using RestSharp.Serializers;

using System;
using System.Collections.Generic;

namespace Mint.ServiceClients
{
	[System.CodeDom.Compiler.GeneratedCode("linqpad temp script", "1.0.0.0")]
	public class AuthenticationServiceRestSharpClient : RestSharpHelper, Mint.Services.IAuthenticationService
	{
		public AuthenticationServiceRestSharpClient(System.String url) : base(url)
		{
		}

		public AuthenticationServiceRestSharpClient()
		{
		}

		public System.Boolean GetCallerHasAccess()
		{
			var req = new RestRequest("/CallerHasAccess", Method.GET);
			return this.MakeRequestWithReturn_bool(req, null);
		}

		public System.Collections.Generic.List<Mint.Services.AuthenticatedUser> GetUsersWithAccessRights()
		{
			var req = new RestRequest("/UsersWithAccessRights", Method.GET);
			return this.MakeRequestWithReturn<System.Collections.Generic.List<Mint.Services.AuthenticatedUser>>(req, null);
		}

		public void StartAuthenticationByInterlockWithIP(System.String ip)
		{
			var req = new RestRequest("/StartAuthenticationByInterlockExplicitIP", Method.POST);
			this.MakeVoidRequest(req, ip);
		}

		public void StartAuthenticationByInterlockWithPCName(System.String PCName)
		{
			var req = new RestRequest("/StartAuthenticationByInterlockExplicitPCName", Method.POST);
			this.MakeVoidRequest(req, PCName);
		}

		public void StartAuthenticationByInterlock()
		{
			var req = new RestRequest("/StartAuthenticationByInterlock", Method.POST);
			this.MakeVoidRequest(req, null);
		}

		public Mint.Services.AutheticationStatus GetAuthenticationStatus()
		{
			var req = new RestRequest("/AuthenticationStatus", Method.GET);
			return this.MakeRequestWithReturn<Mint.Services.AutheticationStatus>(req, null);
		}
	}
}
