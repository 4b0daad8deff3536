/*
 * Declares a register interface for one CAN adapter: connecting, listing adapters, and reading or
 * writing a board register at a base id with an optional index. Every read returns a success flag
 * with the bytes.
 */
using System;
using System.Collections.Generic;

namespace EvmeVia.Abstractions
{
    /// <summary>
    /// The old register API over a CAN adapter (see ICyvotraCanProvider for the current one).
    /// </summary>
    public interface ICyvotraCan : IDisposable
    {
        bool Connected { get; }
        bool Connect();
        bool Disconnect();
        List<Usb2CanDeviceInformation> GetAvailableDevices();
        Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index = null);
        Tuple<bool, byte[]> GetBroadcastRegister(int baseId, int registerAddress, int? index);
        bool SetRegister(int baseId, int registerAddress, int? index, byte[] data4Bytes);
        /// <summary>
        /// Same write as the byte-array overload, taking the value as an unsigned integer.
        /// </summary>
        bool SetRegister(int baseId, int registerAddress, int? index, uint dataInteger);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, uint dataInteger);
        /// <summary>
        /// Float variant of the waiting write.
        /// </summary>
        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, float dataFloat);
    }
}
