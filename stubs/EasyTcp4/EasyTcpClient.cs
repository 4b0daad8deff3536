// Stands in for the EasyTcp4 library (not served by NuGet): one TCP connection that sends length-prefixed
// frames and raises OnDataReceive for each frame read on a background thread.
using System;
using System.Net.Sockets;
using System.Threading;
using EasyTcp4.Protocols.Tcp;

namespace EasyTcp4
{
    public class EasyTcpClient : IDisposable
    {
        private readonly object sendLock = new object();
        private Socket socket;
        private bool disposed;

        public EasyTcpClient(PrefixLengthProtocol protocol)
        {
            Protocol = protocol;
        }

        internal PrefixLengthProtocol Protocol { get; }

        public event EventHandler<Message> OnDataReceive;
        public event EventHandler<Exception> OnError;
        internal event EventHandler OnDisconnect;

        internal void Attach(Socket connected)
        {
            socket = connected;
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        internal void Send(byte[] data)
        {
            var frame = Protocol.Frame(data);
            lock (sendLock)
            {
                socket.Send(frame);
            }
        }

        private void ReceiveLoop()
        {
            try
            {
                using (var stream = new NetworkStream(socket, false))
                {
                    byte[] data;
                    while ((data = Protocol.ReadFrame(stream)) != null)
                    {
                        try
                        {
                            OnDataReceive?.Invoke(this, new Message(data, this));
                        }
                        catch (Exception e)
                        {
                            OnError?.Invoke(this, e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                    OnError?.Invoke(this, e);
            }
            Dispose();
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            socket?.Close();
            OnDisconnect?.Invoke(this, EventArgs.Empty);
        }
    }
}
