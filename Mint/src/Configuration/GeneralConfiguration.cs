/*
 * Holds device identity, demo mode and the REST services port, and parses itself from a JSON
 * string through a shared helper. The property initializers give a new instance its starting
 * values.
 */
using Mint.Configuration;
using System.ComponentModel;
using Utils;

namespace Mint.Configuration
{
    public class GeneralConfiguration
    {
        /// <summary>
        /// Port 8000 is the starting value for RestServicesPort; the instance property can be
        /// changed to another port.
        /// </summary>
        public static int StartingRestServicesPort => 8000;

        public static GeneralConfiguration ParseFromJson(string jsonString)
            => JsonSerializationHelpers.ParseFromStringNoThrow<GeneralConfiguration>(jsonString);

        public string SerialNumber { get; set; } = "Not set";

        public string Nickname { get; set; } = "";

        [Description("Demo device can be launched without physical hardware")]
        public bool IsDemo { get; set; }

        [Description("Change port number in case previous one fails to register")]
        public int RestServicesPort { get; set; } = StartingRestServicesPort;

        public string DeviceModel { get; set; } = "Undefined";
    }
}
