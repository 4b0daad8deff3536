/*
 * Defines a CAN frame layout for marshalling to native code, packed on 2-byte boundaries with an
 * inline 8-byte data block, plus a managed result object that carries a read's status code, flags,
 * id, timestamp and data.
 */
using PostSharp.Patterns.FaultHandling;
using PostSharp.Patterns.Model;
using System;
using System.Runtime.InteropServices;

namespace Mint.Hardware.EightDevices
{
    [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Ansi)]
    struct CanalMsg
    {
        public uint Flags;
        public uint Obid;
        public uint Id;
        public byte SizeData;
        /// <summary>
        /// The marshaller copies exactly 8 bytes inline, so both constructors supply an 8-byte
        /// array and set SizeData to 8.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U1)]
        public byte[] Data;
        public uint Timestamp;
        public CanalMsg(uint id, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentException("data is null.", nameof(data));
            }
            if (id > Math.Pow(2, 11))
            {
                throw new ArgumentOutOfRangeException("CAN id should fit in 11 bits.");
            }
            if(data.Length != 8)
            {
                throw new ArgumentException("data length should be 8 bytes");
            }
            this.Flags = 0;
            this.Obid = 0;
            this.Id = id;
            this.SizeData = 8;
            this.Data = data;
            this.Timestamp = 0;
        }
        /// <summary>
        /// The flag value is ignored; the result is an all-zero frame with its own 8-byte buffer.
        /// </summary>
        public CanalMsg(bool dummy)
        {
            this.Flags = 0;
            this.Obid = 0;
            this.Id = 0;
            this.SizeData = 8;
            this.Data = new byte[8];
            this.Timestamp = 0;
        }
    }

    public class ReadMessageResult
    {
        public int Result { get; }
        public UInt32 Flags { get; }
        public UInt32 Id { get; }
        public UInt32 TimeStamp { get; }
        public byte[] Data { get; }
        public ReadMessageResult(int result, UInt32 flags, UInt32 id, UInt32 timeStamp, byte[] data)
        {
            this.Result = result;
            this.Flags = flags;
            this.Id = id;
            this.Data = data;
            this.TimeStamp = timeStamp;
        }
        /// <summary>
        /// Data becomes an empty array rather than null, while Flags, Id and TimeStamp stay zero.
        /// </summary>
        public ReadMessageResult(int result)
        {
            this.Result = result;
            this.Data = new byte[0];
        }
        /// <summary>
        /// Leaves Data null and Result zero.
        /// </summary>
        public ReadMessageResult()
        {
        }
    }
}
