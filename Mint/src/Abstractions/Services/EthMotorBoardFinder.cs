/*
 * Lists hosts from the operating system's ARP cache so that motor boards can be found by their IP
 * address. On Unix it parses the kernel's text table. Elsewhere it calls the Windows IP Helper
 * function GetIpNetTable twice, first to learn the buffer size and then to fill the buffer, and
 * copies the raw rows into managed structs. Both paths drop entries whose hardware address is all
 * zeros. The public lookup then keeps only the dynamic entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Mint.Abstractions.Services
{
    /// <summary>
    /// Uses ARP table to find devices
    /// </summary>
    public static class EthMotorBoardFinder
    {
        #region PrivateStructsEnumsClasses

        /// <summary>
        /// Values match the Windows row's dwType codes, so the number is cast directly; the Linux
        /// parser maps its flags onto the same values.
        /// </summary>
        public enum ArpEntryType
        {
            Other = 1,
            Invalid = 2,
            Dynamic = 3,
            Static = 4
        }

        /// <summary>
        /// Mac is eight bytes long on Windows, including unused trailing bytes, and as long as the
        /// parsed text on Linux.
        /// </summary>
        public class ArpEntry
        {
            public byte[] Mac { get; set; }
            public IPAddress Address { get; set; }
            public string AddressToString => Address.ToString();
            public ArpEntryType Type { get; set; } = ArpEntryType.Invalid;
        }

        #endregion

        #region PrivateMembers

        /// <summary>
        /// Size of the MAC field in the Windows row, matching the eight mac bytes of MIB_IPNETROW.
        /// </summary>
        private const int MAXLEN_PHYSADDR = 8;
        /// <summary>
        /// The error code the size query is expected to return.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern int GetIpNetTable(IntPtr pIpNetTable,
                      [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);

        [DllImport("IpHlpApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int FreeMibTable(IntPtr plpNetTable);

        /// <summary>
        /// Mirrors one native ARP row: index, address length, eight MAC bytes, IPv4 address and
        /// entry type, 24 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac0;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac1;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac2;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac3;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac4;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac5;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac6;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac7;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }

        #endregion

        /// <summary>
        /// Where the ARP table is read from on Linux.
        /// </summary>
        public static string LinuxArpTableFile { get; set; } = "/proc/net/arp";

        /// <summary>
        /// Only dynamic entries are returned, so a board shows up only while the OS has a learned
        /// cache entry for it.
        /// </summary>
        [Obsolete("this is bad idea if PC is coming online later than board")]
        public static List<IPAddress> FindPossibleBoardIPAddresses()
        {
            return
                GetArpTable()
                .Where(d => d.Type == ArpEntryType.Dynamic)
                .Select(d => d.Address)
                .ToList();

        }

        /// <summary>
        /// Reads the ARP table and returns all rows and columns in the tabel.
        /// reference: https://www.pinvoke.net/default.aspx/iphlpapi/GetIpNetTable.html
        /// </summary>
        /// <returns>List of ARP table entries</returns>
        private static List<ArpEntry> GetArpTable()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return GetArpTableFromProc();
            }
            int bytesNeeded = 0;
            // A null buffer with size 0 makes the API write the required size into bytesNeeded.
            int result = GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

            if (result != ERROR_INSUFFICIENT_BUFFER)
            {// we didn't get the expected error indicating our buffer was too small

                throw new System.ComponentModel.Win32Exception(result);
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocCoTaskMem(bytesNeeded);
                result = GetIpNetTable(buffer, ref bytesNeeded, false);

                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }

                // The buffer holds a 4-byte row count followed by the rows back to back. Row i
                // therefore starts at 4 + i × 24 bytes; row 2, for example, begins at byte 52.
                int rows = Marshal.ReadInt32(buffer);
                IntPtr currentBuffer = new IntPtr(buffer.ToInt64() +
        Marshal.SizeOf(typeof(int)));
                MIB_IPNETROW[] tcp_rows = new MIB_IPNETROW[rows];
                for (int index = 0; index < rows; index++)
                {
                    tcp_rows[index] = (MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(currentBuffer.ToInt64() +
                        (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))), typeof(MIB_IPNETROW));
                }

                List<ArpEntry> result2 = new List<ArpEntry>();

                for (var i = 0; i < rows; i++)
                {
                    var row = tcp_rows[i];
                    // dwAddr holds the address bytes in network order, so its in-memory bytes are
                    // the address octets in order.
                    IPAddress ip = new IPAddress(BitConverter.GetBytes(row.dwAddr));
                    ArpEntry_add(result2, row, ip);
                }
                return result2;
            }
            finally
            {
                // Runs both on success and when an exception is thrown. If the allocation failed,
                // buffer is still IntPtr.Zero and freeing it does nothing.
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        /// <summary>
        /// The same table on Linux: /proc/net/arp, one row per line after the header ("IP address, HW type,
        /// Flags, HW address, Mask, Device"). Flag 0x4 (permanent) is a static entry, 0x2 (complete) a
        /// dynamic one, anything else is not yet resolved.
        /// </summary>
        private static List<ArpEntry> GetArpTableFromProc()
        {
            var result = new List<ArpEntry>();
            foreach (var line in System.IO.File.ReadAllLines(LinuxArpTableFile).Skip(1))
            {
                // Columns are padded with a varying number of spaces, so empty pieces are dropped.
                // f[0] is the IP, f[2] the hex flags and f[3] the MAC.
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4 || !IPAddress.TryParse(f[0], out IPAddress ip))
                {
                    continue;
                }
                // Because the permanent bit is tested first, 0x6 gives Static, 0x2 gives Dynamic
                // and 0x0 gives Invalid.
                int flags = Convert.ToInt32(f[2], 16);
                var type = (flags & 0x4) != 0 ? ArpEntryType.Static : (flags & 0x2) != 0 ? ArpEntryType.Dynamic : ArpEntryType.Invalid;
                var mac = f[3].Split(':').Select(d => Convert.ToByte(d, 16)).ToArray();
                // All-zero MACs are skipped, matching the Windows path.
                if (mac.Any(d => d != 0))
                {
                    result.Add(new ArpEntry { Address = ip, Mac = mac, Type = type });
                }
            }
            return result;
        }

        /// <summary>
        /// dwType is cast straight to ArpEntryType, so numbers outside 1–4 pass through as unnamed
        /// enum values. The MAC always gets all eight bytes, whatever dwPhysAddrLen says.
        /// </summary>
        private static void ArpEntry_add(List<ArpEntry> result2, MIB_IPNETROW row, IPAddress ip)
        {
            var entry = new ArpEntry
            {
                Type = (ArpEntryType)row.dwType,
                Address = ip,
                Mac =
                    new[]
                    {
                            row.mac0, row.mac1, row.mac2, row.mac3,
                            row.mac4, row.mac5, row.mac6, row.mac7
                    }
            };
            // The byte sum is zero only when every byte is zero, so this drops rows with no
            // hardware address.
            if (entry.Mac.Select(d => (int)d).Sum() != 0)
                result2.Add(entry);
        }
    }
}
