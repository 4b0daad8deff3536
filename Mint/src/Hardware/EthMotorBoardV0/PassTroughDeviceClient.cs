/*
 * Sends text commands for a named board as JSON POST requests to an HTTP pass-through endpoint and
 * wraps each reply in a MessageResult. It takes the place of a direct socket connection. A
 * per-instance mutex lets only one request be in flight at a time. SendAndReceiveWithRetries
 * repeats SendAndReceive until a result reports success. The HTTP client takes its timeouts from
 * ReadTimeout once, in the constructor.
 */
using Mint.Services;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace Mint.Hardware.EthMotorBoardV0
{
    /// <summary>
    /// This device client is used in place of the TCP/UDP dependant ones in order
    /// to proxy commads to the embedded boards.
    /// </summary>
    public class PassTroughDeviceClient<TError> : IDeviceClient<TError>
    where TError : Enum
    {
        RestClient Client { get; }
        Uri PassThroughUri { get; }
        public string TargetBoard { get; }
        public int Port => 80;
        public IPAddress IpAddress => IPAddress.Parse("0.0.0.1");
        /// <summary>
        /// Held for the whole of each SendAndReceive call. A Mutex is owned by the thread that
        /// acquired it, so it is released in the same call that took it.
        /// </summary>
        Mutex _Mut { get; } = new Mutex();
        public int ReadTimeout { get; set; } = 10000;

        public int I2CReadTimeout { get; set; } = 10000;
        public int CanReadTimeout { get; set; } = 100000;
        public int WriteTimeout { get; set; } = 10000;
        public PassTroughDeviceClient(Uri passThroughUri, string targetBoard)
        {
            PassThroughUri = passThroughUri;
            TargetBoard = targetBoard;
            // Both timeouts copy ReadTimeout as it stands here, 10000 ms by default, so setting
            // ReadTimeout later does not change this client.
            Client = new RestClient(passThroughUri)
            {
                ReadWriteTimeout = ReadTimeout,
                Timeout = ReadTimeout,
            };

        }

        /// <summary>
        /// Leaves Client and TargetBoard unset, so sending needs an instance built with the other
        /// constructor.
        /// </summary>
        public PassTroughDeviceClient()
        {
        }

        /// <summary>
        /// Calls SendAndReceive up to retries times with attempt numbers 0, 1, 2 and so on. It
        /// returns the first successful result or, if none succeeds, the last failed one. A retries
        /// value below 1 throws.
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

            // Waits up to 30 seconds for another call on this instance to finish. On timeout
            // nothing is sent, and a failed result carrying a TimeoutException is returned.
            if (!_Mut.WaitOne(30000))
            {
                Trace.WriteLine("PassTroughDeviceClient failed to acquire mutex.");

                return new MessageResult<TError>
                {
                    UTCTimeStamp = DateTime.UtcNow,
                    Duration = 30.0,
                    Exception = new TimeoutException("Timed out while waiting for mutex."),
                    ErroredMessage = message,
                    IsSuccess = false,
                };
            }

            // The CR LF terminator is added before wrapping, so ErroredMessage in later failures
            // includes it.
            message += "\r\n";

            PassTroughCommand cmdStruct = new PassTroughCommand
            {
                Target = TargetBoard,
                Command = message,
            };

            RestRequest restRequest = new RestRequest("", Method.POST, DataFormat.Json)
            {
            };

            restRequest.AddParameter("application/json", JsonConvert.SerializeObject(cmdStruct), ParameterType.RequestBody);

            MessageResult<TError> result = new MessageResult<TError>();

            var MessageSendTime = DateTime.UtcNow;

            try
            {

                var restResponse = Client.Execute<PassTroughCommandReponse>(restRequest);

                // Success needs both a successful HTTP exchange and the reply's TargetFound flag.
                // Otherwise the result is a failure holding whatever ErrorException the response
                // carries.
                if (restResponse.IsSuccessful && restResponse.Data.TargetFound)
                {
                    result.Response = restResponse.Data.Reponse;
                    result.IsSuccess = true;
                }
                else
                {
                    result.Exception = restResponse.ErrorException;
                    result.IsSuccess = false;
                    result.ErroredMessage = message;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Exception = ex;
                result.ErroredMessage = message;
            }
            finally
            {
                // Released in finally so that a thrown request cannot leave the mutex held and
                // stall later callers for the full 30-second wait.
                _Mut.ReleaseMutex();
            }

            // Duration is in milliseconds from just before the request, and the timestamp is the
            // send time, not the completion time.
            result.Duration = (DateTime.UtcNow - MessageSendTime).TotalMilliseconds;
            result.UTCTimeStamp = MessageSendTime;

            return result;
        }


    }
}
