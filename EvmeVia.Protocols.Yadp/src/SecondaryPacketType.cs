namespace EvmeVia.Protocols.Yadp
{
    /// <summary>
    /// Enumaration that represents Packets types in YADP
    /// </summary>
    public enum SecondaryPacketType : byte
    {
        GetRegisterCommand = 0x01,
        SetRegisterCommand = 0x02,
        BroadcastRegister = 0x03,

        /// <summary>
        /// The value 0x04 has no member here. Casting that byte still yields an enum value, just an
        /// unnamed one.
        /// </summary>
        GetRegisterResponse = 0x05,
        SetRegisterResponse = 0x06
    }
}
