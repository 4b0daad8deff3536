/*
 * Contract for bringing up a USB-CAN module by device id on a given server object.
 */
using UcanDotNET;

namespace CanProviders.SysWorkXX
{
    interface IConnectionHandler
    {
        bool ConnectToDevice(int deviceId, USBcanServer uSBcanServer);
    }
}
