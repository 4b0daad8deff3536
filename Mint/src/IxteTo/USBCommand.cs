/*
 * Builds and parses the frames exchanged over the bulk pipes: a prefix byte, a command byte and a
 * data payload. Outgoing frames carry WriteCommandPrefixMagic with payloads padded to DataLength,
 * and FromBuffer splits replies back into the same three parts.
 */
using System;

namespace IxteTo
{
    internal class USBCommand
    {
        public static int USBFrameSize => 8;
        
        #region Decoding


        private static int PreLength => 2;
        /// <summary>
        /// With an 8-byte frame and 2 header bytes, payloads hold 6 bytes.
        /// </summary>
        public static int DataLength => USBFrameSize - PreLength;

        public static byte WriteCommandPrefixMagic { get; } = 42;

        public static byte ReadCommandPrefixMagic { get; } = 35;


        public byte Prefix { get; }
        public byte Command { get; }
        public byte[] Data { get; }

        public USBCommand()
        {
        }

        public USBCommand(byte prefix, byte command, byte[] data)
        {
            Prefix = prefix;
            Command = command;
            Data = data;
        }

        /// <summary>
        /// Takes byte 0 as prefix and byte 1 as command and copies the rest; the prefix is not
        /// checked here but in SendCommand beforehand.
        /// </summary>
        public static USBCommand FromBuffer(byte[] buffer)
        {
            var data = new byte[buffer.Length - PreLength];
            Array.Copy(buffer, PreLength, data, 0, data.Length);
            return new USBCommand(buffer[0], buffer[1], data);
        }

        public static USBCommand CreateWriteCommand(byte command, params byte[] dataBytes)
        {
            if (dataBytes == null || dataBytes.Length == 0)
                return new USBCommand(WriteCommandPrefixMagic, command, new byte[DataLength]);
            // Short payloads are zero-padded to 6 bytes, while longer ones keep their length, so
            // 10 data bytes produce a 12-byte frame.
            var data = new byte[Math.Max(DataLength, dataBytes.Length)];
            Array.Copy(dataBytes, 0, data, 0, dataBytes.Length);

            return new USBCommand(WriteCommandPrefixMagic, command, data);
        }

        public byte[] ToUSBBuffer()
        {
            var retValue = new byte[Data.Length + PreLength];
            retValue[0] = Prefix;
            retValue[1] = Command;
            Array.Copy(Data, 0, retValue, PreLength, Data.Length);
            return retValue;
        }

        #endregion

        
    }
}
