/*
 * Builds the wire frame that every packet kind shares. The frame is start byte 170, the payload
 * length as two little-endian bytes, the payload, then a two-byte little-endian CRC. The CRC is
 * computed over everything before it with YadpProvider.CalculateCrc16. The three constructors
 * differ only in where the payload comes from: a received buffer, a single array, or a fixed
 * header plus a variable tail. Each keeps Payload and FullPacket as separate arrays.
 */
using System;

namespace EvmeVia.Protocols.Yadp
{
    public class GeneralPacket : IGeneralPacket
    {
        private readonly byte[] _rawArray;

        public byte StartByte => 170;

        public int Length { get; private set; }

        public byte[] Payload { get; private set; }

        public int Crc { get; private set; }

        public byte[] FullPacket => _rawArray;

        /// <summary>
        /// Reads the length at startPosition+1 and +2 and copies that many bytes after the header.
        /// The CRC is recalculated, not copied, so FullPacket matches the received bytes only when
        /// the received CRC was valid. GetGeneralPackets checks this first with
        /// CheckForPrimaryStructure.
        /// </summary>
        public GeneralPacket(ref byte[] data, int startPosition)
        {
            Length = data[startPosition + 1] + data[startPosition + 2] * 256;
            Payload = new byte[Length];
            Array.Copy(data, startPosition + 3, Payload, 0, Length);
            // The frame is 5 bytes longer than the payload: one start byte, two length bytes and
            // two CRC bytes. For example, a 6-byte payload gives an 11-byte frame with the CRC at
            // indexes 9 and 10.
            _rawArray = new byte[Length + 5];
            _rawArray[0] = StartByte;
            _rawArray[1] = (byte)(Length & 0xFF);
            _rawArray[2] = (byte)((Length >> 8) & 0xFF);
            Array.Copy(Payload, 0, _rawArray, 3, Length);
            Crc = YadpProvider.CalculateCrc16(_rawArray, 0, _rawArray.Length - 2);
            _rawArray[Length + 3] = (byte)(Crc & 0xFF);
            _rawArray[Length + 3 + 1] = (byte)((Crc >> 8) & 0xFF);
        }

        public GeneralPacket(byte[] payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }
            if (payload.Length < 5)
            {
                throw new ArgumentException("Provided payload array is too short, should be at least 5 bytes, is " + payload.Length);
            }
            Length = payload.Length;
            Payload = new byte[Length];
            Array.Copy(payload, Payload, Length);
            _rawArray = new byte[Length + 5];
            _rawArray[0] = StartByte;
            _rawArray[1] = (byte)(Length & 0xFF);
            _rawArray[2] = (byte)((Length >> 8) & 0xFF);
            Array.Copy(payload, 0, _rawArray, 3, Length);
            Crc = YadpProvider.CalculateCrc16(_rawArray, 0, _rawArray.Length - 2);
            _rawArray[Length + 3] = (byte)(Crc & 0xFF);
            _rawArray[Length + 3 + 1] = (byte)((Crc >> 8) & 0xFF);
        }

        /// <summary>
        /// Unlike the single-array constructor, this one enforces no minimum length. The packet
        /// classes pass a 6- or 7-byte header as the first part and the value bytes as the second.
        /// </summary>
        protected GeneralPacket(byte[] payloadPart1, byte[] payloadPart2)
        {
            if (payloadPart1 == null)
            {
                throw new ArgumentNullException("payloadPart1");
            }
            if (payloadPart2 == null)
            {
                throw new ArgumentNullException("payloadPart2");
            }
            Length = payloadPart1.Length + payloadPart2.Length;
            _rawArray = new byte[Length + 5];
            _rawArray[0] = StartByte;
            _rawArray[1] = (byte)(Length & 0xFF);
            _rawArray[2] = (byte)((Length >> 8) & 0xFF);
            Array.Copy(payloadPart1, 0, _rawArray, 3, payloadPart1.Length);
            Array.Copy(payloadPart2, 0, _rawArray, 3 + payloadPart1.Length, payloadPart2.Length);
            Crc = YadpProvider.CalculateCrc16(_rawArray, 0, _rawArray.Length - 2);
            _rawArray[Length + 3] = (byte)(Crc & 0xFF);
            _rawArray[Length + 3 + 1] = (byte)((Crc >> 8) & 0xFF);
            Payload = new byte[Length];
            Array.Copy(_rawArray, 3, Payload, 0, Length);
        }
    }
}
