/*
 * Sends one text command per call to a board over a fresh TCP connection and returns the reply,
 * with status, timing and failure details, in a MessageResult. SendAndReceive holds a mutex while
 * PrepareTCPClient connects and sets per-command timeouts. It then writes the command, reads once,
 * and closes the socket in finally. SendAndReceiveWithRetries passes the attempt number along, so
 * each retry waits longer to connect.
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
    public class MessageResult<TError>
    where TError : Enum
    {
        public MessageResult()
        {
        }

        public double Duration { get; set; }
        public DateTime UTCTimeStamp { get; set; }
        public string ErroredMessage { get; set; }
        public string ErroredTargetIP { get; set; }
        public bool IsSuccess { get; set; }
        public Exception Exception { get; set; }
        public string Response { get; set; } = "";
        /// <summary>
        /// Defaults to the TError member whose name, upper-cased, is OK. First throws
        /// InvalidOperationException when no such member exists, so every TError used with this
        /// type needs one.
        /// </summary>
        public TError ResponseError { get; set; } = Enum.GetValues(typeof(TError)).OfType<TError>().ToList().First(d => d.ToString().ToUpperInvariant() == "OK");

        public override string ToString()
        {
            // Serializes all public properties to JSON, including the Exception object.
            return JsonConvert.SerializeObject(this);
        }


    }

    public class TcpDeviceClient<TError> : IDeviceClient<TError>
    where TError : Enum
    {
        public TcpDeviceClient(IPAddress ipAddress, int port)
        {
            // These ServicePointManager settings are process-wide statics, so constructing any
            // client changes them for the whole process.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            IpAddress = ipAddress;
            Port = port;
            PacketRateCalculator = new Utils.EventRateCalculator
            {
                CalculationRange = TimeSpan.FromSeconds(3),
                OnNewRate = DumpRate,
            };
        }

        public TcpDeviceClient()
        {
            PacketRateCalculator = new Utils.EventRateCalculator
            {
                CalculationRange = TimeSpan.FromSeconds(3),
                OnNewRate = DumpRate,
            };
        }

        public int ReadTimeout { get; set; } = 300;
        public int CanReadTimeout { get; set; } = 1200;
        public int I2CReadTimeout { get; set; } = 400;
        public int WriteTimeout { get; set; } = 300;
        public int Port { get; set; } = 80;
        public IPAddress IpAddress { get; set; } = IPAddress.None;

        /// <summary>
        /// Client and Stream live only for one SendAndReceive call. They are created in
        /// PrepareTCPClient, then disposed and cleared in that call's finally block.
        /// </summary>
        TcpClient Client;
        NetworkStream Stream;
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

            // Waits up to 30 seconds for another call on this instance to finish; on timeout the
            // command is not sent.
            if (!_Mut.WaitOne(30000))
            {
                System.Diagnostics.Trace.WriteLine("TCPDeviceClient failed to acquire mutex.");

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
            Byte[] receiveBuffer = new Byte[1024];

            MessageResult<TError> result = new MessageResult<TError>();

            var MessageSendTime = DateTime.UtcNow;

            try
            {
                PrepareTCPClient(message, retryIndex); //Needs to be called everytime we send a Tcp package.
                Stream.Write(sendBuffer, 0, sendBuffer.Length);
                // Only what a single Read returns, at most 1024 bytes, becomes the response. If
                // nothing arrives within the stream's ReadTimeout, Read throws and the catch
                // records a failure.
                string responseData = Encoding.ASCII.GetString(receiveBuffer, 0, Stream.Read(receiveBuffer, 0, receiveBuffer.Length));

                result.Response = responseData;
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
                // The connection is torn down after every command, successful or not, so each call
                // connects anew.
                Stream?.Dispose();
                Client?.Close();
                Stream = null;
                Client = null; //https://memprofiler.com/KB/T89
                _Mut.ReleaseMutex();
            }
            // Counted once per attempt, whether it failed or not. Duration is in milliseconds from
            // just before connecting.
            PacketRateCalculator.EventHappened();
            result.Duration = (DateTime.UtcNow - MessageSendTime).TotalMilliseconds;
            result.UTCTimeStamp = MessageSendTime;

            return result;
        }

        void PrepareTCPClient(string message,int retryIndex)
        {
            //According to https://www.codeproject.com/Articles/3043/How-Algorithm-Affects-TCP-Nagle-and-TcpAckFrequenc

            int ResolveReadTimeout(string msg)
            {
                // The command prefix picks the read timeout: CAN_TRANSMIT gets CanReadTimeout
                // (1200 ms by default), GET TEMP_AND_HUMIDITY gets I2CReadTimeout (400 ms), and
                // all others get ReadTimeout (300 ms). The appended CR LF does not affect the
                // prefix test.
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

            Stream?.Dispose();
            Client?.Close();
            Client = null;
            Stream = null;
            Client = new TcpClient();

            var result = Client.BeginConnect(IpAddress, Port, null, null);
            // The connect wait doubles per attempt and is capped at 8 seconds. retryIndex 0 waits
            // 1 s, 1 waits 2 s, 2 waits 4 s, and 3 or higher waits 8 s.
            var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Min(8, 1 * Math.Pow(2, retryIndex))));

            if (!success)
            {
                throw new TimeoutException();
            }

            Client.EndConnect(result);
            Client.NoDelay = true;
            // Lingering on with zero seconds makes Close reset the connection at once instead of
            // shutting it down gracefully, so no socket is left waiting after each command.
            // NoDelay sends the short command without Nagle buffering.
            Client.LingerState = new LingerOption(true, 0);
            Client.ReceiveBufferSize = 1024;
            Stream = Client.GetStream();
            Stream.ReadTimeout = ResolveReadTimeout(message);
            Stream.WriteTimeout = WriteTimeout;
        }
    }
}
