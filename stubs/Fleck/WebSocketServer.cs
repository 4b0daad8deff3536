// Stands in for the Fleck WebSocket server library (not served here). It hands the work on to the
// served websocket-sharp package (WebSocketSharp-netstandard): the server listens on the address,
// port and path of the location, and each client session is handed to the caller as an
// IWebSocketConnection whose callbacks the caller sets.
using System;
using System.Net;
using System.Net.Sockets;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer Server;
        private readonly string Path;

        /// <summary>
        /// location: ws://address:port/path; address 0.0.0.0 listens on every interface.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            var uri = new Uri(location);
            var address = IPAddress.TryParse(uri.Host, out var ip) ? ip : IPAddress.Any;
            Server = new WebSocketSharp.Server.WebSocketServer(address, uri.Port, false);
            Server.Log.Output = (data, file) => Serilog.Log.Debug("WebSocket server: " + data.Message);
            Path = uri.AbsolutePath;
        }

        /// <summary>
        /// Kept for the callers; the listener of websocket-sharp keeps accepting after a failed
        /// handshake by itself.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        /// <summary>
        /// Starts listening; config is called for every new client before its OnOpen. Throws
        /// SocketException when the port cannot be listened on.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            Server.AddWebSocketService<WebSocketConnection>(Path, connection => config(connection));
            try
            {
                Server.Start();
            }
            catch (InvalidOperationException ex) when (ex.InnerException is SocketException socketException)
            {
                throw socketException;
            }
        }

        public void Dispose()
        {
            if (Server.IsListening)
            {
                Server.Stop();
            }
        }
    }
}
