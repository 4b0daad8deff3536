// Stands in for SYS TEC's UcanDotNET wrapper (USBcanServer over the native Usbcan32/64.dll), not
// served here: one USB-CANmodul (device number 0, serial number 1000) wired to the simulated CAN
// bus (CanBusSimulation.SimulatedCanBoard). Frames written go on the bus; the boards' replies wait
// in the receive queue, and ReadCanMsg returns USBCAN_WARN_NODATA when it is empty.
using System.Collections.Concurrent;
using System.Threading;
using CanBusSimulation;

namespace UcanDotNET
{
    public class USBcanServer
    {
        public const byte USBCAN_SUCCESSFUL = 0x00;
        public const byte USBCAN_ERR_ILLHW = 0x05;
        public const byte USBCAN_ERR_ILLHANDLE = 0x02;
        public const byte USBCAN_WARN_NODATA = 0x80;

        private readonly ConcurrentQueue<tCanMsgStruct> Received = new ConcurrentQueue<tCanMsgStruct>();

        public struct tCanMsgStruct
        {
            public int m_dwID;
            public byte m_bFF;
            public byte m_bDLC;
            public byte[] m_bData;
        }

        public struct tUcanHardwareInfoEx
        {
            public int m_dwSerialNr;
            public int m_dwFwVersionEx;
            public byte m_UcanHandle;
            public byte m_bDeviceNr;
        }

        public struct tUcanChannelInfo
        {
        }

        public bool IsHardwareInitialized { get; private set; }
        public bool IsCan0Initialized { get; private set; }

        public static USBcanServer[] EnumerateHardware() => new[] { new USBcanServer() };

        /// <summary>
        /// Version 5.2.3, low byte first.
        /// </summary>
        public static int GetUserDllVersion() => 0x00030205;

        public byte InitHardware(int deviceNr)
        {
            if (deviceNr != 0)
                return USBCAN_ERR_ILLHW;
            IsHardwareInitialized = true;
            return USBCAN_SUCCESSFUL;
        }

        public byte InitCan(byte channel, short bt, int amr, int acr, int mode, byte outputControl, byte flags)
        {
            if (!IsHardwareInitialized)
                return USBCAN_ERR_ILLHANDLE;
            IsCan0Initialized = true;
            return USBCAN_SUCCESSFUL;
        }

        public byte GetHardwareInfo(ref tUcanHardwareInfoEx hardwareInfo, ref tUcanChannelInfo channel0Info, ref tUcanChannelInfo channel1Info)
        {
            // These are fixed values for the one simulated module, not read from hardware as the
            // real call does. They are given even before InitHardware, and both channel infos are
            // left untouched.
            hardwareInfo.m_dwSerialNr = 1000;
            hardwareInfo.m_dwFwVersionEx = 0x00030205;
            hardwareInfo.m_bDeviceNr = 0;
            hardwareInfo.m_UcanHandle = 1;
            return USBCAN_SUCCESSFUL;
        }

        public byte WriteCanMsg(byte channel, ref tCanMsgStruct[] messages, ref int countSent)
        {
            if (!IsCan0Initialized)
                return USBCAN_ERR_ILLHANDLE;
            foreach (var message in messages)
            {
                foreach (var reply in SimulatedCanBoard.Transmit(message.m_dwID, message.m_bData))
                    Received.Enqueue(new tCanMsgStruct { m_dwID = reply.Item1, m_bDLC = 8, m_bData = reply.Item2 });
            }
            countSent = messages.Length;
            return USBCAN_SUCCESSFUL;
        }

        public byte ReadCanMsg(ref byte channel, ref tCanMsgStruct[] messages, ref int countRead)
        {
            if (!IsCan0Initialized)
                return USBCAN_ERR_ILLHANDLE;
            if (!Received.TryDequeue(out var message))
            {
                Thread.Sleep(1);
                countRead = 0;
                return USBCAN_WARN_NODATA;
            }
            messages[0] = message;
            countRead = 1;
            return USBCAN_SUCCESSFUL;
        }

        public void Dispose()
        {
            IsHardwareInitialized = false;
            IsCan0Initialized = false;
        }
    }
}
