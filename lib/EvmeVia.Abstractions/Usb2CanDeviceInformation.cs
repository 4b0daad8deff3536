namespace EvmeVia.Abstractions
{
    /// <summary>
    /// Adapter description of the old register API (<see cref="ICyvotraCan"/>).
    /// </summary>
    public class Usb2CanDeviceInformation
    {
        public int Id { get; set; }
        public string Vendor { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string Canal { get; set; }
    }
}
