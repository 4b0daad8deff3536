/*
 * Links an enumeration index to its USB-CAN server object, its serial number as text and its
 * connected flag.
 */
using SysWorkXX.Models;
using UcanDotNET;

namespace CanProviders.src.CanProviders.SysWorkXX.Models
{
    public class Device
    {
        public int DeviceId { get; set; }
        public string SerialNumber { get; set; }
        public USBcanServer UsbCanServer { get; set; }
        public bool IsConnected { get; set; }
    }
}
