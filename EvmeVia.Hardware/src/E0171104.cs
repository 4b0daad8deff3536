/*
 * Drives a board through an FTDI chip by writing fixed-size register frames. Initialize enumerates
 * FTDI devices, opens one whose description equals TargetDescription, sets Connected and runs
 * SetupMpsse. The public setters write to myFtdiDevice directly through SendCommand, so they need
 * that open device. Each setter picks a register from E0171104Registers and a 32-bit value: a 0/1
 * flag, a raw mask, or a delay converted to 5 ns ticks. The SendCommand overloads then split the
 * register and the value into the bytes of one frame.
 */
using EvmeVia.Abstractions;
using FTD2XX_NET;
using System.Threading;
using System;

namespace EvmeVia.Hardware {
    public class E0171104 : IDisposable {
        public const string TargetDescription = "E0171104";
        /// <summary>
        /// Tick length used by NanosecondsToTicks: at 5 ns per tick, 1000 ns is 200 ticks.
        /// </summary>
        public const double NanosecondsPerTick = 5;

        /// <summary>
        /// Each value packs a two-byte register address that is sent as two separate frame bytes.
        /// For example, DelAdc 0x0101 goes out as 0x01 then 0x01, and EnOutputs 0x0A00 goes out as
        /// 0x0A then 0x00.
        /// </summary>
        public enum E0171104Registers : uint {
            DelDisco = 0x0001U,
            EnAdc = 0x0100U,
            DelAdc = 0x0101U,
            EnHarpia = 0x0200U,
            DelHarpia = 0x0201U,
            EnPharos = 0x0300U,
            DelPharos = 0x0301U,
            EnStopwatchArm = 0x0400U,
            DelStopwatchArm = 0x0401U,
            EnStopwatchStart = 0x0500U,
            DelStopwatchStart = 0x0501U,
            EnShutter = 0x0600U,
            EnOutputs = 0x0A00U
        }

        FTDI myFtdiDevice;
        ILogger myLogger;

        public bool Connected { get; set; }

        public E0171104(ILogger logger) {
            myLogger = logger;
            // Having a device object here means Dispose can query IsOpen even when Initialize
            // never ran.
            myFtdiDevice = new FTDI();
        }

        /// <summary>
        /// Logs every device found, then tries each one whose description matches exactly. A
        /// failing OpenByDescription moves on to the next candidate. If nothing opens, Connected is
        /// left as it was and no exception is raised. Only a failing device count throws
        /// E0171104Exception.
        /// </summary>
        public void Initialize() {
            uint numberOfDevices = 0;

            myFtdiDevice = new FTDI();

            if (myFtdiDevice.GetNumberOfDevices(ref numberOfDevices) != FTDI.FT_STATUS.FT_OK) {
                throw new E0171104Exception("Error while getting number of FTDI devices");
            }

            // The array is sized from the count just read, so GetDeviceList has one node per
            // device to fill.
            FTDI.FT_DEVICE_INFO_NODE[] devices = new FTDI.FT_DEVICE_INFO_NODE[numberOfDevices];
            myFtdiDevice.GetDeviceList(devices);
            myLogger.LogEvent($"E0171104: Found {numberOfDevices} devices:");
            foreach (var device in devices) {
                myLogger.LogEvent($"E0171104: [{device.LocId}] {device.SerialNumber} {device.Description}");
            }
            for (int i = 0; i < numberOfDevices; i++) {
                int descLength = devices[i].Description.Length;
                string deviceDescription = devices[i].Description.Substring(0, descLength);

                if (deviceDescription != TargetDescription) continue;
                if (FTDI.FT_STATUS.FT_OK != myFtdiDevice.OpenByDescription(devices[i].Description)) continue;

                myLogger.LogEvent($"E0171104: Connected to {deviceDescription}");
                Connected = true;

                // Setup runs only after a successful open, because it resets and reconfigures the
                // opened handle.
                SetupMpsse();
            }
        }

        public void SetDelayDisco(double delayInNanoseconds) {
            // Math.Abs turns a negative delay into its magnitude, and the integer conversion
            // truncates. For example, -12.7 ns becomes 12.7 / 5 = 2.54, which is sent as 2 ticks.
            SendCommand(E0171104Registers.DelDisco, 0x00, 0x00, (uint)NanosecondsToTicks(Math.Abs(delayInNanoseconds)));
        }

        public void SetDelayHarpia(double delayInNanoseconds) {
            SendCommand(E0171104Registers.DelHarpia, 0x00, 0x00, (uint)NanosecondsToTicks(Math.Abs(delayInNanoseconds)));
        }

        public void EnableAdc() {
            SendCommand(E0171104Registers.EnAdc, 0x00, 0x00, 0x01);
        }

        public void DisableAdc() {
            SendCommand(E0171104Registers.EnAdc, 0x00, 0x00, 0x00);
        }

        public void SetDelayAdc(double delayInNanoseconds) {
            SendCommand(E0171104Registers.DelAdc, 0x00, 0x00, (uint)NanosecondsToTicks(Math.Abs(delayInNanoseconds)));
        }

        public void EnablePharos() {
            SendCommand(E0171104Registers.EnPharos, 0x00, 0x00, 0x01);
        }

        public void DisablePharos() {
            SendCommand(E0171104Registers.EnPharos, 0x00, 0x00, 0x00);
        }

        public void SetDelayPharos(double delayInNanoseconds) {
            SendCommand(E0171104Registers.DelPharos, 0x00, 0x00, (uint)NanosecondsToTicks(Math.Abs(delayInNanoseconds)));
        }

        public void EnableStopwatchStart() {
            SendCommand(E0171104Registers.EnStopwatchStart, 0x00, 0x00, 0x01);
        }

        public void DisableStopwatchStart() {
            SendCommand(E0171104Registers.EnStopwatchStart, 0x00, 0x00, 0x00);
        }

        public void SetDelayStopwatchStart(double delayInNanoseconds) {
            SendCommand(E0171104Registers.DelStopwatchStart, 0x00, 0x00, (uint)NanosecondsToTicks(Math.Abs(delayInNanoseconds)));
        }

        /// <summary>
        /// The mask is sent as the 32-bit value of EnOutputs with no tick conversion.
        /// </summary>
        public void SetOutputs(uint mask) {
            SendCommand(E0171104Registers.EnOutputs, 0x00, 0x00, mask);
        }

        public void OpenShutter() {
            SendCommand(E0171104Registers.EnShutter, 0x00, 0x00, 0x01);
        }

        public void CloseShutter() {
            SendCommand(E0171104Registers.EnShutter, 0x00, 0x00, 0x00);
        }

        private double TicksToNanoseconds(int ticks) {
            return NanosecondsPerTick * ticks;
        }

        /// <summary>
        /// Truncates toward zero rather than rounding, so 9.9 ns gives 1 tick and 4.9 ns gives 0.
        /// </summary>
        private int NanosecondsToTicks(double timeInNanoseconds) {
            return (int)(timeInNanoseconds / NanosecondsPerTick);
        }

        /// <summary>
        /// Resets the device, changes the bit mode twice and waits 50 ms before writing the fixed
        /// configuration bytes. The byte count that Write reports is logged so that a short write
        /// is visible.
        /// </summary>
        private void SetupMpsse() {
            myFtdiDevice.ResetDevice();
            myFtdiDevice.ResetDevice();
            myFtdiDevice.SetBitMode(0, 0);
            myFtdiDevice.SetBitMode(0, 0x02);
            Thread.Sleep(50);

            byte[] mpsseCommand = { 0x86, 0x05, 0x00, 0x97, 0x8D, 0x80, 0x08, 0x0B };
            uint writtenBytes = 0;

            myFtdiDevice.Write(mpsseCommand, mpsseCommand.Length, ref writtenBytes);
            myLogger.LogEvent($"E0171104: bytes written: {writtenBytes}");
        }

        /// <summary>
        /// Splits the value low byte first. For example, 0x12345678 becomes data {0x78, 0x56, 0x34,
        /// 0x12}, which the frame builder then sends as 0x12 0x34 0x56 0x78, most significant byte
        /// first.
        /// </summary>
        private uint SendCommand(E0171104Registers register, byte dir, byte crc, uint dataInteger) {
            byte[] data = new byte[] {
                (byte)((dataInteger & 0x000000FF) >> 0),
                (byte)((dataInteger & 0x0000FF00) >> 8),
                (byte)((dataInteger & 0x00FF0000) >> 16),
                (byte)((dataInteger & 0xFF000000) >> 24)
            };

            return SendCommand(register, dir, crc, data);
        }

        private uint SendCommand(E0171104Registers register, byte dir, byte crc, byte[] data) {
            // Shifting right by 8 gives the high address byte, and masking with 0xFF gives the low
            // one.
            return SendCommand((byte)((uint)register >> 8), (byte)((uint)register & 0xFFU), dir, crc, data);
        }

        /// <summary>
        /// Builds one 15-byte buffer so that the chip-select bytes and the eight payload bytes go
        /// out in a single Write, in this order. data must hold at least 4 bytes. The return value
        /// is the count Write reported, not any reply from the board.
        /// </summary>
        private uint SendCommand(byte reg_h, byte reg_l, byte dir, byte crc, byte[] data) {
            uint writtenBytes = 0;

            byte[] mpsseCommand = {
                0x80, 0x00, 0x0B,   // Set CS low
                0x11, 0x07, 0x00,   // Write 8 bytes
                reg_h,              // Register transfer MSB
                reg_l,              // Register transfer LSB
                dir,                // Direction
                crc,                // CRC checksum
                data[3],            // data MSB
                data[2],
                data[1],
                data[0],            // data LSB
                0x80, 0x08, 0x0B    // Set CS high
            };

            myFtdiDevice.Write(mpsseCommand, mpsseCommand.Length, ref writtenBytes);

            return writtenBytes;
        }

        /// <summary>
        /// Closes only a device that is open; Connected is left unchanged.
        /// </summary>
        public void Dispose() {
            if (!myFtdiDevice.IsOpen) {
                return;
            }
            myFtdiDevice.Close();
        }
    }
}
