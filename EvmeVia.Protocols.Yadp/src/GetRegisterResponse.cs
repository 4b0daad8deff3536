/*
 * Represents the answer to a register read. Its payload is type byte 5, the destination, the
 * little-endian register address, the index, the volatile byte and a result code, followed by the
 * value bytes. A response is built from fields, built from a command with FromCommand, or parsed
 * from a received packet. YadpProvider also creates one with an empty value when a read times out.
 */
using System;

namespace EvmeVia.Protocols.Yadp
{
    public sealed class GetRegisterResponse : GeneralPacket, IGetRegisterResponse, IGeneralPacket
    {
        public byte Destination { get; private set; }

        public ushort RegisterAddress { get; private set; }

        public byte Index { get; private set; }

        public byte Volatile { get; private set; }

        public byte[] Value { get; private set; }

        public ResponseResult Result { get; private set; }

        public GetRegisterResponse(ushort registerAddress, byte[] value, ResponseResult result, byte index = 0, byte vol = 0, byte destination = 0) : base(new byte[7]
        {
            5,
            destination,
            (byte)(registerAddress & 0xFF),
            (byte)((registerAddress >> 8) & 0xFF),
            index,
            vol,
            (byte)result
        }, value)
        {
            Destination = destination;
            RegisterAddress = registerAddress;
            Index = index;
            Volatile = vol;
            Value = value;
            Result = result;
        }

        /// <summary>
        /// Needs at least 7 payload bytes, which PickGetRegisterResponsePackets checks. The value
        /// is everything after the result byte, so a 7-byte payload yields an empty Value.
        /// </summary>
        public GetRegisterResponse(IGeneralPacket generalPacket)
            : base(generalPacket.Payload)
        {
            RegisterAddress = (ushort)(generalPacket.Payload[2] + generalPacket.Payload[3] * 256);
            Index = generalPacket.Payload[4];
            Volatile = generalPacket.Payload[5];
            Destination = generalPacket.Payload[1];
            Result = (ResponseResult)generalPacket.Payload[6];
            Value = new byte[generalPacket.Length - 7];
            Array.Copy(generalPacket.Payload, 7, Value, 0, Value.Length);
        }

        /// <summary>
        /// Copies the address, index, volatile byte and destination from the command so the reply
        /// mirrors the request. YadpProvider pairs requests and replies by address and index.
        /// </summary>
        public static IGetRegisterResponse FromCommand(IGetRegisterCommand command, ResponseResult result, byte[] responseData)
        {
            if (responseData == null)
            {
                throw new ArgumentNullException("responseData");
            }
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            return new GetRegisterResponse(command.RegisterAddress, responseData, result, command.Index, command.Volatile, command.Destination);
        }
    }
}
