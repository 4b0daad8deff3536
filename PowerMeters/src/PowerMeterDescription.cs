/*
 * Protobuf message describing one power meter: sensor serial, head type, head name, device name
 * and device serial as fields 1 to 5, each defaulting to an empty string rather than null.
 */
using ProtoBuf;

namespace PowerMeters
{
    [ProtoContract]
    public class PowerMeterDescription
    {
        [ProtoMember(1)]
        public string SensorSN { get; set; } = "";

        [ProtoMember(2)]
        public string SensorHeadType { get; set; } = "";

        [ProtoMember(3)]
        public string SensorHeadName { get; set; } = "";

        [ProtoMember(4)]
        public string DeviceName { get; set; } = "";

        [ProtoMember(5)]
        public string DeviceSN { get; set; } = "";
    }
}
