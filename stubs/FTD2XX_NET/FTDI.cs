// Stands in for FTDI's managed D2XX wrapper FTD2XX_NET (over the native ftd2xx library), not served
// here. The attached chips are the ones listed in FTDI.AttachedDevices. A chip put in MPSSE mode
// (SetBitMode(_, 0x02)) runs the MPSSE commands written to it: 0x80 sets the low GPIO byte, whose
// bit 3 is the SPI chip select; 0x11 clocks bytes out; 0x86, 0x97, 0x8D, 0x8A and other commands
// only set clocking. The bytes clocked out while chip select is low form one SPI frame, which the
// chip's SPI peripheral (a register board) takes when chip select rises: frame {reg_h, reg_l, dir,
// crc, d3, d2, d1, d0} with dir 0 stores the 32-bit value in SpiRegisters[reg].
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>
        /// An FTDI chip on the USB bus, with what sits behind it: a virtual COM port name and an
        /// SPI register board.
        /// </summary>
        public class SimulatedDevice
        {
            public uint LocId { get; set; }
            public string SerialNumber { get; set; } = "";
            public string Description { get; set; } = "";
            public string ComPort { get; set; } = "";
            public Dictionary<int, uint> SpiRegisters { get; } = new Dictionary<int, uint>();
        }

        public static List<SimulatedDevice> AttachedDevices { get; } = new List<SimulatedDevice>();

        private SimulatedDevice Device;
        private byte BitMode;
        private bool ChipSelectLow;
        private readonly List<byte> Frame = new List<byte>();

        public bool IsOpen => Device != null;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)AttachedDevices.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int i = 0; i < devicelist.Length && i < AttachedDevices.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { LocId = AttachedDevices[i].LocId, SerialNumber = AttachedDevices[i].SerialNumber, Description = AttachedDevices[i].Description };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber) => Open(AttachedDevices.FirstOrDefault(d => d.SerialNumber == serialnumber));

        public FT_STATUS OpenByDescription(string description) => Open(AttachedDevices.FirstOrDefault(d => d.Description == description));

        private FT_STATUS Open(SimulatedDevice device)
        {
            Device = device;
            BitMode = 0;
            return device == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            var status = IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
            Device = null;
            return status;
        }

        public FT_STATUS ResetDevice() => IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;

        public FT_STATUS ResetPort() => ResetDevice();

        public FT_STATUS CyclePort() => ResetDevice();

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = Device?.ComPort ?? "";
            return ResetDevice();
        }

        public FT_STATUS SetBitMode(byte ucMask, byte ucBitMode)
        {
            BitMode = ucBitMode;
            return ResetDevice();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (!IsOpen)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            for (int i = 0; BitMode == 0x02 && i < numBytesToWrite;)
            {
                switch (dataBuffer[i])
                {
                    case 0x80:
                        var wasLow = ChipSelectLow;
                        ChipSelectLow = (dataBuffer[i + 1] & 0x08) == 0;
                        if (wasLow && !ChipSelectLow)
                            EndSpiFrame();
                        i += 3;
                        break;
                    case 0x11:
                        var count = dataBuffer[i + 1] + (dataBuffer[i + 2] << 8) + 1;
                        if (ChipSelectLow)
                            Frame.AddRange(dataBuffer.Skip(i + 3).Take(count));
                        i += 3 + count;
                        break;
                    case 0x86:
                        i += 3;
                        break;
                    default:
                        i += 1;
                        break;
                }
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        private void EndSpiFrame()
        {
            var frame = Frame.ToArray();
            Frame.Clear();
            if (frame.Length == 8 && frame[2] == 0)
                Device.SpiRegisters[frame[0] << 8 | frame[1]] = (uint)(frame[4] << 24 | frame[5] << 16 | frame[6] << 8 | frame[7]);
        }
    }
}
