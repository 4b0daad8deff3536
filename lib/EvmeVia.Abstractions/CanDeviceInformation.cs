namespace EvmeVia.Abstractions
{
    /// <summary>
    /// One CAN adapter found by <see cref="ICyvotraCanSupplier.GetAvailableDevices"/>. Id is what
    /// Connect takes; Address (network boards) and Canal (serial port) say where it is reached.
    /// </summary>
    public class CanDeviceInformation
    {
        public int Id { get; set; }
        public string Address { get; set; }
        public string Vendor { get; set; }
        public int SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        public string Canal { get; set; }
    }
}
