/*
 * Represents a register broadcast packet. Its payload is type byte 3, the destination, the
 * register address low byte then high byte, the index and the volatile byte, followed by the
 * register value bytes. One constructor builds the packet from fields and the other parses an
 * already framed packet. Both pass the payload to GeneralPacket, which adds the header and CRC.
 */
using System;

namespace EvmeVia.Protocols.Yadp
{
    public sealed class BroadcastRegister : GeneralPacket, IBroadcastRegister, IGeneralPacket
    {
        public ushort RegisterAddress { get; private set; }

        public byte Index { get; private set; }

        public byte Volatile { get; private set; }

        public byte Destination { get; private set; }

        public byte[] Value { get; private set; }

        /// <summary>
        /// Value keeps a reference to data, while the base copies data into the frame. Later edits
        /// to data therefore change Value but not FullPacket. A null data throws in the base
        /// constructor.
        /// </summary>
        public BroadcastRegister(ushort registerAddress, byte[] data, byte index = 0, byte vol = 0, byte destination = 0) : base(new byte[6]
        {
            3,
            destination,
            (byte)(registerAddress & 0xFF),
            (byte)((registerAddress >> 8) & 0xFF),
            index,
            vol
        }, data)
        {
            RegisterAddress = registerAddress;
            Index = index;
            Volatile = vol;
            Destination = destination;
            Value = data;
        }

        /// <summary>
        /// Expects a payload of at least 6 bytes, which PickBroadcastPackets checks. With exactly 6
        /// bytes, Value is empty.
        /// </summary>
        public BroadcastRegister(IGeneralPacket generalPacket)
            : base(generalPacket.Payload)
        {
            RegisterAddress = (ushort)(generalPacket.Payload[2] + generalPacket.Payload[3] * 256);
            Index = generalPacket.Payload[4];
            Volatile = generalPacket.Payload[5];
            Destination = generalPacket.Payload[1];
            Value = new byte[generalPacket.Length - 6];
            Array.Copy(generalPacket.Payload, 6, Value, 0, Value.Length);
        }
    }
}
