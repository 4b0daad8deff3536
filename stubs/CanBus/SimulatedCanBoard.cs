// Stand-in for the register boards on the CAN bus behind the adapter stand-ins (TotalPhase Komodo,
// UcanDotNET, the Eth motor board stand-in): a device, not rebuilt, only its register protocol.
// A frame to BaseId + 5 sets a register, one to BaseId + 6 gets it; bytes 0-2 carry the register
// and index, byte 3 the CRC-8 (poly 0x07, init 0xFF, over bytes 0-2 and 4-7; a frame with a wrong
// one is dropped), bytes 4-7 the value. The reply goes to BaseId + 1 (set) or BaseId + 2 (get),
// echoes bytes 0-2, and carries status 0 in byte 3, or 2 for a register never set.
// A program run in a process of its own reaches boards hosted elsewhere: with the environment variable
// SIMULATED_CAN_BUS_RELAY set to the address of an Eth motor board stand-in, a frame no local board
// answers goes there as "CAN_TRANSMIT id w1 w2" and its "8 w1 w2" reply comes back as the reply frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CanBusSimulation
{
    public class SimulatedCanBoard
    {
        private static readonly List<SimulatedCanBoard> Bus = new List<SimulatedCanBoard>();

        public SimulatedCanBoard(int baseId)
        {
            BaseId = baseId;
        }

        public int BaseId { get; }

        /// <summary>
        /// Register values by (register, index).
        /// </summary>
        public Dictionary<(int Register, int Index), uint> Registers { get; } = new Dictionary<(int Register, int Index), uint>();

        /// <summary>
        /// Registers whose write also sets another one at the same index (a motor board's target
        /// register and its position register: a board that reaches a written target at once).
        /// </summary>
        public Dictionary<int, int> WriteAlsoSets { get; } = new Dictionary<int, int>();

        /// <summary>
        /// Number of coming requests the board leaves unanswered, as a busy or absent board does.
        /// </summary>
        public int IgnoreRequests { get; set; }

        public SimulatedCanBoard Attach()
        {
            lock (Bus)
                Bus.Add(this);
            return this;
        }

        public void Detach()
        {
            lock (Bus)
                Bus.Remove(this);
        }

        /// <summary>
        /// Puts a frame on the bus and returns the replies of the boards attached.
        /// </summary>
        public static List<Tuple<int, byte[]>> Transmit(int id, byte[] data)
        {
            List<Tuple<int, byte[]>> replies;
            lock (Bus)
                replies = Bus.Select(board => board.Receive(id, data)).Where(reply => reply != null).ToList();
            var relay = Environment.GetEnvironmentVariable("SIMULATED_CAN_BUS_RELAY");
            if (replies.Count == 0 && !string.IsNullOrEmpty(relay) && data.Length == 8)
            {
                using (var udp = new UdpClient())
                {
                    udp.Client.ReceiveTimeout = 300;
                    var words = Enumerable.Range(0, 2).Select(i => BitConverter.ToUInt32(data.Skip(i * 4).Take(4).Reverse().ToArray(), 0));
                    var command = Encoding.ASCII.GetBytes("CAN_TRANSMIT " + id + " " + string.Join(" ", words) + "\r\n");
                    var board = new IPEndPoint(IPAddress.Parse(relay), 80);
                    udp.Send(command, command.Length, board);
                    try
                    {
                        var reply = Encoding.ASCII.GetString(udp.Receive(ref board)).Trim().Split(' ');
                        if (reply.Length == 3 && reply[0] == "8")
                            replies.Add(Tuple.Create(id - 4, reply.Skip(1).SelectMany(w => BitConverter.GetBytes(uint.Parse(w)).Reverse()).ToArray()));
                    }
                    catch (SocketException)
                    {
                        // No board answered there either.
                    }
                }
            }
            return replies;
        }

        private Tuple<int, byte[]> Receive(int id, byte[] data)
        {
            var type = id - BaseId;
            if ((type != 5 && type != 6) || data.Length != 8 || data[3] != Crc8(data))
                return null;
            if (IgnoreRequests > 0)
            {
                IgnoreRequests--;
                return null;
            }
            var key = (data[0] | data[1] << 8, (int)data[2]);
            var reply = (byte[])data.Clone();
            reply[3] = 0;
            if (type == 5)
            {
                Registers[key] = BitConverter.ToUInt32(data, 4);
                if (WriteAlsoSets.TryGetValue(key.Item1, out int other))
                    Registers[(other, key.Item2)] = Registers[key];
            }
            else if (Registers.TryGetValue(key, out var value))
                Array.Copy(BitConverter.GetBytes(value), 0, reply, 4, 4);
            else
                reply[3] = 2;
            return Tuple.Create(BaseId + (type == 5 ? 1 : 2), reply);
        }

        private static byte Crc8(byte[] data)
        {
            byte crc = 0xFF;
            foreach (var b in data.Take(3).Concat(data.Skip(4)))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return crc;
        }
    }
}
