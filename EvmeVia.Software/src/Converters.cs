/*
 * Static helpers that decode byte buffers into numbers and compute an 8-bit checksum over a buffer
 * prefix.
 */
using System;

namespace EvmeVia.Software
{
    public static class Converters
    {
        public static int BytesArrayToInt(byte[] data)
        {
            int v = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // Little-endian: byte i is shifted left by 8*i bits, so {0x01, 0x02} gives 1 +
                // 2*256 = 513.
                v += (data[i] << (i * 8));
            }
            return v;
        }
        public static float BytesArrayToFloat(byte[] data)
        {
            return BitConverter.ToSingle(data, 0);
        }
        public static byte GetCrc8(byte[] data, int len)
        {
            // CRC-8 with polynomial 0x31 and seed 0xFF, processed most significant bit first, over
            // the first len bytes only.
            byte crc = 0xFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x80) != 0)
                        crc = (byte)((crc << 1) ^ 0x31);
                    else
                        crc = (byte)(crc << 1);
                }
            }
            return crc;
        }
    }
}
