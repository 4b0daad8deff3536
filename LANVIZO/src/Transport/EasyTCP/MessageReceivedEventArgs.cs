using EasyTcp4;
using System;

namespace LANVIZO.Transport.EasyTCP
{
    /// <summary>
    /// Arguments taken on event of TCP message reception
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Exposes the client the frame was read from, so a reply can go back to the same peer.
        /// </summary>
        public EasyTcpClient Client { get; }
        /// <summary>
        /// Data may be null when the header was invalid or the type was filtered out.
        /// </summary>
        public LANVIZOReaderWriter.ReadFromStreamAnswer Data { get; }

        public MessageReceivedEventArgs(EasyTcpClient client, LANVIZOReaderWriter.ReadFromStreamAnswer data)
        {
            Client = client;
            Data = data;
        }
    }
}
