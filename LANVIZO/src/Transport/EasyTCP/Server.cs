/*
 * Hosts a TCP listener that broadcasts serialized objects to every connected client and raises
 * OnMessageReceived for objects that clients send. Listening starts in the constructor. A periodic
 * looper broadcasts a heartbeat on each tick, which the client side uses to decide that its
 * connection is still alive. Incoming frames are decoded by the shared reader-writer, and only
 * successful reads are passed on. Explicit disposal broadcasts an exiting notice before the
 * listener is closed.
 */
using EasyTcp4;
using System;
using System.Linq;
using EasyTcp4.ServerUtils;

using EasyTcp4.Protocols.Tcp;
using System.IO;
using Utils;

namespace LANVIZO.Transport.EasyTCP
{
    public class Server : IDisposable
    {
        private bool disposedValue;



        protected EasyTcpServer Instance { get; set; }

        private IDMAGReaderWriterWithSerComp DM { get; }

        public int Port { get; }

        private UpdateStateHelper Looper { get; }

        public Server(int port, IDMAGReaderWriterWithSerComp lanvizo)
        {
            Port = port;
            DM = lanvizo;
            // Listening begins here, so a constructed Server already accepts connections. The port
            // is cast to ushort, so a value of 70000 would wrap to 4464.
            Instance = new EasyTcpServer(new PrefixLengthProtocol((int)HeaderInfo.MaxDataLength))
                          .Start((ushort)port);
            Instance.OnDataReceive += Instance_OnDataReceive;
            Instance.OnError += Instance_OnError;
            // Built with a one-second interval and LooperCallback, with IgnoreExceptions set and
            // logging turned off.
            Looper = new UpdateStateHelper(TimeSpan.FromSeconds(1), LooperCallback)
            {
                IgnoreExceptions = true,
                LogExceptions = false
            };
        }

        public int ConnectedClientsCount => Instance.ConnectedClientsCount;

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
            // Heartbeats, exit notices, failures and unrecognized objects from clients are all
            // dropped. The server keeps no per-client liveness state.
            switch (message.Result)
            {
                case readFromStreamResult.Success:
                    OnMessageReceived?.Invoke(this, new MessageReceivedEventArgs(e.Client, message));
                    break;
                case readFromStreamResult.Failure:
                    break;
                case readFromStreamResult.HearbeatReceived:
                    break;
                case readFromStreamResult.ExitingNowReceived:
                    break;
                case readFromStreamResult.sentObjectNotUnderstood:
                    break;
            }
        }

        private void LooperCallback() 
        {
            SendHeartbeat();
        }

        private void SendExiting()
        {
            MemoryStream mem = new MemoryStream(64);
            DM.SendExiting(mem);
            // Broadcast to every connected client. A client that receives this notice disposes its
            // connection.
            SendAllUtil.SendAll(Instance, mem.ToArray());
        }

        private void SendHeartbeat()
        {
            MemoryStream mem = new MemoryStream(64);
            DM.SendHeartbeatOk(mem);
            SendAllUtil.SendAll(Instance, mem.ToArray());
        }

        public void SendDataToAllClients<T>(T item) where T : class
        {
            // A serialization error is logged here instead of being thrown to the caller.
            MemoryStream mem = new MemoryStream(8192);
            try
            {
                DM.WriteToStream(item, mem);
            }
            catch (Exception e)
            {
                exceptionLogger.logException(e);
            }
            SendAllUtil.SendAll(Instance, mem.ToArray());
        }

        /// <summary>
        /// Writes to one connection only. Unlike the broadcast, a serialization error here
        /// propagates to the caller.
        /// </summary>
        public void SendDataToSingleClient<T>(EasyTcpClient client, T item) where T : class
        {
            MemoryStream mem = new MemoryStream(1024);
            DM.WriteToStream(item, mem);
            EasyTcp4.ClientUtils.SendUtil.Send(client, mem.ToArray());
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The exiting notice goes out only on explicit disposal and before Instance is
                    // disposed, so the listener can still reach clients. The finalizer path skips
                    // it along with the other managed cleanup.
                    SendExiting();
                    Instance.OnDataReceive -= Instance_OnDataReceive;
                    Looper?.Dispose();
                }
                Instance?.Dispose();

                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs Dispose(false), which skips the exiting broadcast and looper cleanup and only
        /// disposes Instance.
        /// </summary>
        ~Server()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
