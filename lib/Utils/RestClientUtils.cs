/*
 * Builds client objects for a REST contract interface as .NET remoting transparent proxies, so
 * that every call on the interface lands in JsonRestProxy.Invoke and becomes one blocking HTTP
 * request. Invoke picks the path and verb from the method's attributes, sends the JSON body and
 * turns the reply, or the failure, into the call's outcome.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json;

namespace Utils
{
    /// <summary>
    /// Typed HTTP/JSON clients for WCF REST contracts. Each call of T goes to the UriTemplate of its
    /// WebGet/WebInvoke attribute under the base address, with its one argument (if any) as the bare
    /// JSON body and the JSON reply as its result. (Mono's WebChannelFactory cannot send JSON bodies.)
    /// </summary>
    public static class RestClientUtils
    {
        /// <summary>
        /// RealProxy accepts only an interface or MarshalByRefObject type, and the transparent
        /// proxy then passes a cast to T.
        /// </summary>
        public static T CreateHttpJsonBinding<T>(TimeSpan timeout, Uri baseAddress) where T : class
        {
            return (T)new JsonRestProxy(typeof(T), timeout, baseAddress).GetTransparentProxy();
        }

        /// <summary>
        /// Every call runs in a new scope: its own request, with no state kept between calls.
        /// </summary>
        public static T CreateHttpJsonBindingWithNewScopePerCall<T>(TimeSpan timeout, Uri baseAddress) where T : class
        {
            // Gives the same proxy as CreateHttpJsonBinding, because that proxy already builds a
            // fresh request on each call.
            return CreateHttpJsonBinding<T>(timeout, baseAddress);
        }

        private class JsonRestProxy : RealProxy
        {
            private readonly TimeSpan Timeout;
            private readonly string BaseAddress;

            public JsonRestProxy(Type contract, TimeSpan timeout, Uri baseAddress) : base(contract)
            {
                Timeout = timeout;
                BaseAddress = baseAddress.ToString().TrimEnd('/') + "/";
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                try
                {
                    var get = method.GetCustomAttribute<WebGetAttribute>();
                    var invoke = method.GetCustomAttribute<WebInvokeAttribute>();
                    if (get == null && invoke == null)
                        throw new NotSupportedException(method.Name + " has no WebGet or WebInvoke attribute.");

                    // The template is used as written: placeholders in it are not filled from the
                    // call's arguments.
                    var request = WebRequest.CreateHttp(BaseAddress + (get?.UriTemplate ?? invoke.UriTemplate ?? method.Name).TrimStart('/'));
                    // A WebInvoke attribute without a Method sends POST.
                    request.Method = get != null ? "GET" : invoke.Method ?? "POST";
                    request.Timeout = request.ReadWriteTimeout = (int)Timeout.TotalMilliseconds;
                    request.Accept = "application/json";
                    if (request.Method != "GET")
                    {
                        // A call with no argument still sends an empty body with length 0. Only
                        // the first argument is serialized; any others are ignored.
                        var body = new byte[0];
                        if (call.ArgCount > 0)
                        {
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(call.GetArg(0)));
                            request.ContentType = "application/json";
                        }
                        request.ContentLength = body.Length;
                        using (var stream = request.GetRequestStream())
                            stream.Write(body, 0, body.Length);
                    }

                    string reply;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        reply = reader.ReadToEnd();

                    object result = method.ReturnType == typeof(void) || reply.Length == 0 ? null : JsonConvert.DeserializeObject(reply, method.ReturnType);
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    // Returning the exception makes the proxy rethrow it at the caller, such as
                    // the WebException that GetResponse throws for an error status.
                    return new ReturnMessage(ex, call);
                }
            }
        }
    }
}
