/*
 * Holds the fields of one USBcanServer.tUcanHardwareInfoEx record and formats them for display,
 * with the serial number copied into both Id and DwSerialNr.
 */
using UcanDotNET;
namespace SysWorkXX.Models
{
    public class Hardware
    {
        public byte UCanHandle { get; set; }
        public byte BDeviceNr { get; set; }
        public int DwSerialNr { get; set; }
        /// <summary>
        /// Prints bits 0-7, then 8-15, then 16-31 as dotted fields, so 0x00120304 gives 4.3.18.
        /// </summary>
        public string FirmwareVersion => $"{DwFwVersionEx & 0xff}.{DwFwVersionEx >> 8 & 0xff}.{DwFwVersionEx >> 16 & 0xffff}";
        public int DwFwVersionEx { get; set; }
        public bool Connected { get; set; }
        public int Id { get; set; }

        public Hardware(USBcanServer.tUcanHardwareInfoEx tUcanHardwareInfoEx)
        {
            Id = tUcanHardwareInfoEx.m_dwSerialNr;
            UCanHandle = tUcanHardwareInfoEx.m_UcanHandle;
            BDeviceNr = tUcanHardwareInfoEx.m_bDeviceNr;
            DwSerialNr = tUcanHardwareInfoEx.m_dwSerialNr;
            DwFwVersionEx = tUcanHardwareInfoEx.m_dwFwVersionEx;
        }

        public override string ToString()
        {
            return $"USBCANmodul.GetHardwareInfo UCan Handle: {UCanHandle}\n" +
                $"USBCANmodul.GetHardwareInfo Device Nr: {BDeviceNr}\n" +
                $"USBCANmodul.GetHardwareInfo Serial Nr: {DwSerialNr}\n" +
                $"USBCANmodul.GetHardwareInfo FW version: {FirmwareVersion}";
        }
    }
}
