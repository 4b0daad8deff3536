/*
 * Represents a register write request. Its payload is type byte 2, the destination, the
 * little-endian register address, the index and the volatile byte, then the value to write. It is
 * built from fields for sending, or parsed from a received packet. SendCommand in YadpProvider
 * waits for a SetRegisterResponse with the same address and index.
 */
using System;

namespace EvmeVia.Protocols.Yadp
{
    public sealed class SetRegisterCommand : GeneralPacket, ISetRegisterCommand, IGeneralPacket
    {
        public byte Destination { get; private set; }

        public ushort RegisterAddress { get; private set; }

        public byte Index { get; private set; }

        public byte Volatile { get; private set; }

        public byte[] Value { get; private set; }

        public SetRegisterCommand(ushort registerAddress, byte[] value, byte index = 0, byte vol = 0, byte destination = 0) : base(new byte[6]
        {
            2,
            destination,
            (byte)(registerAddress & 0xFF),
            (byte)((registerAddress >> 8) & 0xFF),
            index,
            vol
        }, value)
        {
            Destination = destination;
            RegisterAddress = registerAddress;
            Index = index;
            Volatile = vol;
            Value = value;
        }

        /// <summary>
        /// Assumes a payload of at least 6 bytes, which PickSetRegisterCommandPackets checks. The
        /// value is the rest of the payload after the six header bytes.
        /// </summary>
        public SetRegisterCommand(IGeneralPacket generalPacket)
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
