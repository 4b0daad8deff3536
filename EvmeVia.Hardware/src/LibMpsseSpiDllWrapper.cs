/*
 * Declares the libMPSSE SPI entry points as cdecl P/Invoke calls, along with the structures and
 * flag enums that must match the native layouts. Channels are counted and described by index,
 * opened into an IntPtr handle, configured with an FtChannelConfig, and then used for reads,
 * writes and chip-select changes. Every call except the library init and cleanup returns an
 * FtResult.
 */
using System;
using System.Runtime.InteropServices;

namespace EvmeVia.Hardware
{
    public class LibMpsseSpiDllWrapper
    {
        /// <summary>
        /// Names the native library for every import that uses the constant. The SPI_Read and
        /// SPI_ReadWrite imports repeat the name as a literal, so renaming it here does not affect
        /// them.
        /// </summary>
        public const string DllName = "libMPSSE.dll";

        #region "DLL imports"
        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_OpenChannel(int index, out IntPtr handle);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_CloseChannel(IntPtr handle);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_GetNumChannels(out int numChannels);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_GetChannelInfo(int index, out FtDeviceInfo chanInfo);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_InitChannel(IntPtr handle, ref FtChannelConfig config);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_ChangeCS(IntPtr handle, FtConfigOptions configOptions);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_IsBusy(IntPtr handle, out bool state);

        [DllImport("libMPSSE.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_Read(IntPtr handle, byte[] buffer, int sizeToTransfer, out int sizeTransfered, FtSpiTransferOptions options);
        /// <summary>
        /// Overload that takes a reference to a single byte, such as the first element of a larger
        /// buffer, in place of an array argument.
        /// </summary>
        [DllImport("libMPSSE.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_Read(IntPtr handle, ref byte buffer, int sizeToTransfer, out int sizeTransfered, FtSpiTransferOptions options);

        [DllImport("libMPSSE.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_ReadWrite(IntPtr handle, byte[] inBuffer, byte[] outBuffer, int sizeToTransfer, out int sizeTransferred, FtSpiTransferOptions transferOptions);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern FtResult SPI_Write(IntPtr handle, byte[] buffer, int sizeToTransfer, out int sizeTransfered, FtSpiTransferOptions options);

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Init_libMPSSE();

        [DllImport(DllName, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Cleanup_libMPSSE();
        #endregion

        #region "Structures and types"
        /// <summary>
        /// Sequential layout keeps the fields in declared order for marshalling, so reordering or
        /// resizing any field changes what the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FtChannelConfig
        {
            public int ClockRate;
            public byte LatencyTimer;
            public FtConfigOptions configOptions;
            public int Pin;
            public short reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FtDeviceInfo
        {
            public int Flags;
            public int Type;
            public int ID;
            public int LocId;
            /// <summary>
            /// Marshalled as a fixed inline buffer of 16 characters, and Description below as one
            /// of 64, so the struct has a constant native size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string SerialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Description;
            public IntPtr ftHandle;
        }

        /// <summary>
        /// Values count up from Ok = 0, so their order must match the native status codes.
        /// </summary>
        public enum FtResult : int
        {
            Ok = 0,
            InvalidHandle,
            DeviceNotFound,
            DeviceNotOpened,
            IoError,
            InsufficientResources,
            InvalidParameter,
            InvalidBaudRate
        }

        [Flags]
        public enum FtSpiTransferOptions : uint
        {
            SizeInBytes = 0x00000000,
            SizeInBits = 0x00000001,
            /// <summary>
            /// Equals ChipselectEnable | ChipselectDisable (0x2 | 0x4).
            /// </summary>
            ToogleChipSelect = 0x00000006,
            ChipselectEnable = 0x00000002,
            ChipselectDisable = 0x00000004
        }

        /// <summary>
        /// Packs three fields into one word. The low two bits hold the SPI mode, bits 2 to 4 select
        /// the chip-select line, and bit 5 sets active-low. For example, Mode3 | CsDbus4 |
        /// CsActivelow = 0x27. Mode0 and CsDbus3 are both zero, so they cannot be detected by
        /// testing flags.
        /// </summary>
        [Flags]
        public enum FtConfigOptions : uint
        {
            Mode0 = 0x00000000,
            Mode1 = 0x00000001,
            Mode2 = 0x00000002,
            Mode3 = 0x00000003,
            CsDbus3 = 0x00000000,
            CsDbus4 = 0x00000004,
            CsDbus5 = 0x00000008,
            CsDbus6 = 0x0000000C,
            CsDbus7 = 0x00000010,
            CsActivelow = 0x00000020
        }
        #endregion
    }
}
