/*
 * Computes a CRC-8 with polynomial 0x07, initial value 0xFF and no final XOR over bytes 0-2 and
 * 4-7 of an 8-byte frame, and stores it in place in byte 3.
 */
namespace CanProviders.src.Titan
{
    public static class BinaryTools
    {
        public static void PrepareCyvotraCanFrame(byte[] message)
        {
            byte crc8 = 0xff;

            crc8 = IterateCrc8Byte(crc8, message[0]);
            crc8 = IterateCrc8Byte(crc8, message[1]);
            crc8 = IterateCrc8Byte(crc8, message[2]);
            // Byte 3 is skipped because it receives the CRC, and message needs at least 8
            // elements.
            crc8 = IterateCrc8Byte(crc8, message[4]);
            crc8 = IterateCrc8Byte(crc8, message[5]);
            crc8 = IterateCrc8Byte(crc8, message[6]);
            crc8 = IterateCrc8Byte(crc8, message[7]);


            message[3] = crc8;
        }





        public static byte IterateCrc8Byte(byte seed, byte newByte)
        {

            // Processes one byte MSB-first. For example, seed 0x00 and byte 0x01 shift to 0x80
            // after seven steps, and the eighth step gives 0x07.
            byte crc8 = (byte)(seed ^ newByte);
            for (byte i = 0; i < 8; i++)
            {
                if ((crc8 & 0x80) != 0) crc8 = (byte)((byte)(crc8 << 1) ^ 0x07);
                else crc8 <<= 1;
            }

            return crc8;
        }


    }
}
