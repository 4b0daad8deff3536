/*
 * Represents a register read request. Its payload is type byte 1, the destination, the register
 * address low byte then high byte, the index and the volatile byte, with no value bytes. It is
 * built from fields to send, or parsed from a received packet. YadpProvider.SendCommand pairs it
 * with a response by address and index.
 */
namespace EvmeVia.Protocols.Yadp
{
    public sealed class GetRegisterCommand : GeneralPacket, IGetRegisterCommand, IGeneralPacket
    {
        public byte Destination { get; private set; }

        public ushort RegisterAddress { get; private set; }

        public byte Index { get; private set; }

        public byte Volatile { get; private set; }

        public GetRegisterCommand(ushort registerAddress, byte index = 0, byte vol = 0, byte destination = 0) : base(new byte[6]
        {
            1,
            destination,
            (byte)(registerAddress & 0xFF),
            (byte)((registerAddress >> 8) & 0xFF),
            index,
            vol
        })
        {
            Destination = destination;
            RegisterAddress = registerAddress;
            Index = index;
            Volatile = vol;
        }

        public GetRegisterCommand(IGeneralPacket generalPacket)
            : base(generalPacket.Payload)
        {
            // For example, address 0x1234 is sent as bytes 0x34, 0x12 and read back as 0x34 + 0x12
            // * 256.
            RegisterAddress = (ushort)(generalPacket.Payload[2] + generalPacket.Payload[3] * 256);
            Index = generalPacket.Payload[4];
            Volatile = generalPacket.Payload[5];
            Destination = generalPacket.Payload[1];
        }
    }
}
