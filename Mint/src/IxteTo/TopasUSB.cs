/*
 * Opens USB boards found under a fixed device interface GUID, keeps a decoded status snapshot from
 * their interrupt pipe, and sends request/response commands over the bulk pipes. Enumeration holds
 * a machine-wide named mutex, opens each candidate, reads its serial number and keeps only the
 * boards the caller's predicate accepts, disposing the rest. The constructor resolves the three
 * pipe IDs, sets bulk timeouts, starts buffered interrupt reads and blocks until the first status
 * packet arrives before it queries the serial. Each status packet is decoded into a BoardStatus,
 * stored in LastStatus and pushed to observers, while commands, including those issued through
 * Motors, share one lock so each write is paired with its own read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using winusbdotnet;
using EvmeVia.Hardware.Topas3Board;
using System.Collections.Concurrent;
using Serilog;

namespace IxteTo
{
    public class TopasUSB : IDisposable
    {
        /// <summary>
        /// Snapshot decoded from one interrupt packet; every field defaults to false or zero, so a
        /// rejected packet yields an all-default status with SystemStatusValid false.
        /// </summary>
        public struct BoardStatus
        {
            public bool SystemStatusValid;
            public bool ShutterOpened;
            public bool CoverOpened;
            public double Voltage_5;
            public double Voltage_24;
            public double Temperature;
            public bool DetectorsEnabled;
        }


        /// <summary>
        /// Results are opened later by the TopasUSB constructor, one by one, in
        /// EnumerateWithSerialsSingleInstance.
        /// </summary>
        private static IEnumerable<WinUSBEnumeratedDevice> Enumerate()
        {
            return WinUSBDevice.EnumerateDevices(new Guid("b14e250b-fbaf-473e-8580-3ea87b83f51d"));
        }

        public static IEnumerable<TopasUSB> EnumerateWithSerials(Func<string, bool> keepThese)
        {
            //this is ugly mutex hack to solve issue where race condition during startup can cause exception on device open
            //we are waiting for 6 seconds on mutex acquire because elsewhere in the code there are some 5 second delays used
            const string MutexName = "Topas4EnumBCFE1EEDD22F48DDA1795FEA5A0EC278A";
            // The mutex is named, so the wait serializes enumeration across processes as well as
            // across threads on this machine.
            using (var mutex = new Mutex(false, MutexName))
            {
                var hasHandle = false;
                try
                {
                    hasHandle = mutex.WaitOne(6000);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still grants ownership to this thread, so enumeration
                    // proceeds and the finally block must release it.
                    hasHandle = true;
                }
                if (!hasHandle)
                {
                    Log.Debug("Timeout waiting for mutex");
                    // A timeout yields an empty list rather than an exception, so callers see the
                    // same result as when no devices are attached.
                    return new List<TopasUSB>();
                }
                try
                {
                    // The helper returns a fully built list, so every device is opened and probed
                    // before the finally block releases the mutex.
                    return EnumerateWithSerialsSingleInstance(keepThese);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
        private static IEnumerable<TopasUSB> EnumerateWithSerialsSingleInstance(Func<string, bool> keepThese)
        {
            var candidates = Enumerate();
            var ret = new List<TopasUSB>();
#pragma warning disable CA1031
            foreach (var candidate in candidates)
            {
                try
                {
                    // Construction itself talks to the device: it waits for an interrupt packet
                    // and reads the serial, so its failures land in the outer catch and the
                    // candidate is skipped.
                    var topasUSB = new TopasUSB(candidate);
                    string serial = "00000";
                    try
                    {
                        // The board is queried again even though the constructor already stored
                        // SerialNumber; a failure here disposes the device and skips it.
                        serial = topasUSB.GetSerialNumber();
                    }
                    catch (Exception)
                    {
                        //this can fail if device was unplugged in between enumeration and initialization => ignore this device
                        topasUSB.Dispose();
                        continue;
                    }
                    // Accepted devices stay open and pass to the caller, who must dispose them;
                    // rejected ones are closed at once.
                    if (keepThese(serial))
                    {
                        ret.Add(topasUSB);
                    }
                    else
                    {
                        topasUSB.Dispose();
                    }
                }
                catch (Exception)
                {
                    //device (driver) already opened by other process, the exception (USB request timeout) happens during device initialization, 
                    //we just ignore it => that way we only find not opened devices
                }
            }
#pragma warning restore CA1031
            return ret;
        }

        public MotorHelper Motors { get; }
        private WinUSBDevice BaseDevice { get; }
        private Byte InterruptPipeId { get; }
        private Byte BulkInPipeId { get; }
        private Byte BulkOutPipeId { get; }

        /// <summary>
        /// Two separate locks: this one serializes packet handling on the interrupt read callback,
        /// BulkInOutLock pairs each bulk write with its read.
        /// </summary>
        object InterruptDataLock { get; } = new object();
        readonly object BulkInOutLock = new object();

        /// <summary>
        /// Stays false until the constructor has read the serial; until then each interrupt packet
        /// also signals FirstInterruptReceived.
        /// </summary>
        public bool HasStarted { get; private set; }

        public TopasUSB()
        {
        }

        public TopasUSB(WinUSBEnumeratedDevice dev)
        {
            BaseDevice = new WinUSBDevice(dev);

            try
            {
                InterruptPipeId = BaseDevice.GetPipeId((byte)EndpointType.Interrupt);
                BulkInPipeId = BaseDevice.GetPipeId((byte)EndpointType.BulkIn);
                BulkOutPipeId = BaseDevice.GetPipeId((byte)EndpointType.BulkOut);
            }
            catch (Exception)
            {
                throw;
            }

            // Motors issues its commands through SendCommand, so motor traffic shares
            // BulkInOutLock with every other command.
            Motors = new MotorHelper(SendCommand);

            // A 1000 ms transfer timeout on both bulk pipes bounds how long one SendCommand call
            // can block.
            BaseDevice.SetPipePolicy(BulkInPipeId, WinUsbPipePolicy.PIPE_TRANSFER_TIMEOUT, 1000);
            BaseDevice.SetPipePolicy(BulkOutPipeId, WinUsbPipePolicy.PIPE_TRANSFER_TIMEOUT, 1000);

            InterruptPipeThread = BaseDevice.EnableBufferedRead(InterruptPipeId, 16, InterruptPacketLength);
            // Packets arrive on the buffered reader's callback thread, not on the constructing
            // thread; the subscriptions are kept in StuffToDispose.
            StuffToDispose.Add(InterruptPipeThread.PipeReadReceived.Subscribe(NewDataCallbackExplicitData));
            StuffToDispose.Add(InterruptPipeThread.PipeReadException.Subscribe(InterruptPipeException));

            // Blocks the constructor up to 1000 ms for the first packet, which
            // NewDataCallbackExplicitData signals because HasStarted is still false.
            if (!FirstInterruptReceived.WaitOne(1000, true))
            {
                throw new TimeoutException("No data from interrupt pipe in 300 ms, connection failed.");
            }

            // The serial is read only after the interrupt stream is running; setting HasStarted
            // then stops further signalling of the event.
            SerialNumber = GetSerialNumber();
            HasStarted = true;
        }

        public void Close()
        {
            BaseDevice.Dispose();
        }

        ManualResetEvent FirstInterruptReceived { get; } = new ManualResetEvent(false);

        private int InterruptPacketLength => 16;

        public string SerialNumber { get; private set; }

        public BoardStatus LastStatus { get; private set; }

        private void NewDataCallbackExplicitData(byte[] data)
        {
            // The lock keeps LastStatus updates and observer notifications in packet arrival
            // order.
            lock (InterruptDataLock)
            {
                if (!HasStarted)
                {
                    FirstInterruptReceived.Set();
                }

                var msg = DecodeInterruptMessage(data.ToArray());
                LastStatus = msg;
                InterruptPipeMessageReceivedSub.OnNext(msg);
            }
        }

        private BoardStatus DecodeInterruptMessage(byte[] buffer)
        {
            // Wrong-length packets are logged and still published as a status with
            // SystemStatusValid false, replacing LastStatus.
            if (buffer.Length != InterruptPacketLength)
            {
                Log.Debug("Invalid interrupt packet received. Length: " + buffer.Length);
                return new BoardStatus
                {
                    SystemStatusValid = false
                };
            }

            var retValue = new BoardStatus();

            if ((buffer[0] & 0x10) == 0x10)
            {
                retValue.DetectorsEnabled = true;
            }


            // Byte 12 selects between two layouts: above 108, cover comes from bit 0x02 and
            // shutter from byte 11 being nonzero; otherwise shutter comes from bit 0x08 and
            // CoverOpened stays false.
            if (buffer[12] > 108)
            {
                if ((buffer[0] & 0x02) == 0x02)
                {
                    retValue.CoverOpened = true;
                }
                retValue.ShutterOpened = buffer[11] > 0;
            }
            else //fallback  (CV201)
            {
                if ((buffer[0] & 0x08) == 0x08)
                {
                    retValue.ShutterOpened = true;
                }
            }

            // Readings are big-endian 16-bit values scaled linearly; bytes 0x01 and 0x00 give 256,
            // so Voltage_5 is about 9.08.
            var val = (buffer[1] << 8) | buffer[2];
            retValue.Voltage_5 = val * 0.03548611;

            val = (buffer[3] << 8) | buffer[4];
            retValue.Voltage_24 = val * 0.3196;

            val = (buffer[5] << 8) | buffer[6];
            // Temperature subtracts an offset after scaling: a raw 500 gives (1642.2 - 776) /
            // 2.86, about 302.9.
            retValue.Temperature = ((val * 3.28445) - 776) / 2.86;

            // Validity depends only on byte 15 equalling 165; the other fields are filled either
            // way.
            if (buffer[15] == 165)
            {
                retValue.SystemStatusValid = true;
            }

            return retValue;
        }

        private int PipeResets = 0;
        /// <summary>
        /// Forwards the first three interrupt-pipe exceptions to InterruptPipeExceptionOccured
        /// subscribers; the counter is never lowered here, so later exceptions are dropped.
        /// </summary>
        private void InterruptPipeException(Exception ex)
        {
            if (PipeResets < 3)
            {
                PipeResets++;
                Log.Debug("exception in topasUsb interrupt pipe, reseting pipe");
                InterruptPipeExceptionOccuredSub.OnNext(ex);
            }
        }

        readonly List<IDisposable> StuffToDispose = new List<IDisposable>();
        readonly protected Subject<BoardStatus> InterruptPipeMessageReceivedSub = new Subject<BoardStatus>();
        protected readonly Subject<Exception> InterruptPipeExceptionOccuredSub = new Subject<Exception>();
        public IObservable<BoardStatus> InterruptPipeMessageReceived => InterruptPipeMessageReceivedSub.AsObservable();
        public IObservable<Exception> InterruptPipeExceptionOccured => InterruptPipeExceptionOccuredSub.AsObservable();

        private BufferedPipeThread InterruptPipeThread { get; }
        public string GetSerialNumber()
        {
            var result = SendCommand(TopasCommand.GetSerial);
            // Skips the first data byte and reads the next five as ASCII, which are bytes 3 to 7
            // of the 8-byte reply frame.
            return Encoding.ASCII.GetString(result.Data, 1, 5);
        }
 
 
        public void OpenShutter()
        {
            SendCommand(TopasCommand.OpenShutter);
        }

        public void CloseShutter()
        {
            SendCommand(TopasCommand.CloseShutter);
        }


        /// <summary>
        /// Sends one command frame and reads one 8-byte reply; write and read run under
        /// BulkInOutLock so concurrent callers cannot take each other's replies.
        /// </summary>
        private USBCommand SendCommand(TopasCommand command, params byte[] dataBytes)
        {
            var command1 = USBCommand.CreateWriteCommand((byte)command, dataBytes);
            var data = command1.ToUSBBuffer();
            byte[] response;
            lock (BulkInOutLock)
            {
                BaseDevice.WritePipe(BulkOutPipeId, data);
                response = BaseDevice.ReadPipe(BulkInPipeId, USBCommand.USBFrameSize);
            }

            // An empty reply is reported as a timeout; a reply of any size other than 8 bytes, or
            // with a prefix other than ReadCommandPrefixMagic, is a format error.
            if (response.Length == 0)
                throw new TimeoutException($@"No response received");

            if (response.Length == USBCommand.USBFrameSize)
            {
                if (response[0] == USBCommand.ReadCommandPrefixMagic)
                    return USBCommand.FromBuffer(response);
                throw new FormatException($@"wrong response prefix");
            }

            throw new FormatException($@"wrong response length: " + response.Length + @" bytes");
        }

        #region IDisposable Support
        /// <summary>
        /// Makes repeated Dispose calls no-ops; only the WinUSB device is released here.
        /// </summary>
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    BaseDevice.Dispose();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion


    }
}
