/*
 * Converts motor speeds and accelerations between steps per second and the board's fixed-point
 * per-tick units. A tick is taken as 250 ns: 2.5e-7 s, or 6.25e-14 squared. Values are scaled by 2
 * to the power of the format's bit count, and conversions toward the board truncate to uint.
 */
using System;

namespace Mint.Hardware.EthMotorBoardV0
{
    public static class StepConverters
    {
        static double valueSecondsPerTick = 250.0 / 1e9;

        static double valueSecondsPerTickSquared = 6.25e-14;

        /// <summary>
        /// Only formats 40, 28, 24 and 18 are accepted; any other value throws.
        /// </summary>
        private static long GetPrefix(int format)
        {
            switch (format)
            {
                case 40:
                    return (long)Math.Pow(2, 40);
                case 28:
                    return (long)Math.Pow(2, 28);
                case 24:
                    return (long)Math.Pow(2, 24);
                case 18:
                    return (long)Math.Pow(2, 18);
                default:
                    throw new Exception($"Given format { format } not supported");
            }
        }

        /// <summary>
        /// Example: 1000 steps/s in format 28 gives 1000 × 2.5e-7 × 268435456 = 67108.86, truncated
        /// to 67108. Converting back gives about 999.99.
        /// </summary>
        public static uint StepsPerSecondToStepsPerTick(double speedStepsPerSecond, int format)
        {
            return (uint)(speedStepsPerSecond * valueSecondsPerTick * GetPrefix(format));
        }

        public static double StepsPerTickToStepsPerSecond(double speedStepserPerTick, int format)
        {
            return speedStepserPerTick / valueSecondsPerTick / GetPrefix(format);
        }

        public static double StepsPerTickToStepsPerSecond(uint speedStepserPerTick, int format)
        {
            return speedStepserPerTick / valueSecondsPerTick / GetPrefix(format);
        }

        public static uint StepsPerSecondSquaredToStepsPerTickSquared(double stepsPerSecondSquared, int format)
        {
            return (uint)(stepsPerSecondSquared * valueSecondsPerTickSquared * GetPrefix(format));
        }

        public static double StepsPerTickSquaredToStepsPerSecondSquared(uint stepsPerTickSquared, int format)
        {
            return stepsPerTickSquared / valueSecondsPerTickSquared / GetPrefix(format);
        }
    }
}
