/*
 * JSON-serializable container for per-device tuning specifications, holding a model name, pump
 * repetition-rate and power ranges, and a list of interaction specifications for each device.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PowerScanner.src.spec
{
    public class TuningSpecifications
    {
        public List<DeviceTuningSpecification> Devices { get; set; } = new List<DeviceTuningSpecification>();
    }

    public class DeviceTuningSpecification
    {
        /// <summary>
        /// JsonProperty Order fixes each property's position when Newtonsoft.Json serializes a
        /// device.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string FriendlyModelName { get; set; }

        [JsonProperty(Order = 8)]
        public Range PumpRepRateRange { get; set; } = new Range();

        [JsonProperty(Order = 9)]
        public Range PumpPowerRange { get; set; } = new Range();

        [JsonProperty(Order = 10)]
        public List<InteractionSpecification> Interactions { get; set; } = new List<InteractionSpecification>();
    }
}
