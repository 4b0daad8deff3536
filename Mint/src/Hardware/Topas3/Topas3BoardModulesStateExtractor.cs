/*
 * Decodes one motor's status bits from a pair of 64-bit status words into a
 * Topas3MotorModuleState. GetModuleState reads each field through a closure over Extract, which
 * picks the word and bit offset from the motor's position in its section. The raw values are then
 * mapped to phase and temperature states.
 */
using Mint.Services;

namespace Mint.Hardware.Topas3
{
    static class Topas3BoardModulesStateExtractor
    {
        /// <summary>
        /// Motor 0 of three reads high_word. Motor 1 of three, or motor 0 of two, reads low_word
        /// with the mask moved up 12 bits, because &lt;&lt; binds tighter than &amp;. Any other
        /// case reads low_word unshifted. For example, mask 0xE00 with shift 9 covers bits 21 to 23
        /// in the shifted case.
        /// </summary>
        private static byte Extract(int motorsInSection, int motor, ulong mask, byte shift, ulong high_word, ulong low_word)
        {
            if (motor == 0 && motorsInSection == 3)
            {
                return (byte)((high_word & mask) >> shift);
            }
            if ((motor == 1 && motorsInSection == 3) || (motor == 0 && motorsInSection == 2))
            {
                return (byte)((low_word & mask << 12) >> (shift + 12));
            }
            return (byte)((low_word & mask) >> shift);
        }


        /// <summary>
        /// Only values 1 and 4 are faults. Value 0 and any other value, such as 5 when both masked
        /// bits are set, map to OK.
        /// </summary>
        private static Topas3MotorModuleStatePhase GetPhaseFromExtractedValue(byte value)
        {
            if (value == 0) return Topas3MotorModuleStatePhase.OK;
            if (value == 1) return Topas3MotorModuleStatePhase.Overcurrent;
            if (value == 4) return Topas3MotorModuleStatePhase.Opened;
            return Topas3MotorModuleStatePhase.OK;
        }

        public static Topas3MotorModuleState GetModuleState(
            int motorCountInSection,
            int motorIndexInSection,
            ulong high_word,
            ulong low_word
        )
        {
            var result = new Topas3MotorModuleState();

            var readField = new System.Func<ulong, byte, byte>((mask, shift) =>
            {
                return Extract(
                    motorCountInSection,
                    motorIndexInSection,
                    mask,
                    shift,
                    high_word,
                    low_word
                );
            });



            // Load is read from bits 9 to 11, giving a value from 0 to 7.
            result.Load = readField(0xE00ul, 9);
            result.PhaseA = GetPhaseFromExtractedValue(readField(5, 0));
            result.PhaseB = GetPhaseFromExtractedValue(readField(10, 1));
            result.IsUndervoltage = readField(0x200, 5) != 0;
            result.IsOverCurrent = readField(16, 4) != 0;

            // Bits 6 and 7 give a value from 0 to 3, and both 2 and 3 count as Over.
            var temperature = readField(0xC0, 6);

            if (temperature == 0) result.Temperature = Topas3MotorModuleStateTemperature.OK;
            if (temperature == 1) result.Temperature = Topas3MotorModuleStateTemperature.Warning;
            if (temperature > 1) result.Temperature = Topas3MotorModuleStateTemperature.Over;
            return result;
        }
    }
}
