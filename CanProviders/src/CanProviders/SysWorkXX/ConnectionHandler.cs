/*
 * Brings up a USB-CAN module. It logs the driver DLL version, initialises the hardware for the
 * given device id, then initialises CAN channel 0 with fixed bus timing. When both steps succeed
 * it reads and logs the hardware information and returns true. A failed hardware init is logged
 * with its status in hex; a failed channel init simply returns false.
 */
using System;
using SysWorkXX.Models;
using System.Diagnostics;
using UcanDotNET;

namespace CanProviders.SysWorkXX
{
    public class ConnectionHandler : IConnectionHandler
    {
        /// <summary>
        /// The same server object is used for both init calls, so it must belong to the module
        /// named by deviceId.
        /// </summary>
        public bool ConnectToDevice(int deviceId, USBcanServer usbCanServer)
        {
            Trace.WriteLine(string.Format("Dll version: " + GetDllVersion()));

            // INIT HARDWARE
            byte status = usbCanServer.InitHardware(deviceId);
            if (status == USBcanServer.USBCAN_SUCCESSFUL)
            {
                // 1Mbps
                byte btr0 = 0x00;
                // The two timing registers are packed as btr0 in the high byte and btr1 in the low
                // byte: (0x00 << 8) | 0x14 gives 0x0014.
                byte btr1 = 0x14;

                status = usbCanServer.InitCan(0, (short)((btr0 << 8) | btr1), 0, -1, 0, 0, 0x1A);
                if (status == USBcanServer.USBCAN_SUCCESSFUL)
                {
                    GetInfo(usbCanServer);
                    return true;
                }

                return false;
            }

            Trace.WriteLine(string.Format("USBCANmodul ERR 0x" + status.ToString("X2")));

            if (status == 5)
            {
                Trace.WriteLine(string.Format("USBCANmodul.Connect ERROR: Device with requested id was not found"));
            }
            return false;
        }

        private static string GetDllVersion()
        {
            int version = USBcanServer.GetUserDllVersion();
            // The low byte is printed first, then the next byte, then the upper 16 bits. For
            // example, 0x00070305 gives "5.3.7".
            string strVersion = String.Format("{0}.{1}.{2}", version & 0xFF, (version >> 8) & 0xFF, (version >> 16) & 0xFFFF);
            return strVersion;
        }

        /// <summary>
        /// Only logs. The Hardware object and its Connected flag stay local to this method, and
        /// nothing is returned to the caller.
        /// </summary>
        private static void GetInfo(USBcanServer UsbCanServer)
        {
            USBcanServer.tUcanHardwareInfoEx HWInfo = new USBcanServer.tUcanHardwareInfoEx();
            USBcanServer.tUcanChannelInfo Channel0Info = new USBcanServer.tUcanChannelInfo();
            USBcanServer.tUcanChannelInfo Channel1Info = new USBcanServer.tUcanChannelInfo();

            byte status = UsbCanServer.GetHardwareInfo(ref HWInfo, ref Channel0Info, ref Channel1Info);

            var hardware = new Hardware(HWInfo);

            if (status == USBcanServer.USBCAN_SUCCESSFUL)
            {
                hardware.Connected = true;
                Trace.WriteLine(string.Format(hardware.ToString()));
                Trace.WriteLine(string.Format("USBCANmodul ERR 0x" + status.ToString("X2")));
                return;
            }

            hardware.Connected = false;
            Trace.WriteLine(string.Format("USBCANmodul ERR 0x" + status.ToString("X2")));
        }
    }
}
