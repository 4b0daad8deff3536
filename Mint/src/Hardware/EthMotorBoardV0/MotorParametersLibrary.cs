/*
 * Default register values for a motor, paired with a manufacturer and model to form a parameters
 * entry. The values are plain unsigned integers that can be overridden per entry.
 */
using Newtonsoft.Json;

namespace Mint.Hardware.EthMotorBoardV0
{
    public class MotorRegisterValues
    {
        /// <summary>
        /// Acceleration
        /// </summary>
        public uint ACC { get; set; } = 0x8A;
        public uint MAX_SPEED { get; set; } = 0x41;
        public uint MIN_SPEED { get; set; } = 0xD1;
        public uint KVAL_RUN { get; set; } = 0x29;

        public uint ST_SLP { get; set; } = 0x19;
        /// <summary>
        /// Acceleration
        /// </summary>
        public uint FN_SLP_ACC { get; set; } = 0x29;
        public uint INT_SPEED { get; set; } = 0x408;

        /// <summary>
        /// Decleration
        /// </summary>
        [System.Obsolete]
        public uint FN_SLP_DEC { get; set; } = 0x29;
        public uint STALL_TH { get; set; } = 0x54;
        [System.Obsolete]
        public uint ALARM_EN { get; set; } = 255;
        /// <summary>
        /// Like the other properties, this is a default that is used unless it is overridden.
        /// </summary>
        public uint FS_SPD { get; set; } = 1023;

        /// <summary>
        /// Used if you set Alarm_EN configuration to 255 to shutdown the motor on the specific error
        /// </summary>
        public uint OCD_TH { get; set; } = 0x8;
    }

    public class MotorParametersEntry
    {
        /// <summary>
        /// Joins the two names with a space, which gives "Unknown Unknown" when neither is set.
        /// </summary>
        public string ManufAndModel { get { return Manufacturer + " " + Model; } }
        public string Model { get; set; } = "Unknown";
        public string Manufacturer { get; set; } = "Unknown";
        public string Description { get; set; } = "";
        /// <summary>
        /// Each entry gets its own register-values instance, so changing one entry does not affect
        /// another.
        /// </summary>
        public MotorRegisterValues OptimalRegisterValues { get; set; } = new MotorRegisterValues();
    }
}
