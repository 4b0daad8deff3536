/*
 * Contract for CAN exchanges over a given USB-CAN server: send a frame, send and await a reply, or
 * wait up to a timeout for a broadcast that the filter accepts. For both sends, the caller
 * supplies the mutex that serialises access to the server.
 */
using System;
using System.Threading;
using UcanDotNET;

namespace SysWorkXX.Handlers
{
    public interface ICommunicationHandler
    {
        bool SendMessage(int id, byte[] data8bytes, Mutex communicationMutex, USBcanServer uSBcanServer);
        Tuple<bool, byte, byte[]> SendMessageAndWaitForReponse(Mutex communicationMutex, USBcanServer uSBcanServer, byte[] data, int baseId);
        Tuple<bool, int, byte[]> GetBroadcastMessage(TimeSpan timeout, Func<int, byte[], bool> filter, USBcanServer uSBcanServer);
    }
}
