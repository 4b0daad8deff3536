/*
 * Provides helpers for debugging output and for sorting received frames. The conversion methods
 * render bytes as padded decimal or hexadecimal text. CheckForPrimaryStructure validates one
 * frame's start byte, length and CRC inside a raw buffer. The Pick methods filter a list of framed
 * packets by payload type byte and wrap each match in its typed packet class;
 * YadpProvider.ProcessRawData uses them to build its events.
 */
using System;
using System.Collections;

namespace EvmeVia.Protocols.Yadp
{
    public static class Utility
    {
        public static string ConvertToDecimalString(byte[] arrayToConvert)
        {
            if (arrayToConvert == null)
            {
                throw new ArgumentNullException();
            }
            // Each byte is padded to three characters with a leading space or zero and followed by
            // a space, so {5, 42, 200} becomes ' 05  42 200'. TrimEnd with an empty array removes
            // only trailing white space, so the leading space stays.
            string result = "";
            for (int i = 0; i < arrayToConvert.Length; i++)
            {
                if (arrayToConvert[i] < 10)
                {
                    result += " 0";
                }
                else
                {
                    if (arrayToConvert[i] < 100)
                    {
                        result += " ";
                    }
                }
                result = result + arrayToConvert[i].ToString() + " ";
            }
            return result.TrimEnd(new char[0]);
        }

        public static string ConvertToHexadecimalString(byte[] arrayToConvert)
        {
            if (arrayToConvert == null)
            {
                throw new ArgumentNullException();
            }
            // Uses the same layout in uppercase hexadecimal, so {10, 255} gives ' 0A  FF'.
            string result = "";
            for (int i = 0; i < arrayToConvert.Length; i++)
            {
                result = ((arrayToConvert[i] < 16) ? (result + " 0") : (result + " ")) + arrayToConvert[i].ToString("X") + " ";
            }
            return result.TrimEnd(new char[0]);
        }

        public static string ConvertToCombinedString(byte[] arrayToConvert)
        {
            return ConvertToDecimalString(arrayToConvert) + "\r\n" + ConvertToHexadecimalString(arrayToConvert);
        }

        /// <summary>
        /// Array.Copy throws if offset and length run past the end of the source.
        /// </summary>
        public static string ConvertToCombinedString(byte[] arrayToConvert, int offset, int length)
        {
            byte[] array = new byte[length];
            Array.Copy(arrayToConvert, offset, array, 0, length);
            return ConvertToDecimalString(array) + "\r\n" + ConvertToHexadecimalString(array);
        }

        /// <summary>
        /// Checks for a complete, valid frame at startPosition: at least 5 bytes, start byte 170,
        /// enough bytes for the stated length, and a matching CRC. For example, length bytes 6, 0
        /// mean a 6-byte payload and an 11-byte frame. The CRC is then computed over 9 bytes and
        /// compared with the little-endian value stored at offsets 9 and 10.
        /// </summary>
        public static bool CheckForPrimaryStructure(byte[] data, int startPosition)
        {
            if (data == null || data.Length < startPosition + 5 || data[startPosition] != 170)
            {
                return false;
            }
            int num = data[startPosition + 1] + data[startPosition + 2] * 256;
            return data.Length >= startPosition + num + 5 && YadpProvider.CalculateCrc16(data, startPosition, num + 3) == data[startPosition + 2 + num + 1] + data[startPosition + 2 + num + 2] * 256;
        }

        /// <summary>
        /// Each Pick method keeps packets whose first payload byte is its type code and whose
        /// payload is long enough for the typed constructor: 6 bytes for commands and broadcasts, 7
        /// for responses. Other packets are skipped, and an empty input gives an empty list.
        /// </summary>
        public static ArrayList PickBroadcastPackets(ArrayList generalPackets)
        {
            ArrayList arrayList = new ArrayList();
            foreach (IGeneralPacket generalPacket in generalPackets)
            {
                if (generalPacket.Payload.Length >= 6 && generalPacket.Payload[0] == 3)
                {
                    arrayList.Add(new BroadcastRegister(generalPacket));
                }
            }
            return arrayList;
        }

        public static ArrayList PickSetRegisterCommandPackets(ArrayList generalPackets)
        {
            ArrayList arrayList = new ArrayList();
            foreach (IGeneralPacket generalPacket in generalPackets)
            {
                if (generalPacket.Payload.Length >= 6 && generalPacket.Payload[0] == 2)
                {
                    arrayList.Add(new SetRegisterCommand(generalPacket));
                }
            }
            return arrayList;
        }

        public static ArrayList PickSetRegisterResponsePackets(ArrayList generalPackets)
        {
            ArrayList arrayList = new ArrayList();
            foreach (IGeneralPacket generalPacket in generalPackets)
            {
                if (generalPacket.Payload.Length >= 7 && generalPacket.Payload[0] == 6)
                {
                    arrayList.Add(new SetRegisterResponse(generalPacket));
                }
            }
            return arrayList;
        }

        public static ArrayList PickGetRegisterCommandPackets(ArrayList generalPackets)
        {
            ArrayList arrayList = new ArrayList();
            foreach (IGeneralPacket generalPacket in generalPackets)
            {
                if (generalPacket.Payload.Length >= 6 && generalPacket.Payload[0] == 1)
                {
                    arrayList.Add(new GetRegisterCommand(generalPacket));
                }
            }
            return arrayList;
        }

        public static ArrayList PickGetRegisterResponsePackets(ArrayList generalPackets)
        {
            ArrayList arrayList = new ArrayList();
            foreach (IGeneralPacket generalPacket in generalPackets)
            {
                if (generalPacket.Payload.Length >= 7 && generalPacket.Payload[0] == 5)
                {
                    arrayList.Add(new GetRegisterResponse(generalPacket));
                }
            }
            return arrayList;
        }
    }
}
