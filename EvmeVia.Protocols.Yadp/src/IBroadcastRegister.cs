namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// interface of YADP Broadcast packets
    /// </summary>
    public interface IBroadcastRegister : IGeneralPacket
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
        /// Value to be set. should be already converted to byte[] in Service 
        /// when Yadp.write is called 
        /// </summary>
        byte[] Value { get; }
    }
}
