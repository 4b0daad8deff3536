/*
 * Wraps a USB-to-CAN adapter found through FTDI device enumeration and driven through a
 * serial-port wrapper, exposing it as a CAN supplier. GetAvailableDevices finds matching adapters
 * and briefly opens each port to read its serial number and firmware version. Connect by id
 * repeats that discovery and then connects by port name. Connect must come before any send or
 * read, because every later call addresses the port through PortName. A mutex keeps single sends
 * and request/response exchanges from overlapping, while broadcast reads poll the same port
 * without taking it.
 */
using EvmeVia.Abstractions;
using Titan;
using Titan.Handlers;
using CanProviders.Titan;
using FTD2XX_NET;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace CanProviders.src.Titan
{
    public class TitanUSBToCanWrapper : ICyvotraCanSupplier, IDisposable
    {
        /// <summary>
        /// Guards Dispose so that Disconnect and SerialPortWrapper.Dispose run only on the first
        /// call.
        /// </summary>
        private bool disposedValue;
        public FTDIHandler FTDIHandler { get; set; }
        public SerialPortWrapper SerialPortWrapper { get; set; }
        /// <summary>
        /// Held around each write in SendMessage and across the whole write-and-poll loop in
        /// SendMessageAndWaitForResponse; GetBroadcastMessage does not take it.
        /// </summary>
        private readonly Mutex Mutex = new Mutex();
        public string PortName { get; set; } = string.Empty;
        public ConcurrentQueue<TitanMsg> CANReceiveBroadcastQueue = new ConcurrentQueue<TitanMsg>();

        public TitanUSBToCanWrapper()
        {
            FTDIHandler = new FTDIHandler();
            SerialPortWrapper = new SerialPortWrapper();
        }
        /// <summary>
        /// Bounds the polling loop in SendMessageAndWaitForResponse. If it is left at its default
        /// of zero, the do-while body still runs once, so exactly one read is attempted.
        /// </summary>
        public TimeSpan Timeout { get; set; }
        public bool Connected { get; set; }

        /// <summary>
        /// Runs full discovery again, which opens and closes every matching port. The first device
        /// whose Id equals deviceId is connected; if none matches, the method returns false without
        /// touching the port.
        /// </summary>
        public bool Connect(int deviceId)
        {
            var devices = GetAvailableDevices();
            foreach (var device in devices)
            {
                if (device.Id == deviceId)
                {
                    return Connect(device.Canal);
                }
            }
            return false;
        }

        public bool Connect(string portName)
        {
            PortName = portName;
            Connected = true;
            return SerialPortWrapper.OpenSerialPort(PortName, TitanMode.Normal, "000", "000");
        }

        public bool Disconnect()
        {
            SerialPortWrapper.ClosePort(PortName, true);
            // The assignment expression evaluates to false, so this method always returns false.
            return Connected = false;
        }

        public List<CanDeviceInformation> GetAvailableDevices()
        {
            FTDI.FT_DEVICE_INFO_NODE[] ftd2XXdevices = FTDIHandler.GetDevices();
            List<CanDeviceInformation> titanDevices = new List<CanDeviceInformation>();
            foreach (var device in ftd2XXdevices)
            {
                // Entries without a serial number are skipped because the port lookup below is
                // keyed by serial number.
                if (device.SerialNumber.Length == 0)
                {
                    continue;
                }
                // ToUpper makes the description match case-insensitive.
                if (device.Description.ToUpper().Contains("USB TO CAN BUS ADAPTER"))
                {
                    var portName = FTDIHandler.GetPort(device.SerialNumber);
                    var serialNumber = SerialPortWrapper.GetSerialNumber(portName);
                    var firmwareVersion = SerialPortWrapper.GetVersion(portName);
                    // The port is closed after the queries so that it is not left open; Connect
                    // reopens it.
                    SerialPortWrapper.ClosePort(portName, true);
                    // Id and SerialNumber both hold the serial number read from the device, so
                    // Connect(int) matches against that value.
                    titanDevices.Add(new CanDeviceInformation
                    {
                        Vendor = "Titan",
                        Canal = portName,
                        Id = serialNumber,
                        SerialNumber = serialNumber,
                        FirmwareVersion = firmwareVersion
                    });
                }
            }
            return titanDevices;
        }

        public void SendMessage(int canId, byte[] data)
        {
            // Size is set to 8 whatever the length of data.
            TitanMsg TxMsg = new TitanMsg
            {
                Data = data,
                Id = (uint)canId,
                Size = 8
            };
            Mutex.WaitOne();
            try
            {
                var result = SerialPortWrapper.Write(TxMsg, PortName);
                if (!result)
                {
                    Trace.WriteLine($"TitanUsb2Can.SendMessage CAN_Write retuned {result}");
                }
            }
            finally
            {
                Mutex.ReleaseMutex();
            }
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int canId, byte[] data)
        {
            Trace.WriteLine($"Sending message to can ID: {canId} ");
            int ReturnValue;
            DateTime start;
            TitanMsg TxMsg= new TitanMsg();
            TitanMsg[] RxMsg = new TitanMsg[1];
            TxMsg.Data = data;
            TxMsg.Id = (uint)canId;
            TxMsg.Size = 8;
            // The mutex is held from the write until a reply or the timeout, so SendMessage calls
            // cannot interleave with this exchange. The finally block releases it on every path.
            Mutex.WaitOne();
            try
            {
                SerialPortWrapper.Write(TxMsg, PortName);
                start = DateTime.Now;
                do
                {
                    ReturnValue = SerialPortWrapper.Read(PortName, ref RxMsg);
                    // A reply counts only when one message was read and its first three data bytes
                    // equal the request's, which needs both arrays to hold at least three bytes. A
                    // match whose Id has low three bits of zero is ignored and polling continues:
                    // Id 0x101 & 0x7 = 1 is accepted, while 0x100 is not.
                    if (ReturnValue == 1 && RxMsg[0].Data[0] == data[0] && RxMsg[0].Data[1] == data[1] && RxMsg[0].Data[2] == data[2])
                    {
                        if ((RxMsg[0].Id & 0x7) != 0)
                        {
                            return new Tuple<bool, byte, byte[]>(true, RxMsg[0].Data[0], RxMsg[0].Data);
                        }
                    }
                    else
                    {
                        // Also reached when a read succeeded but its first bytes did not match the
                        // request.
                        Trace.WriteLine($"TitanUsb2Can.SendMessageAndWaitForReponse CAN_Read returned {ReturnValue}");
                    }
                } while (DateTime.Now - start < Timeout);
            }
            finally
            {
                Mutex.ReleaseMutex();
            }

            // On timeout, the original request data comes back with status false and code 0xff.
            return new Tuple<bool, byte, byte[]>(false, 0xff, data);
        }

        /// <summary>
        /// Polls until a message passes the filter, or until the timeout measured in UTC runs out.
        /// A null filter accepts the first message read. On timeout it returns false, id 0 and
        /// eight zero bytes.
        /// </summary>
        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            TitanMsg[] RxMsg = new TitanMsg[1];
            DateTime start = DateTime.UtcNow;
            do
            {
                var result = SerialPortWrapper.Read(PortName, ref RxMsg);
                if (result > 0 && (filter == null || filter((int)RxMsg[0].Id, RxMsg[0].Data)))
                {
                    return new Tuple<bool, int, byte[]>(true, (int)RxMsg[0].Id, RxMsg[0].Data);
                }
            } while (DateTime.UtcNow - start < timeout);
            Trace.WriteLine("CAN broadcast message receive timeout");
            return new Tuple<bool, int, byte[]>(false, 0, new byte[8]);

        }

        /// <summary>
        /// The disposing flag is not consulted; both calls run whichever value is passed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Disconnect();
                SerialPortWrapper.Dispose();
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

}
