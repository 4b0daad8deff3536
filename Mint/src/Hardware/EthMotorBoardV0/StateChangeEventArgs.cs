/*
 * Declares the interlock state of the Ethernet motor board, and a channel that sends byte arrays
 * to an endpoint and receives through the Begin/End asynchronous pattern. Also declares a device
 * client that exchanges text messages with separate timeouts and retries and reports errors
 * through a caller-chosen enum.
 */
using System;
using System.Net;

namespace Mint.Hardware.EthMotorBoardV0
{
    public enum EthTopasBoardInterlockStatus
    {
        Closed = 0,
        Opened = 1
    }

    internal interface IChannel
    {
        void BeginReceive(AsyncCallback asyncCallback, object state);
        /// <summary>
        /// The endpoint is passed by ref so the call can hand back where the data came from.
        /// </summary>
        byte[] EndReceive(IAsyncResult asyncCallback, ref IPEndPoint endpoint);
        int Send(byte[] data, IPEndPoint endpoint);
        DateTime LastMessageSent { get; }
        void Close();
    }

    public interface IDeviceClient<TError> where TError : Enum
    {
        int ReadTimeout { get; set; }
        int I2CReadTimeout { get; set; }
        int CanReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        int Port { get; }
        IPAddress IpAddress { get; }
        MessageResult<TError> SendAndReceiveWithRetries(string message, int retries);
        MessageResult<TError> SendAndReceive(string message, int retryIndex = 0);
    }
}
