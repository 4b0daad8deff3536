// Stands in for the EasyTcp4 library (not served by NuGet): sends one frame over a client's connection.

namespace EasyTcp4.ClientUtils
{
    public static class SendUtil
    {
        public static void Send(this EasyTcpClient client, byte[] data)
        {
            client.Send(data);
        }
    }
}
