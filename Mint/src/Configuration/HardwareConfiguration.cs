using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Mint.Configuration
{
    /// <summary>
    /// Motors.json: the motor boards and motors of the device.
    /// </summary>
    public class HardwareConfiguration : IHaveVersion
    {
        public string Version { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public MotorsHardwareType HardwareType { get; set; }

        /// <summary>
        /// Topas3 boards: use the V0 driver instead of direct USB.
        /// </summary>
        public bool ForceNoDUSB { get; set; }

        public List<MotorBoardConfiguration> MotorBoards { get; set; } = new List<MotorBoardConfiguration>();

        /// <summary>
        /// Each motor is read back into the MotorConfiguration subclass that its HardwareType names.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(MotorConfigurationJsonConverter))]
        public List<MotorConfiguration> Motors { get; set; } = new List<MotorConfiguration>();

        /// <summary>
        /// The motor with the given index, null if there is none.
        /// </summary>
        public MotorConfiguration GetMotorConfiguration(int index)
        {
            return Motors.FirstOrDefault(x => x.Index == index);
        }
    }
}
