using System;

namespace EvmeVia.Abstractions
{
    /// <summary>
    /// Register access to the boards on a CAN bus: a frame goes to baseId plus the frame type, and
    /// every call returns whether the board answered with status OK, with the value it sent.
    /// </summary>
    public interface ICyvotraCanProvider : IDisposable
    {
        bool Connected { get; }
        Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index = null);
        Tuple<bool, float> GetRegisterAsFloat(int baseId, int registerAddress, int? index = null);
        Tuple<bool, int> GetRegisterAsInt(int baseId, int registerAddress, int? index = null);
        Tuple<bool, uint> GetRegisterAsUint(int baseId, int registerAddress, int? index = null);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsInteger(int baseId, int registerAddress, int? index, int dataInteger);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsUint(int baseId, int registerAddress, int? index, uint dataUint);
        Tuple<bool, byte[]> SetRegisterAndWaitForResponseAsFloat(int baseId, int registerAddress, int? index, float dataFloat);
    }
}
