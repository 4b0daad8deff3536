// Stands in for the Topas3 USB motor board (a device) behind the WinUSB stand-in: 8-byte commands on
// the bulk pipes (prefix 42 out, 35 back, command byte, 6 data bytes) and a 16-byte status packet on
// the interrupt pipe (shutter flag, 5 V, 24 V, temperature, 165 in the last byte). "Motor" commands carry
// a motion-controller datagram per section (address byte: socket * 32 + register, bit 0 set to read,
// 24-bit value; bit 7 of the address byte set: its RAM). Registers keep what was written; the actual
// position (register 2) runs to the target (register 0) at 10 steps/s per unit of the maximum velocity
// (register 6) and the actual velocity (10) reads non-zero meanwhile; no reference switch is ever pressed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace winusbdotnet
{
    public class SimulatedTopas3Board
    {
        private static readonly List<SimulatedTopas3Board> Attached = new List<SimulatedTopas3Board>();
        private readonly Dictionary<(int Section, int Address), uint> Registers = new Dictionary<(int, int), uint>();
        private readonly Dictionary<(int Section, int Address), DateTime> Updated = new Dictionary<(int, int), DateTime>();

        public SimulatedTopas3Board(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; }
        private bool ShutterOpen;

        public static List<SimulatedTopas3Board> Boards
        {
            get
            {
                lock (Attached)
                    return Attached.ToList();
            }
        }

        public SimulatedTopas3Board Attach()
        {
            lock (Attached)
                Attached.Add(this);
            return this;
        }

        public void Detach()
        {
            lock (Attached)
                Attached.Remove(this);
        }

        public byte[] StatusPacket()
        {
            return new byte[] { (byte)(ShutterOpen ? 0x08 : 0), 0, 141, 0, 75, 1, 144, 0, 0, 0, 0, 0, 0, 0, 0, 165 };
        }

        /// <summary>
        /// Answers one bulk command; the reply echoes it with prefix 35 and the value read in bytes 4-6.
        /// </summary>
        public byte[] Answer(byte[] request)
        {
            lock (Registers)
            {
                var reply = (byte[])request.Clone();
                reply[0] = 35;
                switch (request[1])
                {
                    case 0x07:
                        Encoding.ASCII.GetBytes(SerialNumber.PadRight(5).Substring(0, 5)).CopyTo(reply, 3);
                        break;
                    case 0x0A:
                    case 0x0B:
                        ShutterOpen = request[1] == 0x0A;
                        break;
                    case 0x01:
                        int section = request[2], address = request[3] & ~1;
                        uint value = (uint)(request[4] << 16 | request[5] << 8 | request[6]);
                        if ((request[3] & 1) == 0)
                        {
                            Move(section, address & ~31);
                            Registers[(section, address)] = value;
                            Updated[(section, address)] = DateTime.UtcNow;
                        }
                        else
                        {
                            value = Read(section, address);
                            reply[3] = 0;
                            reply[4] = (byte)(value >> 16);
                            reply[5] = (byte)(value >> 8);
                            reply[6] = (byte)value;
                        }
                        break;
                }
                return reply;
            }
        }

        private uint Get(int section, int address) => Registers.TryGetValue((section, address), out uint v) ? v : 0;

        private uint Read(int section, int address)
        {
            int socket = address & ~31;
            Move(section, socket);
            if ((address & 31) == 10)
                return Get(section, socket) == Get(section, socket + 2) ? 0 : Get(section, socket + 6);
            return Get(section, address);
        }

        /// <summary>
        /// Brings the actual position of the socket's motor up to now.
        /// </summary>
        private void Move(int section, int socket)
        {
            if (socket >= 0x60)
                return;
            var now = DateTime.UtcNow;
            var key = (section, socket + 2);
            double steps = Get(section, socket + 6) * 10 * (now - (Updated.TryGetValue(key, out DateTime t) ? t : now)).TotalSeconds;
            Updated[key] = now;
            long actual = Get(section, socket + 2), target = Get(section, socket);
            long step = (long)Math.Min(Math.Abs(target - actual), steps);
            if (step > 0)
                Registers[key] = (uint)(actual + Math.Sign(target - actual) * step);
        }
    }
}
