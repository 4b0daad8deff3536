/*
 * Keeps one TCP connection to a server alive and rebuilds it when it goes stale. A periodic looper
 * calls LooperCallback. That callback judges liveness from the heartbeat and connect timestamps,
 * then either sends a heartbeat or rebuilds the connection through the endpoint delegate. Incoming
 * frames are decoded by the shared reader-writer, which stamps the receive times and raises
 * OnMessageReceived for real messages. Sends use whatever EasyTcpClient the last successful
 * connect left in Instance.
 */
using Utils;
using EasyTcp4;
using EasyTcp4.ClientUtils;
using EasyTcp4.Protocols.Tcp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace LANVIZO.Transport.EasyTCP
{
    public class Client : IDisposable
    {
        /// <summary>
        /// Set once by Dispose. The connect path checks it both before creating a client and after
        /// connecting, so a connection that completes during disposal is thrown away.
        /// </summary>
        private bool disposedValue;



        protected EasyTcpClient Instance { get; set; }

        private IDMAGReaderWriterWithSerComp DM { get; }

        /// <summary>
        /// Called on each reconnect attempt. A null result skips the attempt and leaves Instance
        /// null until the next tick tries again.
        /// </summary>
        private Func<IPEndPoint> TryFindServerURL { get; }

        /// <summary>
        /// Built with a one-second interval and LooperCallback, with exceptions ignored and not
        /// logged.
        /// </summary>
        private UpdateStateHelper Looper { get; }

        public DateTime LastMessageReceivedUTC { get; private set; }
        /// <summary>
        /// Starts as DateTime.MinValue, so TimeSinceLastHeartbeat is huge until a first heartbeat
        /// arrives. Before that, only the grace period after connecting keeps a new connection
        /// counted as alive.
        /// </summary>
        public DateTime LastHearbeatReceivedUTC { get; private set; }
        public DateTime LastConnectionEstablishedUTC { get; private set; }

        public TimeSpan TimeSinceLastMessage => DateTime.UtcNow - LastMessageReceivedUTC;
        public TimeSpan TimeSinceLastHeartbeat => DateTime.UtcNow - LastHearbeatReceivedUTC;
        public TimeSpan TimeSinceConnectionEstablished => DateTime.UtcNow - LastConnectionEstablishedUTC;
        /// <summary>
        /// A connection that is older than this and has had no heartbeat for this long is treated
        /// as lost.
        /// </summary>
        private TimeSpan MaxSinceLastHeartbeat => TimeSpan.FromSeconds(10);


        public bool IsConnected { get; private set; }
        public Client(Func<IPEndPoint> tryFindServerURL, IDMAGReaderWriterWithSerComp lanvizo)
        {
            TryFindServerURL = tryFindServerURL;
            DM = lanvizo;
            Looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), LooperCallback)
            {
                IgnoreExceptions = true,
                LogExceptions = false
            };
        }

        private EasyTcpClient CreateClient()
        {
            // Uses length-prefixed framing with the shared header limit as the maximum frame size.
            // The server builds the same protocol, so both sides frame data identically.
            return new EasyTcpClient(new PrefixLengthProtocol((int)HeaderInfo.MaxDataLength));
        }

        private void LooperCallback()
        {
            // Skips the tick while a connect is in progress, so a slow connect is not judged stale
            // and rebuilt midway.
            if(_IsTryingToConnect)
            {
                return;
            }
            // Example: connected at 0 s with no heartbeat yet, a tick at 9 s still counts as
            // connected through the grace period. At 11 s without a heartbeat, the connection
            // counts as lost and TryToConnect runs.
            IsConnected = Instance != null &&(TimeSinceLastHeartbeat < MaxSinceLastHeartbeat || TimeSinceConnectionEstablished < MaxSinceLastHeartbeat);
            if (IsConnected)
            {
                SendHearbeat();
            }
            else
            {
                TryToConnect();
            }
        }

        public void SendMessage(object item)
        {
            MemoryStream mem = new MemoryStream(1024);
            DM.WriteToStream(item, mem);
            // Sends through whatever Instance holds right now, which the looper can replace or
            // clear on any tick.
            EasyTcp4.ClientUtils.SendUtil.Send(Instance, mem.ToArray());
        }

        private void SendHearbeat()
        {
            MemoryStream mem = new MemoryStream(64);
            DM.SendHeartbeatOk(mem);
            EasyTcp4.ClientUtils.SendUtil.Send(Instance, mem.ToArray());
        }

        private void TryToConnect()
        {
            if(_IsTryingToConnect)
            {
                return;
            }
            _IsTryingToConnect = true;
            try
            {
                _TryToConnect();
            }
            catch(Exception e)
            {
                // Connect failures are only traced. The flag below is reset either way, so the
                // next tick can retry.
                Trace.WriteLine(e);
            }
            _IsTryingToConnect = false;
        }

        private bool _IsTryingToConnect { get; set; }

        private void _TryToConnect()
        {
            // Disposes any existing client before building a new one, so at most one connection is
            // held.
            if (Instance != null)
            {
                Instance.Dispose();
                Instance = null;
            }
            IPEndPoint endpoint = TryFindServerURL();
            if (endpoint != null)
            {
                if (disposedValue)
                    return;
                Instance = CreateClient();
                var connected = ConnectUtil.Connect(Instance, endpoint);
                // Handlers are attached only after a successful connect. The timestamp set here
                // starts the ten-second grace period that LooperCallback checks.
                if (connected && !disposedValue)
                {
                    LastConnectionEstablishedUTC = DateTime.UtcNow;
                    Instance.OnDataReceive += Instance_OnDataReceive;
                    Instance.OnError += Instance_OnError;
                    OnConnected?.Invoke(this, new EventArgs());
                }
                else
                {
                    Instance?.Dispose();
                    Instance = null;

                }
            }

        }
        public event EventHandler<MessageReceivedEventArgs> OnMessageReceived;
        public event EventHandler<Exception> OnThreadPoolException;
        private void Instance_OnError(object sender, Exception e)
        {
            OnThreadPoolException?.Invoke(this, e);
        }

        private void Instance_OnDataReceive(object sender, Message e)
        {
            MemoryStream mem = new MemoryStream(e.Data);
            mem.Position = 0;
            var message = DM.ReadFromStream(mem, null);

            if (message == null)
                return;
            switch (message.Result)
            {
                case readFromStreamResult.Failure:
                    break;
                case readFromStreamResult.Success:
                    LastMessageReceivedUTC = DateTime.UtcNow;
                    OnMessageReceived?.Invoke(this, new MessageReceivedEventArgs(e.Client, message));
                    break;
                case readFromStreamResult.HearbeatReceived:
                    LastHearbeatReceivedUTC = DateTime.UtcNow;
                    break;
                case readFromStreamResult.sentObjectNotUnderstood:
                    break;
                case readFromStreamResult.ExitingNowReceived:
                    // Instance is disposed but not cleared. The looper therefore keeps judging it
                    // by the heartbeat window and reconnects once ten seconds pass without a
                    // heartbeat.
                    Instance.Dispose();
                    break;
            }
        }

        public event EventHandler OnConnected;

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The looper is disposed and the receive handler detached only on the explicit
                    // path. Dispose(false) disposes Instance alone.
                    Looper?.Dispose();
                    if (Instance != null)
                        Instance.OnDataReceive -= Instance_OnDataReceive;

                }
                Instance?.Dispose();

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
