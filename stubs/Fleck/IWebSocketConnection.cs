// Stands in for Fleck's client connection (not served here), backed by a websocket-sharp session.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<Exception> OnError { get; set; }

        Action<string> OnMessage { get; set; }

        /// <summary>
        /// Send returns nothing here, unlike Fleck, whose Send returns a Task. This interface also
        /// has no binary, ping or pong members and no ConnectionInfo.
        /// </summary>
        void Send(string message);

        void Close();
    }

    /// <summary>
    /// One client session; websocket-sharp creates one per accepted client.
    /// </summary>
    internal class WebSocketConnection : WebSocketBehavior, IWebSocketConnection
    {
        private Action Opened = () => { };
        private Action Closed = () => { };
        private Action<Exception> Failed = e => { };
        private Action<string> Received = m => { };

        Action IWebSocketConnection.OnOpen { get => Opened; set => Opened = value; }

        Action IWebSocketConnection.OnClose { get => Closed; set => Closed = value; }

        Action<Exception> IWebSocketConnection.OnError { get => Failed; set => Failed = value; }

        Action<string> IWebSocketConnection.OnMessage { get => Received; set => Received = value; }

        void IWebSocketConnection.Send(string message) => Send(message);

        public void Close() => Context?.WebSocket.Close();

        protected override void OnOpen() => Opened();

        protected override void OnClose(CloseEventArgs e) => Closed();

        protected override void OnError(ErrorEventArgs e) => Failed(e.Exception ?? new Exception(e.Message));

        protected override void OnMessage(MessageEventArgs e) => Received(e.Data);
    }
}
