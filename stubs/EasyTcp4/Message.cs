// Stands in for the EasyTcp4 library (not served by NuGet): one received frame and the connection it came from.

namespace EasyTcp4
{
    public class Message
    {
        public Message(byte[] data, EasyTcpClient client)
        {
            Data = data;
            Client = client;
        }

        public byte[] Data { get; }

        /// <summary>
        /// The connection the frame arrived on; on a server, the accepted client to reply to.
        /// </summary>
        public EasyTcpClient Client { get; }
    }
}
