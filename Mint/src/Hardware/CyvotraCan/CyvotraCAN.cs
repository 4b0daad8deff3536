/*
 * Defines the CAN frame type and response status codes, and the interface of a disposable CAN bus
 * client. The client connects, sends messages and reads the bus. It can also poll for a received
 * message per base identifier or send a message and wait for its response, blocking or as a Task.
 * Both enums use byte storage, so each value fits in one byte.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mint.Hardware.CyvotraCan
{
    // DO NOT CHANGE VALUES, like its real; do not reorder values (used for dictionary lookups)
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1602:Enumeration items should be documented", Justification = "According to specification.")]
    public enum FrameType : byte
    {
        Broadcast = 0,
        SetRegisterResponse = 0x01,
        GetRegisterResponse = 0x02,
        OutgoingRaw = 0x03,

        SetRegisterFrame = 0x05,
        GetRegister = 0x06,
        IncomingRaw = 0x07,
        /// <summary>
        /// Invalid takes 0xFF, the top byte value, well clear of the defined frame codes; 0x04 is
        /// left unassigned.
        /// </summary>
        Invalid = 0xFF
    }

    public interface ICyvotraCan : IDisposable
    {
        bool Connect();
        bool IsConnected { get; }
        void SendMessage(MessageBase message);
        void ReadDataFromBus();
        /// <summary>
        /// The first tuple item reports whether a message was obtained; read the second item as
        /// that message.
        /// </summary>
        Tuple<bool, ReceivedDataMessage> GetMessageIfAvailable(int baseId);
        Task<Tuple<bool, ReceivedDataMessage>> SendMessageAndWaitForResponseAsync(MessageBase message, CancellationToken cancel);
        Tuple<bool, ReceivedDataMessage> SendMessageAndWaitForResponse(MessageBase message, CancellationToken cancel);
        /// <summary>
        /// Takes a byte identifier, while GetMessageIfAvailable takes an int.
        /// </summary>
        void RegisterListener(byte baseId);
        void UnregisterListener(byte baseId);
    }

    // DO NOT CHANGE VALUES, like its real; do not reorder values (used for dictionary lookups)
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1602:Enumeration items should be documented", Justification = "Just value definition.")]
    public enum ResponseStatus : byte
    {
        Ok                  = 0x00,
        UnsupportedCommand  = 0x01,
        InvalidRegisterIndex= 0x02,
        InvalidIndex        = 0x03,
        TypeError           = 0x04,
        UnknownError        = 0xFF,
    }
}
