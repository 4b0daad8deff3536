/*
 * Sends one text command per call to a board as a UDP datagram and waits for a reply datagram from
 * the same address, returning it in a MessageResult. A single UdpClient is kept for the instance's
 * lifetime, and a mutex serializes calls. Before each send, PrepareClient sets the receive timeout
 * from the command. On retries it also discards datagrams left over from earlier attempts.
 * SendAndReceiveWithRetries drives the attempts with rising retry indexes.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Mint.Hardware.EthMotorBoardV0
{
    public class UdpDeviceClient<TError> : IDeviceClient<TError>
    where TError : Enum
    {
        public UdpDeviceClient(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
            Target = new IPEndPoint(ipAddress, port);
            Client = new UdpClient();

            PacketRateCalculator = new Utils.EventRateCalculator
            {
                CalculationRange = TimeSpan.FromSeconds(3),
                OnNewRate = DumpRate,
            };
        }
        /// <summary>
        /// Binds to the given local address with an OS-chosen port, which fixes the interface the
        /// datagrams leave from. The other constructor leaves the socket to be bound on its first
        /// send.
        /// </summary>
        public UdpDeviceClient(IPAddress localAddress, IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
            Target = new IPEndPoint(ipAddress, port);
            Client = new UdpClient(new IPEndPoint(localAddress,0));

            PacketRateCalculator = new Utils.EventRateCalculator
            {
                CalculationRange = TimeSpan.FromSeconds(3),
                OnNewRate = DumpRate,
            };
        }

        /// <summary>
        /// Leaves Client, Target and PacketRateCalculator null and IpAddress as IPAddress.None.
        /// </summary>
        public UdpDeviceClient()
        {
        }


        private IPEndPoint Target { get; }
        public int ReadTimeout { get; set; } = 300;
        public int CanReadTimeout { get; set; } = 1200;
        public int I2CReadTimeout { get; set; } = 400;
        public int WriteTimeout { get; set; } = 300;
        public int Port { get; } = 80;
        public IPAddress IpAddress { get; } = IPAddress.None;

        UdpClient Client;
        Mutex _Mut { get; } = new Mutex();

        Utils.EventRateCalculator PacketRateCalculator { get; }

        private void DumpRate(double rate)
        {
        }
        /// <summary>
        /// Makes up to retries attempts, numbered from 0, and returns the first success or else the
        /// last failure. A retries value below 1 throws.
        /// </summary>
        public MessageResult<TError> SendAndReceiveWithRetries(string message, int retries)
        {
            if (retries < 1)
            {
                throw new ArgumentOutOfRangeException("min retry count == 1");
            }
            MessageResult<TError> result = null;
            for (int i = 0; i < retries; i++)
            {
                result = SendAndReceive(message, i);
                if (result.IsSuccess)
                {
                    return result;
                }
            }
            return result;
        }

        public MessageResult<TError> SendAndReceive(string message, int retryIndex = 0)
        {
            if (retryIndex < 0)
            {
                retryIndex = 0;
            }

            // Waits up to 30 seconds for another call on this instance to finish; on timeout
            // nothing is sent.
            if (!_Mut.WaitOne(30000))
            {
                Trace.WriteLine("UDPDeviceClient failed to acquire mutex.");

                return new MessageResult<TError>
                {
                    UTCTimeStamp = DateTime.UtcNow,
                    Duration = 30.0,
                    ErroredTargetIP = IpAddress.ToString(),
                    Exception = new TimeoutException("Timed out while waiting for mutex."),
                    ErroredMessage = message,
                    IsSuccess = false,
                };
            }

            message += "\r\n";
            Byte[] sendBuffer = Encoding.ASCII.GetBytes(message);


            MessageResult<TError> result = new MessageResult<TError>();

            var MessageSendTime = DateTime.UtcNow;

            try
            {
                PrepareClient(message, retryIndex); //Needs to be called everytime we send a UDP package. (at least at first try).

                Client.Send(sendBuffer, sendBuffer.Length, Target);

                IPEndPoint from = null;
                byte[] responseData;

                // Each Receive waits up to the timeout set in PrepareClient. Datagrams of 0 or 1
                // bytes, or from another address, are skipped and the wait starts over. A timeout
                // throws SocketException, which the catch turns into a failed result.
                do
                {
                    responseData = Client.Receive(ref from);
                } while (responseData.Length <= 1 || !(from.Address.ToString() == Target.Address.ToString()));

                string resp = Encoding.ASCII.GetString(responseData, 0, responseData.Length);

                result.Response = resp;
                result.IsSuccess = true;
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Exception = ex;
                result.ErroredMessage = message;
                result.ErroredTargetIP = IpAddress.ToString();
            }
            finally
            {
                // The socket stays open for the next call; only the mutex is released here.
                _Mut.ReleaseMutex();
            }

            // Counted for every attempt, failed or not. Duration is in milliseconds from just
            // before PrepareClient.
            PacketRateCalculator.EventHappened();
            result.Duration = (DateTime.UtcNow - MessageSendTime).TotalMilliseconds;
            result.UTCTimeStamp = MessageSendTime;

            return result;
        }

        void PrepareClient(string message, int retryIndex)
        {
            int ResolveReadTimeout(string msg)
            {
                // CAN_TRANSMIT commands wait CanReadTimeout (1200 ms by default), GET
                // TEMP_AND_HUMIDITY waits I2CReadTimeout (400 ms), and all others wait ReadTimeout
                // (300 ms). The appended CR LF does not affect the prefix test.
                if (msg.StartsWith("CAN_TRANSMIT"))
                {
                    return CanReadTimeout;
                }

                if (msg.StartsWith("GET TEMP_AND_HUMIDITY"))
                {
                    return I2CReadTimeout;
                }

                return ReadTimeout;
            }

            // On a retry, everything in the receive queue, such as a late reply to the previous
            // attempt, is read and discarded with a 1 ms timeout until a Receive throws. This
            // keeps a stale datagram from being taken as this attempt's answer. The first attempt
            // skips this step.
            if (retryIndex > 0)
            {
                int packetsDropped = 0;
                Client.Client.ReceiveTimeout = 1;
                while (true)
                {
                    try
                    {
                        IPEndPoint from = null;

                        Client.Receive(ref from);
                        packetsDropped++;
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }
            }

            // Set after the drain, which had lowered the timeout to 1 ms, so the real reply gets
            // the command's full timeout.
            Client.Client.ReceiveTimeout = ResolveReadTimeout(message);

            Client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Client.Client.ReceiveTimeout);
            Client.Client.SendTimeout = WriteTimeout;

        }
    }


}
