/*
 * Adapts an Ethernet motor board to the CAN supplier interface. GetAvailableDevices numbers the
 * boards it finds, and Connect opens one by that number or reuses a board given to the
 * constructor. Each send takes a mutex and passes the eight data bytes as two decimal words. The
 * board's text reply is then parsed back into a success flag and eight bytes. Broadcast reception
 * is not supported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CanProviders.EthMotorBoard.Helpers;
using CanProviders.EthMotorBoard.Models;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;

namespace CanProviders.EthMotorBoardSupplier
{
    public class EthMotorBoardSupplier : ICyvotraCanSupplier, IDisposable
    {
        private List<CanDeviceInformation> _devices;
        private TimeSpan _timeout;
        private EvmeVia.Hardware.EthMotorBoard EthMotorBoard { get; set; }
        public bool Connected { get; private set; }
        private bool Disposed { get; set; }

        /// <summary>
        /// The value is always stored, but it reaches the board's CAN timeout and the TCP and UDP
        /// read and write timeouts only while a board is connected. It is sent in whole
        /// milliseconds, so 1.5 s becomes 1500 and any sub-millisecond part is dropped.
        /// </summary>
        public TimeSpan Timeout
        {
            get => _timeout;
            set
            {
                _timeout = value;
                if (EthMotorBoard?.IsConnected ?? false)
                {
                    EthMotorBoard.SetCanTimeout((int)(value.TotalSeconds * 1000));
                    EthMotorBoard.TcpClient.ReadTimeout = (int)(value.TotalSeconds * 1000);
                    EthMotorBoard.TcpClient.WriteTimeout = (int)(value.TotalSeconds * 1000);
                    EthMotorBoard.UdpClient.ReadTimeout = (int)(value.TotalSeconds * 1000);
                    EthMotorBoard.UdpClient.WriteTimeout = (int)(value.TotalSeconds * 1000);
                }
            }
        }

        public EthMotorBoardSupplier() { }

        public EthMotorBoardSupplier(EvmeVia.Hardware.EthMotorBoard ethMotorBoard)
        {
            EthMotorBoard = ethMotorBoard;
        }

        /// <summary>
        /// Keeps each transmit-and-parse exchange whole, so callers on different threads cannot
        /// interleave a request with another caller's reply.
        /// </summary>
        readonly Mutex _communicationMutex = new Mutex();

        /// <summary>
        /// Once a board object exists, deviceId is ignored: a dropped board is reloaded from its
        /// own IP address. Otherwise deviceId must be one of the ids from the last
        /// GetAvailableDevices call, since that call is what fills _devices.
        /// </summary>
        public bool Connect(int deviceId)
        {
            if (EthMotorBoard != null)
            {
                // reconnect
                if (!EthMotorBoard.IsConnected)
                    EthMotorBoard = EvmeVia.Hardware.EthMotorBoard.LoadDevice(EthMotorBoard.IpAddress);
                return Connected = EthMotorBoard.IsConnected;
            }

            // A deviceId that is not in the list yields null here, and Connect returns false after
            // logging.
            var device  = _devices.FirstOrDefault(x => x.Id.Equals(deviceId));
            if (device == null)
            {
                Trace.WriteLine("Could not find a device");
                return false;
            }
            EthMotorBoard = EvmeVia.Hardware.EthMotorBoard.LoadDevice(device.Address);
            return Connected = EthMotorBoard.IsConnected;
        }

        public bool Disconnect()
        {
            return true;
        }

        /// <summary>
        /// Ids are assigned 0, 1, 2… in the order the boards are enumerated. The list is kept in
        /// _devices, so a later call renumbers the boards and replaces that list.
        /// </summary>
        public List<CanDeviceInformation> GetAvailableDevices()
        {
            var devices = EvmeVia.Hardware.EthMotorBoard.Devices;
            var result = new List<CanDeviceInformation>();
            var id = 0;
            foreach (var device in devices)
            {
                result.Add(new CanDeviceInformation { Id = id, Address = device.Address });
                id++;
            }
            _devices = result;
            return result;
        }

        public Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter)
        {
            Trace.WriteLine("CAN broadcast is not supported");
            // Always reports failure, with id 0 and a one-byte array, whatever timeout or filter
            // is given.
            return new Tuple<bool, int, byte[]>(false,0,new byte[1]);
        }

        public void SendMessage(int baseId, byte[] data)
        {
            // The reply is read and parsed but discarded, so this call still waits on the mutex
            // and on the board.
            SendMessageAndWaitForResponse(baseId, data);
        }

        public Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int baseId, byte[] data)
        {
            var acquired = false;
            try
            {
                // Waits until the mutex is acquired before the transmit runs; only an acquired
                // mutex is released.
                acquired = _communicationMutex.WaitOne();
                // Trailing CR and LF are stripped so that the last field parses as a number in
                // CheckCanResponse.
                var response = EthMotorBoard.CanTransmit(baseId, BytesServices.BytesArrayToTwoWordsString(data)).TrimEnd('\r', '\n');
                var canResponse = CheckCanResponse(response);
                return new Tuple<bool, byte, byte[]>(canResponse.Success, canResponse.DataByte, canResponse.Data);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EthMotorBoard Exception: " + ex);
                // Any exception, including a board that is not connected, becomes a failure result
                // carrying eight zero bytes.
                return new Tuple<bool, byte, byte[]>(false, 0, new byte[8]);
            }
            finally
            {
                if (acquired)
                    _communicationMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// A reply counts as good only if it contains no "ERR" and has exactly three
        /// space-separated fields: an int, then two uints. For example, "8 258 255" gives Data 00
        /// 00 01 02 00 00 00 FF, with DataByte left at 0.
        /// </summary>
        private CanResponse CheckCanResponse(string response)
        {
            if (response.Contains("ERR")) return new CanResponse { Success = false };

            var responseArray = response.Split(' ');

            if(responseArray.Length != 3) return new CanResponse { Success = false };
                
            var result = new CanResponse { Success = true };

            if (!int.TryParse(responseArray[0], out var dataLength)) return new CanResponse { Success = false };
            if (!uint.TryParse(responseArray[1], out var word1) || !uint.TryParse(responseArray[2], out var word2)) return new CanResponse { Success = false };


            result.Data = BytesServices.TwoWordsToBytesArray(word1, word2);
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The Disposed flag makes repeated calls no-ops. Disconnect runs only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            if (disposing)
            {
                Disconnect();
            }

            Disposed = true;
        }
    }
}
