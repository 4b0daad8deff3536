// Stands in for the EasyTcp4 library (not served by NuGet): sends one frame to every connected client.

namespace EasyTcp4.ServerUtils
{
    public static class SendAllUtil
    {
        /// <summary>
        /// A client whose connection fails is dropped; the others still get the frame.
        /// </summary>
        public static void SendAll(this EasyTcpServer server, byte[] data)
        {
            foreach (var client in server.Clients)
            {
                try
                {
                    client.Send(data);
                }
                catch (System.Exception e) when (e is System.Net.Sockets.SocketException || e is System.ObjectDisposedException)
                {
                    client.Dispose();
                }
            }
        }
    }
}
