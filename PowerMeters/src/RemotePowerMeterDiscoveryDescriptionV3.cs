using UdpLocatorV2;

namespace PowerMeters
{
    /// <summary>
    /// What the UDP beacon of <see cref="RemotePowerMeterServerV3"/> tells about the meter it serves.
    /// </summary>
    public class RemotePowerMeterDiscoveryDescriptionV3 : PeerDescription
    {
        public override string Identifier => "RemotePowerMeterV3";

        public string ManufacturerName { get; set; }
        public string SerialNumber { get; set; }
        public string RestSubAddress { get; set; }
        public int RestPort { get; set; }
        public int DataPusherPort { get; set; }
        public bool IsGecoDiode { get; set; }
        public bool IsOfNoInterestForPowerClients { get; set; }
        public int CronusInternalMeterIndex { get; set; } = -1;
    }
}
