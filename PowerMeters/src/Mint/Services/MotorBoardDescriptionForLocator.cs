/*
 * Describes one motor board for locator announcements: its index, its address, and its hardware
 * type, which is written to JSON as the enum name and defaults to Topas3_V0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PowerMeters.Mint.Services
{
    internal class MotorBoardDescriptionForLocator
    {
        public int BoardIndex { get; set; }
        public string Address { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public MotorsHardwareType HardwareType { get; set; } = MotorsHardwareType.Topas3_V0;
    }
}
