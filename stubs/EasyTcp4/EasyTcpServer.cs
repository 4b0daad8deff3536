// Stands in for the EasyTcp4 library (not served by NuGet): accepts TCP connections and raises OnDataReceive
// for every frame from any of them. Unlike the library, it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EasyTcp4.Protocols.Tcp;

namespace EasyTcp4
{
    public class EasyTcpServer : IDisposable
    {
        private readonly List<EasyTcpClient> clients = new List<EasyTcpClient>();
        private TcpListener listener;
        private bool disposed;

        public EasyTcpServer(PrefixLengthProtocol protocol)
        {
            Protocol = protocol;
        }

        internal PrefixLengthProtocol Protocol { get; }

        public event EventHandler<Message> OnDataReceive;
        public event EventHandler<Exception> OnError;

        public int ConnectedClientsCount
        {
            get { lock (clients) return clients.Count; }
        }

        internal EasyTcpClient[] Clients
        {
            get { lock (clients) return clients.ToArray(); }
        }

        internal void Listen(ushort port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var socket = listener.AcceptSocket();
                    var client = new EasyTcpClient(Protocol);
                    client.OnDataReceive += (s, m) => OnDataReceive?.Invoke(this, m);
                    client.OnError += (s, e) => OnError?.Invoke(this, e);
                    client.OnDisconnect += (s, e) => { lock (clients) clients.Remove(client); };
                    lock (clients) clients.Add(client);
                    client.Attach(socket);
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                    OnError?.Invoke(this, e);
            }
        }

        public void Dispose()
        {
            disposed = true;
            listener?.Stop();
            foreach (var client in Clients)
                client.Dispose();
        }
    }
}
