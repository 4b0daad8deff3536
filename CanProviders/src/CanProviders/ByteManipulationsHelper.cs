/*
 * Packs a register address, an index and an optional 32-bit value into 8-byte frames with the
 * least significant byte first, and computes 8-bit CRCs over them. UIntToByteArray produces the
 * four bytes that RegisterAndIndexAndDataTo8Bytes places at frame bytes 4–7. PrepareFrameCRC must
 * run after the frame is filled, because it writes its CRC into byte 3. GetCrc8 computes a
 * separate CRC over a prefix of any array, using polynomial 0x31 rather than the frame CRC's 0x07.
 */
namespace CanProviders
{
    // Helper class for byte manipulations
    public static class ByteManipulationsHelper
    {
        // Convert uint to byte array
        public static byte[] UIntToByteArray(uint data)
        {
            byte[] buffer = new byte[4];

            // The least significant byte goes first, so 0x12345678 becomes 78 56 34 12.
            buffer[0] = (byte)((data & 0x000000FF));
            buffer[1] = (byte)((data & 0x0000FF00) >> 8);
            buffer[2] = (byte)((data & 0x00FF0000) >> 16);
            buffer[3] = (byte)((data & 0xFF000000) >> 24);

            return buffer;
        }

        // Convert byte array to int
        public static int BytesArrayToInt(byte[] data)
        {
            int result = 0;

            for (int i = 0; i < data.Length; i++)
            {
                // Byte i is shifted left by 8*i bits, so {0x78,0x56,0x34,0x12} gives 0x12345678,
                // and a top byte of 0x80 or more makes the result negative.
                result += data[i] << (i * 8);
            }

            return result;
        }

        // Convert register address and index to 8 bytes
        public static byte[] RegisterAndIndexTo8Bytes(int registerAddress, int? index)
        {
            // The address is stored low byte then high byte, and a null index becomes 0 with only
            // its low 8 bits kept. Byte 3 stays zero until PrepareFrameCRC fills it.
            return (new byte[8] {
                (byte)( registerAddress & 0xFF ),
                (byte)( (registerAddress >> 8) & 0xFF ),
                (byte)index.GetValueOrDefault(),
                0,
                0, 0, 0, 0 });
        }

        // Convert register address and index and data to 8 bytes
        public static byte[] RegisterAndIndexAndDataTo8Bytes(byte[] data4bytes, int registerAddress, int? index)
        {
            return (new byte[8] {
                (byte)( registerAddress & 0xFF ),
                (byte)( (registerAddress >> 8) & 0xFF ),
                (byte)index.GetValueOrDefault(),
                0,
                data4bytes[0],
                data4bytes[1],
                data4bytes[2],
                data4bytes[3] });
        }

        // Prepare frame CRC
        public static void PrepareFrameCRC(byte[] message)
        {
            // The CRC starts from 0xFF and skips byte 3, which receives the result, so the message
            // needs at least 8 bytes.
            byte CrcValue = IterateCrc8Byte(0xFF, message[0]);

            CrcValue = IterateCrc8Byte(CrcValue, message[1]);
            CrcValue = IterateCrc8Byte(CrcValue, message[2]);
            CrcValue = IterateCrc8Byte(CrcValue, message[4]);
            CrcValue = IterateCrc8Byte(CrcValue, message[5]);
            CrcValue = IterateCrc8Byte(CrcValue, message[6]);
            CrcValue = IterateCrc8Byte(CrcValue, message[7]);

            message[3] = CrcValue;
        }

        // Calculate CRC
        public static byte GetCrc8(byte[] data, int len)
        {
            byte crc = 0xFF;

            // Only the first len bytes count, and a len of 0 returns 0xFF.
            for (int j = 0; j < len; j++)
            {
                crc ^= data[j];

                for (int i = 0; i < 8; i++)
                {
                    // Bits are shifted out most significant bit first, and 0x31 is XORed in
                    // whenever the top bit was set.
                    if ((crc & 0x80) != 0)
                        crc = (byte)((crc << 1) ^ 0x31);
                    else
                        crc <<= 1;
                }
            }

            return crc;
        }

        // Helper method for CRC calculation
        static byte IterateCrc8Byte(byte seed, byte newByte)
        {
            byte i;

            // Passing the previous result as the seed chains bytes into one running CRC.
            var updateSeed = (byte)((seed) ^ (newByte));

            for (i = 0; i < 8; i++)
            {
                if ((updateSeed & 0x80) != 0)
                {
                    updateSeed <<= 1;
                    updateSeed ^= 0x07;
                }
                else
                {
                    updateSeed <<= 1;
                }
            }

            return updateSeed;
        }
    }
}
