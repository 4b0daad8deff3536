namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Interface for GetRegisterResponse packet
    /// </summary>
    public interface IGetRegisterResponse : IGeneralPacket
    {
        /// <summary>
        /// Destination address. defaults to 0
        /// </summary>
        byte Destination { get; }

        /// <summary>
        /// Register address to work with
        /// </summary>
        ushort RegisterAddress { get; }
        /// <summary>
        /// Element in register. Default - 0
        /// </summary>
        byte Index { get; }
        /// <summary>
        /// If value is volatile - 0x01; 
        /// If nonvolatile - 0x00;
        /// </summary>
        byte Volatile { get; }
        /// <summary>
        /// Result of Set/Get operation
        /// </summary>
        ResponseResult Result { get; }
        /// <summary>
        /// Value returned from device
        /// </summary>
        byte[] Value { get; }
    }
}
