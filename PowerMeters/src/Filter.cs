/*
 * Protobuf-serialisable record that carries a single name string as field 1.
 */
using PowerMeters;
using ProtoBuf;

namespace PowerMeters
{
    [ProtoContract]
    public class Filter
    {
        [ProtoMember(1)]
        public string Name { get; set; }
    }
}
