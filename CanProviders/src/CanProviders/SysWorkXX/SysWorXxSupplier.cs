/*
 * Exposes SysWorXX USB-CAN modules through the CAN supplier interface. GetAvailableDevices
 * disposes the servers from any earlier call, re-enumerates the hardware and numbers each module
 * from 0. Connect chooses one of those modules as the current server, which every later send and
 * broadcast wait then uses. Actual framing is done by the communication handler, which receives
 * the shared mutex and Timeout on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CanProviders.src.CanProviders.SysWorkXX.Models;
using EvmeVia.Abstractions;
using SysWorkXX.Handlers;
using UcanDotNET;

namespace CanProviders.SysWorkXX
{
    public class SysWorXxSupplier : ICyvotraCanSupplier, IDisposable
    {
        public bool Connected { get; private set; }
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Rebuilt on every GetAvailableDevices call, and its ids match the ids returned to the
        /// caller.
        /// </summary>
        private readonly List<Device> Devices = new List<Device>();
        private readonly ConnectionHandler ConnectionHandler = new ConnectionHandler();
        private readonly CommunicationHandler CommunicationHandler = new CommunicationHandler();

        /// <summary>
        /// Handed to the communication handler on every send, so sends through this supplier run
        /// one at a time.
        /// </summary>
        protected Mutex CommunicationMutex = new Mutex();

        /// <summary>
        /// Stays null until Connect runs, and is switched even when the chosen device was already
        /// connected.
        /// </summary>
        private USBcanServer CurrentUsbCanServer = null;

        /// <summary>
        /// deviceId must be an id from the latest GetAvailableDevices call. That index is also
        /// passed to the hardware init as the device id.
        /// </summary>
        public bool Connect(int deviceId)
        {
            var device = Devices.Where(x => x.DeviceId.Equals(deviceId)).FirstOrDefault();
            CurrentUsbCanServer = device.UsbCanServer;

            if (device.IsConnected)
            {
                Trace.WriteLine(string.Format("Already connected"));
                Connected = true;
                return true;
            }
            if (ConnectionHandler.ConnectToDevice(deviceId, CurrentUsbCanServer))
            {
                device.IsConnected = true;
                Connected = true;
                return true;
            }
            Connected = false;
            return false;
        }

        /// <summary>
        /// Marks every device disconnected and always returns true. A server is disposed only when
        /// both its hardware and CAN channel 0 report initialised.
        /// </summary>
        public bool Disconnect()
        {
            Connected = false;
            foreach (var device in Devices)
            {
                device.IsConnected = false;
                if (device.UsbCanServer.IsHardwareInitialized && device.UsbCanServer.IsCan0Initialized)
                {
                    device.UsbCanServer.Dispose();
                }
                Trace.WriteLine(string.Format("Disconnected from Can Bus server"));
            }

            return true;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Existing servers are disposed before re-enumeration, so Device objects and ids from an
        /// earlier call no longer apply.
        /// </summary>
        public List<CanDeviceInformation> GetAvailableDevices()
        {
            foreach (var device in Devices)
            {
                device.UsbCanServer.Dispose();
            }

            Devices.Clear();

            USBcanServer[] servers = USBcanServer.EnumerateHardware();

            var canDeviceInformation = new List<CanDeviceInformation>();

            // With no hardware found, the device list is empty, and so is the returned list.
            if (servers is null)
                return canDeviceInformation;

            int id = 0;
            foreach (var server in servers)
            {
                USBcanServer.tUcanHardwareInfoEx hardwareInfoEx = new USBcanServer.tUcanHardwareInfoEx();
                USBcanServer.tUcanChannelInfo channelInfo1 = new USBcanServer.tUcanChannelInfo();
                USBcanServer.tUcanChannelInfo channelInfo2 = new USBcanServer.tUcanChannelInfo();

                server.GetHardwareInfo(ref hardwareInfoEx, ref channelInfo1, ref channelInfo2);

                canDeviceInformation.Add(new CanDeviceInformation()
                {
                    Id = id,
                    FirmwareVersion = hardwareInfoEx.m_dwFwVersionEx.ToString(),
                    SerialNumber = hardwareInfoEx.m_dwSerialNr,
                    Vendor = "SysWorXX"
                });

                Devices.Add(new Device()
                {
                    DeviceId = id,
                    SerialNumber = hardwareInfoEx.m_dwSerialNr.ToString(),
                    UsbCanServer = server
                });

                id++;
            }
            return canDeviceInformation;
        }

        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            var broadcast = CommunicationHandler.GetBroadcastMessage(timeout, filter, CurrentUsbCanServer);
            return broadcast;
        }

        public void SendMessage(int baseId, byte[] data)
        {
            // A failed send is not logged here; only success writes a trace line.
            if (CommunicationHandler.SendMessage(baseId, data, CommunicationMutex, CurrentUsbCanServer))
            {
                Trace.WriteLine(string.Format("Message sent successfully"));
            }
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int baseId, byte[] data)
        {
            // Timeout is copied on every call, so a change takes effect on the next exchange.
            CommunicationHandler.Timeout = Timeout;
            var result = CommunicationHandler.SendMessageAndWaitForReponse(CommunicationMutex, CurrentUsbCanServer, data, baseId);
            return result;
        }
    }
}
