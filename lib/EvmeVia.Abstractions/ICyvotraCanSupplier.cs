using System;
using System.Collections.Generic;

namespace EvmeVia.Abstractions
{
    /// <summary>
    /// A CAN adapter: sends 8-byte frames and returns the reply whose bytes 0-2 echo the request.
    /// </summary>
    public interface ICyvotraCanSupplier : IDisposable
    {
        bool Connected { get; }
        /// <summary>
        /// How long a reply is waited for.
        /// </summary>
        TimeSpan Timeout { get; set; }
        bool Connect(int deviceId);
        bool Disconnect();
        List<CanDeviceInformation> GetAvailableDevices();
        void SendMessage(int baseId, byte[] data);
        /// <summary>
        /// Returns (success, first reply byte or status, reply data).
        /// </summary>
        Tuple<bool, byte, byte[]> SendMessageAndWaitForResponse(int baseId, byte[] data);
        /// <summary>
        /// Returns (success, frame id, frame data) of the first frame the filter accepts.
        /// </summary>
        Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter);
    }
}
