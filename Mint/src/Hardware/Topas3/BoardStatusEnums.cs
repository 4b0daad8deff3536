using System;

namespace Mint.Hardware.Topas3
{
    /// <summary>
    /// Flags: several bits can be set at once; Ok means no bit set, and 0x01 has no member.
    /// </summary>
    [Flags]
    public enum BoardStatusEnum : byte
    {
        Ok                  = 0x00,     // How it normally works; logical OR-s together at HW
        CoverOpen           = 0x02,
        FlashEmpty          = 0x04,     
        ShutterOpened       = 0x08,
        Failure_5Volts      = 0x10,
        Failure_24Volts     = 0x20,
        Overcurrent         = 0x40,
        DetectorsEnabled    = 0x80,
        IsOpenedSensors     = ShutterOpened     // all shutter-opened sensor bits
    }

    internal enum DeviceType
    {
        Topas = 1,
        Orpheus = 2
    }
}
