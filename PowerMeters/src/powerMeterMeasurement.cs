using System;
using ProtoBuf;

namespace PowerMeters
{
    /// <summary>
    /// Last reading of a remote power meter with the settings it was taken with (REST /PowerData
    /// and the TCP push). Field numbers define the protobuf wire format: keep them fixed.
    /// </summary>
    [ProtoContract]
    public class powerMeterMeasurement
    {
        [ProtoMember(1)]
        public int activePoweRange { get; set; }
        [ProtoMember(2)]
        public int activeWavelengtRange { get; set; }
        [ProtoMember(3)]
        public bool isOverRange { get; set; }
        [ProtoMember(4)]
        public double measuredValue { get; set; }
        [ProtoMember(5)]
        public bool darkOffsetActive { get; set; }
        [ProtoMember(6)]
        public double scaleFactor { get; set; }
        [ProtoMember(7)]
        public double darkOffsetPower { get; set; }
        [ProtoMember(8)]
        public double repetitionRatekHz { get; set; }
        [ProtoMember(9)]
        public DateTime lastMeasurementTimestamp { get; set; }
    }
}
