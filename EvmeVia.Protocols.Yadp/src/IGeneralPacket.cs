namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Provides basic access to packet contents
    /// </summary>
    public interface IGeneralPacket
    {
        /// <summary>
        /// Packets First byte
        /// </summary>
        byte StartByte { get; }
        /// <summary>
        /// Length of Packet
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Packet Payload. Content of packet without StartByte, Length and Crc
        /// </summary>
        byte[] Payload { get; }

        /// <summary>
        /// CRC of Payload
        /// </summary>
        int Crc { get; }
        /// <summary>
        /// Full Packet
        /// </summary>
        byte[] FullPacket { get; }
    }
}
