/*
 * Runs a Fleck WebSocket server that pushes text messages to its connected clients. A socket joins
 * the shared connection list when it opens and leaves it on close or error. The open, close,
 * error, broadcast and stop paths all take the same lock. StartWithParams must run before clients
 * can connect and receive anything from Broadcast.
 */
using Fleck;
using Mint.Services;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Timers;

namespace Mint.WebSocket
{
    public class StateChangedWebSocketServerFleck : WebSocketServer, IPushNotifications
    {
        private object ConnectionsLock { get; } = new object();
        private List<IWebSocketConnection> Connections { get; } = new List<IWebSocketConnection>();

        public StateChangedWebSocketServerFleck(string location) : base(location, true)
        {
        }

        /// <summary>
        /// Asks each tracked connection to close, while holding the connection lock.
        /// </summary>
        public void Stop()
        {
            lock (ConnectionsLock)
            {
                for (int i = 0; i < Connections.Count; i++)
                    Connections[i].Close();
            }
        }

        /// <summary>
        /// Starts listening and sets the handlers for each accepted socket. A socket is added only
        /// once its handshake completes in OnOpen, so Broadcast reaches only open sockets.
        /// </summary>
        public void StartWithParams()
        {
            Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    lock (ConnectionsLock)
                        Connections.Add(socket);
                };
                socket.OnClose = () =>
                {
                    lock (ConnectionsLock)
                        Connections.Remove(socket);
                };
                // Closing may itself throw on a broken socket, so that exception is ignored and
                // the socket is still removed. Removing a socket that is already gone leaves the
                // list unchanged, so a later OnClose does no harm.
                socket.OnError = (ex) =>
                {
                    lock (ConnectionsLock)
                    {
                        try
                        {
                            socket.Close();
                        }
                        catch { }

                        Connections.Remove(socket);
                    }
                };
                // Messages from clients are only logged at debug level; this server only pushes
                // updates to clients.
                socket.OnMessage = message =>
                {
                    Serilog.Log.Debug(@"fleck websock rec: " + message);
                };
            });
        }

        private int NumberOfConnectios { get; set; }

        /// <summary>
        /// Is used to determine if a message must be sent (there are active listeners for this kind of updates)
        /// </summary>
        public bool HasActiveListeners => Connections.Count > 0;

        /// <summary>
        /// Sends the same text to each tracked connection while holding the lock, so no socket
        /// joins or leaves during the loop. Each failed send is ignored, so one broken client does
        /// not stop the rest from getting the message.
        /// </summary>
        public void Broadcast(string message)
        {
            lock (ConnectionsLock)
            {
                for (int i = 0; i < Connections.Count; i++)
                {
                    // in case of some critical error, lets not crash. Client will handle the lack of update
                    try
                    {
                        Connections[i]?.Send(message);
                    }
                    catch { }
                }
            }
        }
    }
}
