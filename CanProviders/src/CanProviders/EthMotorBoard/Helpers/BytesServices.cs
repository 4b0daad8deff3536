/*
 * Converts between eight CAN data bytes and text made of two unsigned 32-bit words written in
 * decimal, most significant byte first. The Ethernet motor board supplier uses this form both to
 * transmit frames and to parse replies.
 */
using System;

namespace CanProviders.EthMotorBoard.Helpers
{
    public static class BytesServices
    {
        /// <summary>
        /// Only bytes 0 to 7 are read, so an array shorter than eight bytes throws. For example,
        /// bytes 00 00 01 02 00 00 00 FF give "258 255".
        /// </summary>
        public static string BytesArrayToTwoWordsString(byte[] data)
        {
            UInt32 word1 = 0;
            UInt32 word2 = 0;

            for (int i = 0; i < 4; i++)
            {
                word1 += (UInt32)data[i] << (3 - i) * 8;
                word2 += (UInt32)data[i + 4] << (3 - i) * 8;
            }
            return string.Format("{0} {1}", word1, word2);
        }

        /// <summary>
        /// This is the inverse of the method above: word1 fills bytes 0 to 3 and word2 fills bytes
        /// 4 to 7, each high byte first.
        /// </summary>
        public static byte[] TwoWordsToBytesArray(UInt32 word1, UInt32 word2)
        {
            return new byte[]
            {
                (byte)((word1>>24) & 0xFF),
                (byte)((word1>>16) & 0xFF),
                (byte)((word1>>8) & 0xFF),
                (byte)(word1 & 0xFF),
                (byte)((word2>>24) & 0xFF),
                (byte)((word2>>16) & 0xFF),
                (byte)((word2>>8) & 0xFF),
                (byte)(word2 & 0xFF)
            };
        }
    }
}
