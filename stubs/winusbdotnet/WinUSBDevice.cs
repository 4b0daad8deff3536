// Stands in for the winusbdotnet wrapper of the Windows WinUSB driver (not served here; WinUSB
// does not exist on this platform). No device is ever enumerated, so a direct-USB Topas3 board is
// simply not found; the device members throw if reached without one.
using System;
using System.Collections.Generic;

namespace winusbdotnet
{
    public class WinUSBEnumeratedDevice
    {
    }

    public enum WinUsbPipePolicy
    {
        SHORT_PACKET_TERMINATE = 1,
        AUTO_CLEAR_STALL = 2,
        PIPE_TRANSFER_TIMEOUT = 3,
        IGNORE_SHORT_PACKETS = 4,
        ALLOW_PARTIAL_READS = 5,
        AUTO_FLUSH = 6,
        RAW_IO = 7,
    }

    /// <summary>
    /// The endpoints of the board's USB interface, as cast to pipe ids by the product.
    /// </summary>
    public enum EndpointType : byte
    {
        BulkOut,
        BulkIn,
        Interrupt,
    }

    /// <summary>
    /// A reading thread on one pipe, publishing every packet read and every read failure.
    /// </summary>
    public class BufferedPipeThread
    {
        public IObservable<byte[]> PipeReadReceived { get; }

        public IObservable<Exception> PipeReadException { get; }
    }

    public class WinUSBDevice : IDisposable
    {
        public WinUSBDevice(WinUSBEnumeratedDevice device)
        {
            throw new NotSupportedException("WinUSB devices are not available on this platform.");
        }

        public static IEnumerable<WinUSBEnumeratedDevice> EnumerateDevices(Guid deviceInterfaceGuid)
        {
            return new WinUSBEnumeratedDevice[0];
        }

        public byte GetPipeId(byte endpoint) => throw new NotSupportedException();

        public void SetPipePolicy(byte pipeId, WinUsbPipePolicy policy, uint value) => throw new NotSupportedException();

        public BufferedPipeThread EnableBufferedRead(byte pipeId, int bufferCount, int packetLength) => throw new NotSupportedException();

        public void WritePipe(byte pipeId, byte[] data) => throw new NotSupportedException();

        public byte[] ReadPipe(byte pipeId, int byteCount) => throw new NotSupportedException();

        public void Dispose()
        {
        }
    }
}
