/*
 * CAN message layout for interop, with Data marshalled inline as a fixed eight-byte array next to
 * id, size, flags and timestamp.
 */
using System.Runtime.InteropServices;

namespace CanProviders.src.Titan
{
	public struct TitanMsg
	{
		public uint Id;
		public byte Size;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] Data;
		public byte Flags;
		public ushort TimeStamp;
	}
}
