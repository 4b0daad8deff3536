using System.Collections.Generic;
using ProtoBuf;

namespace PowerMeters
{
    /// <summary>
    /// Everything about a remote power meter (REST /Info and the TCP push). Field numbers define
    /// the protobuf wire format: keep them fixed.
    /// </summary>
    [ProtoContract]
    public class powerMeterInfo
    {
        [ProtoMember(1)]
        public bool isAvailable { get; set; }
        [ProtoMember(2)]
        public List<powerRange> powerRanges { get; set; } = new List<powerRange>();
        [ProtoMember(3)]
        public List<string> wavelengthRanges { get; set; } = new List<string>();
        [ProtoMember(4)]
        public List<Filter> Filters { get; set; } = new List<Filter>();
        [ProtoMember(5)]
        public int activeFilterIndex { get; set; }
        [ProtoMember(6)]
        public int activePoweRange { get; set; }
        [ProtoMember(7)]
        public int activeWavelengtRange { get; set; }
        [ProtoMember(8)]
        public bool hasWavelengthCalibration { get; set; }
        [ProtoMember(9)]
        public bool needsRepetitionRate { get; set; }
        [ProtoMember(10)]
        public PowerMeterMeasurementType unitType { get; set; }
        [ProtoMember(11)]
        public PowerMeterDescription Description { get; set; }
    }
}
