/*
 * Wraps a native CAN adapter library so callers can open a channel by adapter serial and bit rate,
 * send frames, receive frames with a blocking call, poll the receive queue and close the channel.
 * WMI is used to list the serial numbers of attached adapters. A caller finds a serial with
 * GetConnectedDevicesSerialNumbers and passes it to OpenCanal. The returned handle then goes to
 * SendMessage, CanalBlockingReceive, MessagesAvailable and finally CloseCanal. Native calls return
 * integer status codes, which ErrorCodeToMessage turns into names.
 */
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Mint.Hardware.EightDevices
{
    public static class Usb2CanConverter
    {
        /// <summary>
        /// One lock for the whole process. SendMessage holds it for the full native send, so
        /// concurrent sends on any handle run one at a time.
        /// </summary>
        private static object Lock { get; } = new object();

        [DllImport(@"\lib\usb2can.dll", EntryPoint = "CanalOpen")]
        private static extern int CanalOpen(
            string conf,
            uint flags);

        [DllImport(@"\lib\usb2can.dll", EntryPoint = "CanalClose")]
        private static extern int CanalClose(
            int handle);

        [DllImport(@"\lib\usb2can.dll", EntryPoint = "CanalDataAvailable")]
        private static extern int CanalDataAvailable(
            int handle);

        [DllImport(@"\lib\usb2can.dll", EntryPoint = "CanalSend")]
        private static extern int CanalSend(
            int handle,
            ref CanalMsg msg);


        /// <summary>
        /// This extern shares its name with the public wrapper below. The two are told apart by
        /// their parameter lists, since this one takes the message by reference.
        /// </summary>
        [DllImport(@"\lib\usb2can.dll", EntryPoint = "CanalBlockingReceive")]
        private static extern int CanalBlockingReceive(
            int handle,
            ref CanalMsg msg,
            uint timetout);

        public static int SendMessage(int handle, uint id, byte[] data)
        {
            lock (Lock)
            {
                CanalMsg canalMessage = new CanalMsg(id, data);
                return CanalSend(handle, ref canalMessage);
            }
        }

        /// <summary>
        /// If the native call returns 0, the result holds status 0 plus the frame's flags, id,
        /// timestamp and data. Any other status is returned on its own with no frame fields. Unlike
        /// SendMessage, this method does not take the shared lock.
        /// </summary>
        public static ReadMessageResult CanalBlockingReceive(int handle, uint timeout)
        {
            CanalMsg msg = new CanalMsg(true);
            int result = CanalBlockingReceive(handle, ref msg, timeout);
            if (result == 0)
            {
                return new ReadMessageResult(
                    0,
                    msg.Flags,
                    msg.Id,
                    msg.Timestamp,
                    msg.Data);
            }
            else
            {
                return new ReadMessageResult(result);
            }
        }

        public static int OpenCanal(string converterSerial, int canSpeedKbs)
        {
            // For serial "ABC" and speed 125, the configuration string becomes "ABC; 125".
            string canalConf = converterSerial + "; " + canSpeedKbs.ToString();
            // Flags are always 0. The returned value is the handle that the other methods take.
            return CanalOpen(canalConf, 0);
        }

        public static int CloseCanal(int handle)
        {
            return CanalClose(handle);
        }

        public static int MessagesAvailable(int handle)
        {
            return CanalDataAvailable(handle);
        }


        public static List<string> GetConnectedDevicesSerialNumbers()
        {
            // The fixed VID and PID are spliced into the regex as plain text, so they must match
            // the spelling in the device string exactly.
            return GetConnectedDevicesSerialNumbers("0483", "1234");
        }


        /// Returns a list of serial numbers of the connected devices, matching the specified
        /// VID and PID.
        private static List<string> GetConnectedDevicesSerialNumbers(string vid, string pid)
        {
            var serialNumbers = new List<string>();
            // In this verbatim string the pattern requires four literal backslashes after the PID.
            // The greedy group then captures everything up to the last backslash that follows, and
            // that text is taken as the serial number.
            var regex = new Regex(@"VID_" + vid + @"&PID_" + pid + @"\\\\\\\\(.+)\\");
            using (var searcher = new ManagementObjectSearcher(
                @"Select * From Win32_USBControllerDevice"))
            using (var collection = searcher.Get())
            {
                // Each Win32_USBControllerDevice instance is searched in its string form, and
                // entries without a match are skipped. An empty list therefore means no matching
                // adapter was seen, and duplicate serials are kept.
                foreach (var device in collection)
                {
                    var deviceString = System.Convert.ToString(device);
                    var match = regex.Match(deviceString);
                    if (!match.Success) continue;
                    var serialNumber = match.Groups[1].Value;
                    serialNumbers.Add(serialNumber);
                }
            }
            return serialNumbers;
        }


        private static Dictionary<uint, string> ErrorMessages { get; } = new Dictionary<uint, string>()
        {
            { 0u, "CANAL_ERROR_SUCCESS" },
            { 1u, "CANAL_ERROR_BAUDRATE" },
            { 2u, "CANAL_ERROR_BUS_OFF" },
            { 3u, "CANAL_ERROR_BUS_PASSIVE" },
            { 4u, "CANAL_ERROR_BUS_WARNING" },
            { 5u, "CANAL_ERROR_CAN_ID" },
            { 6u, "CANAL_ERROR_CAN_MESSAGE" },
            { 7u, "CANAL_ERROR_CHANNEL" },
            { 8u, "CANAL_ERROR_FIFO_EMPTY" },
            { 9u, "CANAL_ERROR_FIFO_FULL" },
            { 10u, "CANAL_ERROR_FIFO_SIZE" },
            { 11u, "CANAL_ERROR_FIFO_WAIT" },
            { 12u, "CANAL_ERROR_GENERIC" },
            { 13u, "CANAL_ERROR_HARDWARE" },
            { 14u, "CANAL_ERROR_INIT_FAIL" },
            { 15u, "CANAL_ERROR_INIT_MISSING" },
            { 16u, "CANAL_ERROR_INIT_READY" },
            { 17u, "CANAL_ERROR_NOT_SUPPORTED" },
            { 18u, "CANAL_ERROR_OVERRUN" },
            { 19u, "CANAL_ERROR_RCV_EMPTY" },
            { 20u, "CANAL_ERROR_REGISTER" },
            { 21u, "CANAL_ERROR_TRM_FULL" },
            { 22u, "CANAL_ERROR_ERRFRM_STUFF" },
            { 23u, "CANAL_ERROR_ERRFRM_FORM" },
            { 24u, "CANAL_ERROR_ERRFRM_ACK" },
            { 25u, "CANAL_ERROR_ERRFRM_BIT1" },
            { 26u, "CANAL_ERROR_ERRFRM_BIT0" },
            { 27u, "CANAL_ERROR_ERRFRM_CRC" },
            { 28u, "CANAL_ERROR_LIBRARY" },
            { 29u, "CANAL_ERROR_PROCADDRESS" },
            { 30u, "CANAL_ERROR_ONLY_ONE_INSTANCE" },
            { 31u, "CANAL_ERROR_SUB_DRIVER" },
            { 32u, "CANAL_ERROR_TIMEOUT" },
            { 33u, "CANAL_ERROR_NOT_OPEN" },
            { 34u, "CANAL_ERROR_PARAMETER" },
            { 35u, "CANAL_ERROR_MEMORY" },
            { 36u, "CANAL_ERROR_INTERNAL" },
            { 37u, "CANAL_ERROR_COMMUNICATION" },
        };

        public static string ErrorCodeToMessage(uint errorCode)
        {
            if (false == ErrorMessages.TryGetValue(errorCode, out string result))
            {
                Serilog.Log.Warning("Unknown error code for Usb2CanConverter error message: " + errorCode.ToString());
                // An unknown code is logged and answered with the name stored under key 1 rather
                // than throwing.
                return ErrorMessages[1u];
            }
            return result;
        }
    }
}
