using System;

namespace EvmeVia.Software
{
    /// <summary>
    /// File to use for dealing with binary stuff that can be required for communication with cyvotra, for example
    /// </summary>
    public class BinaryTools
    {
    
        #region --- CAN
        /// <summary>
        /// The frame must have at least 8 bytes. Bytes 0 to 2 and 4 to 7 go into the CRC, and the
        /// result is written into byte 3, which is itself excluded.
        /// </summary>
        public static void PrepareCyvotraCanFrame(byte[] message)
        {
            // Message: [COB ID H] [COB ID L] [PARITY] [LEFTOVER] [D0] [D1] [D2] [D3] [D4] [D5] [D6] [D7]
            // Message: [0]        [1]        [2]      [3]        [4]  [5]  [6]  [7]  [8]  [9]  [10] [11]

            var crc = IterateCrc8Byte(0xFF, message[0]);
            crc = IterateCrc8Byte(crc, message[1]);
            crc = IterateCrc8Byte(crc, message[2]);
            crc = IterateCrc8Byte(crc, message[4]);
            crc = IterateCrc8Byte(crc, message[5]);
            crc = IterateCrc8Byte(crc, message[6]);
            crc = IterateCrc8Byte(crc, message[7]);
            message[3] = crc; // Bip-8
        }

        public static Byte IterateCrc8Byte(Byte seed, Byte newByte)
        {
            // This is one step of CRC-8 with polynomial 0x07, processed MSB first. Seeding with
            // 0xFF sets the initial value.
            Byte result = (Byte)(seed ^ newByte);
            for (Byte i = 0; i < 8; i++)
            {
                if ((result & 0x80) != 0)
                {
                    result = (Byte)(((Byte)(result << 1)) ^ 0x07);
                }
                else
                {
                    result = (Byte)(result << 1);
                }
            }
            return result;
        }
        #endregion

    }
}
