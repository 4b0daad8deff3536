using System;

namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Interface for YADP Provider. implementation of this interface 
    /// aggregates all communication logic for Protocol version: primary 1, secondary 1.
    /// </summary>
    public interface IYadpProvider
    {
        /// <summary>
        /// Timeout for wait before Exception is thrown
        /// </summary>
        TimeSpan WaitTimeout { get; set; }

        /// <summary>
        /// Raised when GetRegisterCommand Packets are received.
        /// </summary>
        event GetRegisterCommandsReceivedEventHandler 
            GetRegisterCommandsReceived;

        /// <summary>
        /// Raised when GetRegisterResponse Packets are received.
        /// </summary>
        event GetRegisterResponsesReceivedEventHandler GetRegisterResponsesReceived;

        /// <summary>
        /// Raised when SetRegisterCommand Packets are received.
        /// </summary>
        event SetRegisterCommandsReceivedEventHandler SetRegisterCommandsReceived;

        /// <summary>
        /// Raised when SetRegisterResponse Packets are received.
        /// </summary>
        event SetRegisterResponsesReceivedEventHandler SetRegisterResponsesReceived;

        /// <summary>
        /// Raised when Broadcast Register Packets are received.
        /// </summary>
        event BroadcastRegistersReceivedEventHandler BroadcastRegistersReceived;

        /// <summary>
        /// Method to send SetRegisterCommand Packets
        /// </summary>
        ISetRegisterResponse SendCommand(ISetRegisterCommand setRegisterCommand);
        /// <summary>
        /// Method to send GetRegisterCommand Packets
        /// </summary>
        IGetRegisterResponse SendCommand(IGetRegisterCommand getRegisterCommand);

        /// <summary>
        /// Method to send SetRegisterResponse Packets
        /// </summary>
        void SendResponse(ISetRegisterResponse setRegisterResponse);
        /// <summary>
        /// Method to send GetRegisterResponse Packets
        /// </summary>
        void SendResponse(IGetRegisterResponse getRegisterResponse);

        /// <summary>
        /// Method to send BroadcastRegister Packets
        /// </summary>
        void SendBroadcast(IBroadcastRegister broadcastRegister);

        /// <summary>
        /// Method to add raw data. Used to receive data. Shoult be called when Service 
        /// receives raw data from transport layer
        /// </summary>
        /// <param name="dataToAdd">Received raw data in Byte[]</param>
        /// <param name="offset">Offset in array</param>
        /// <param name="count">Number of bytes to consume starting from offset</param>
        void AddRawData(byte[] dataToAdd, int offset, int count);

        /// <summary>
        /// Method to process received data. parses data, and if there is any complete packet, 
        /// raises corresponding events.
        /// </summary>
        void ProcessRawData();

        /// <summary>
        /// Sets data which is called when actual sending is done.
        /// </summary>
        /// <param name="actualFunction">Delegate to handle sending of raw data</param>
        void SetSendingFunction(ActualDataSenderDelegate actualFunction);

        /// <summary>
        /// Sets function to calculate CRC of data. defaults to CRC/CCITT algorithm
        /// </summary>
        /// <param name="crcFunction">Delegate to handle crc calculation</param>
        void SetCrcFunction(Crc16CalculatorDelegate crcFunction);
    }
}
