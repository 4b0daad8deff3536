// Stands in for the EasyTcp4 library (not served by NuGet): connects a client to a server.
using System.Net;
using System.Net.Sockets;

namespace EasyTcp4.ClientUtils
{
    public static class ConnectUtil
    {
        /// <summary>
        /// Returns false when the server cannot be reached.
        /// </summary>
        public static bool Connect(this EasyTcpClient client, IPEndPoint endPoint)
        {
            var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(endPoint);
            }
            catch (SocketException)
            {
                socket.Close();
                return false;
            }
            client.Attach(socket);
            return true;
        }
    }
}
