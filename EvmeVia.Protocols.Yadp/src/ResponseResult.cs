/*
 * Defines the one-byte result codes of register responses, with defined outcomes spaced 0x10 apart
 * from Ok upward.
 */
namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Response results of GetRegisterResponse and SetRegisterResponse packets
    /// </summary>
    public enum ResponseResult : byte
    {
        /// <summary>
        /// Being zero, this is the value that any ResponseResult field or array element holds
        /// before it is assigned.
        /// </summary>
        NotDefined = 0x00,

        Ok = 0x10,
        NotReadable = 0x20,
        NotWriteable = 0x30,
        WrongIndex = 0x40,
        DoesNotExist = 0x50,
        InsufficientRights = 0x60,
        TimeOut = 0x70,
        WrongDeviceAddress = 0x80,
        IncorrectValue = 0x90,
        WrongState  = 0xA0
    }
}
