/*
 * Represents the acknowledgement of a register write. Its payload is type byte 6, the destination,
 * the little-endian register address, the index, the volatile byte and a one-byte result code,
 * with no value. It is built from fields or parsed from a received packet. YadpProvider also
 * creates one with ResponseResult.TimeOut when no reply arrives.
 */
namespace EvmeVia.Protocols.Yadp
{
    public sealed class SetRegisterResponse : GeneralPacket, ISetRegisterResponse, IGeneralPacket
    {
        public byte Destination { get; private set; }

        public ushort RegisterAddress { get; private set; }

        public byte Index { get; private set; }

        public byte Volatile { get; private set; }

        public ResponseResult Result { get; private set; }

        public SetRegisterResponse(ushort registerAddress, ResponseResult result, byte index = 0, byte vol = 0, byte destination = 0) : base(new byte[7]
        {
            6,
            destination,
            (byte)(registerAddress & 0xFF),
            (byte)((registerAddress >> 8) & 0xFF),
            index,
            vol,
            (byte)result
        })
        {
            Destination = destination;
            RegisterAddress = registerAddress;
            Index = index;
            Volatile = vol;
            Result = result;
        }

        /// <summary>
        /// Reads the result from payload byte 6, so at least 7 bytes are required;
        /// PickSetRegisterResponsePackets checks this. Any bytes after the result are ignored.
        /// </summary>
        public SetRegisterResponse(IGeneralPacket generalPacket)
            : base(generalPacket.Payload)
        {
            RegisterAddress = (ushort)(generalPacket.Payload[2] + generalPacket.Payload[3] * 256);
            Index = generalPacket.Payload[4];
            Volatile = generalPacket.Payload[5];
            Destination = generalPacket.Payload[1];
            Result = (ResponseResult)generalPacket.Payload[6];
        }
    }
}
