// Stands in for the winusbdotnet wrapper of the Windows WinUSB driver (not served here; WinUSB
// does not exist on this platform). The devices enumerated are the simulated Topas3 boards attached
// (SimulatedTopas3Board); without one a direct-USB Topas3 board is simply not found. Bulk writes go to
// the board, whose reply the next bulk read returns; the buffered interrupt pipe publishes the
// board's status packet every 50 ms. A program run attaches one with the serial number in the
// environment variable SIMULATED_TOPAS3_BOARD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace winusbdotnet
{
    public class WinUSBEnumeratedDevice
    {
        internal SimulatedTopas3Board Board { get; set; }
    }

    public enum WinUsbPipePolicy
    {
        PIPE_TRANSFER_TIMEOUT = 3,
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
        public IObservable<byte[]> PipeReadReceived { get; } = new Feed<byte[]>();

        public IObservable<Exception> PipeReadException { get; } = new Feed<Exception>();

        internal class Feed<T> : IObservable<T>
        {
            private readonly List<IObserver<T>> Observers = new List<IObserver<T>>();

            public IDisposable Subscribe(IObserver<T> observer)
            {
                lock (Observers)
                    Observers.Add(observer);
                return new Unsubscriber(() => { lock (Observers) Observers.Remove(observer); });
            }

            public void Publish(T value)
            {
                lock (Observers)
                    Observers.ToList().ForEach(d => d.OnNext(value));
            }
        }

        private class Unsubscriber : IDisposable
        {
            private readonly Action Action;

            public Unsubscriber(Action action)
            {
                Action = action;
            }

            public void Dispose() => Action();
        }
    }

    public class WinUSBDevice : IDisposable
    {
        private readonly SimulatedTopas3Board Board;
        private Timer StatusTimer;
        private byte[] Reply = new byte[0];

        public WinUSBDevice(WinUSBEnumeratedDevice device)
        {
            Board = device.Board ?? throw new NotSupportedException("WinUSB devices are not available on this platform.");
        }

        public static IEnumerable<WinUSBEnumeratedDevice> EnumerateDevices(Guid deviceInterfaceGuid)
        {
            var serial = Environment.GetEnvironmentVariable("SIMULATED_TOPAS3_BOARD");
            if (!string.IsNullOrEmpty(serial) && !SimulatedTopas3Board.Boards.Any(d => d.SerialNumber == serial))
                new SimulatedTopas3Board(serial).Attach();
            return SimulatedTopas3Board.Boards.Select(d => new WinUSBEnumeratedDevice { Board = d }).ToList();
        }

        public byte GetPipeId(byte endpoint) => endpoint;

        public void SetPipePolicy(byte pipeId, WinUsbPipePolicy policy, uint value)
        {
        }

        public BufferedPipeThread EnableBufferedRead(byte pipeId, int bufferCount, int packetLength)
        {
            var thread = new BufferedPipeThread();
            StatusTimer = new Timer(d => ((BufferedPipeThread.Feed<byte[]>)thread.PipeReadReceived).Publish(Board.StatusPacket()), null, 0, 50);
            return thread;
        }

        public void WritePipe(byte pipeId, byte[] data)
        {
            Reply = Board.Answer(data);
        }

        public byte[] ReadPipe(byte pipeId, int byteCount) => Reply;

        public void Dispose()
        {
            StatusTimer?.Dispose();
        }
    }
}
