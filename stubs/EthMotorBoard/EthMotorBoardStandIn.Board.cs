// Stands in for the Ethernet motor board (a device) as a whole, on a loopback address such as
// 127.0.0.2: the commands of the product's EthTopasBoard client on port 80 ("GET POSITION 0",
// "GOTO 0 1000", "SET SHUTTER 0 1", ...), with a simple motor model per socket (constant speed from
// MAX_SPEED, a left switch at physical 0 and a right one at Travel that stop the motor when enabled),
// shutters, a closed interlock, board name; the discovery reply (UdpLocatorV2 JSON on port 47686); and the
// bootloader: PREPARE_BOOTLOADER, TFTP write on port 69 into the slave flash, CRC-8 and copy commands
// on port 1574, SYSTEM_RESET that starts the copied firmware (its version in the image's last 4 bytes).
// With Identifier "ThermoLogger" it stands for the ThermoLogger board (same protocol), whose two
// temperature/humidity sensors answer "GET SENSORS <channel>" with fixed readings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace CanBusSimulation
{
    public partial class EthMotorBoardStandIn
    {
        private class Motor
        {
            public double Physical = 5000;
            public double Target = 5000;
            public int Offset;
            public double Speed;
            public DateTime Updated = DateTime.UtcNow;
            public int SwitchEnable = 0b11;
            public int SwitchInversion;
            public bool Swap;
            public bool Forward;
            public Dictionary<string, string> Registers = new Dictionary<string, string>();
        }

        private readonly object BoardLock = new object();
        private readonly List<UdpClient> Services = new List<UdpClient>();
        private Motor[] Motors = new Motor[0];
        private byte[] Slave = new byte[0], Master = new byte[0];
        private readonly string Guid = System.Guid.NewGuid().ToString();

        public string Identifier { get; set; } = "EthMotorBoard";
        public string BoardName { get; set; } = "";
        private readonly double[] Temperatures = { 21.5, double.NaN };
        private readonly double[] Humidities = { 40, double.NaN };
        private string BootloaderVersion = "4.20";
        private bool IsInBootloaderMode;
        public double[] Shutters { get; } = new double[2];

        /// <summary>
        /// Physical distance between the two limit switches, in steps.
        /// </summary>
        private const double Travel = 200000;

        private static string Inv(FormattableString s) => FormattableString.Invariant(s);

        private void StartBoard(IPAddress address)
        {
            Motors = Enumerable.Range(0, 6).Select(i => new Motor()).ToArray();
            Serve(new UdpClient(new IPEndPoint(address, 47686)), request => JsonConvert.SerializeObject(new { Identifier, SenderGUID = Guid, BoardName, FirmwareVersion, HardwareVersion, BootloaderVersion, IsInBootloaderMode }));
            Serve(new UdpClient(new IPEndPoint(address, 1574)), request => AnswerBoard(request.TrimEnd('\r', '\n'), request.TrimEnd('\r', '\n').Split(' ')) + "\r\n");
            var tftp = new UdpClient(new IPEndPoint(address, 69));
            Services.Add(tftp);
            new Thread(() => ServeTftp(tftp, address)) { IsBackground = true }.Start();
        }

        private void Serve(UdpClient socket, Func<string, string> answer)
        {
            Services.Add(socket);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        var reply = Encoding.ASCII.GetBytes(answer(Encoding.ASCII.GetString(socket.Receive(ref from))));
                        socket.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception)
                {
                    // The socket was closed.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// TFTP write (RFC 1350): the request on port 69 is answered with ACK 0 from a new port, then each
        /// 512-byte block is acknowledged until a shorter one ends the file.
        /// </summary>
        private void ServeTftp(UdpClient control, IPAddress address)
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    // Only a write request (opcode 2) is served, and its file name and mode are
                    // ignored. RFC 1350 answers a read request with data or an ERROR packet, but
                    // here a read request gets no reply.
                    if (control.Receive(ref from)[1] != 2)
                        continue;
                    using (var transfer = new UdpClient(new IPEndPoint(address, 0)))
                    {
                        transfer.Client.ReceiveTimeout = 3000;
                        var file = new List<byte>();
                        transfer.Send(new byte[] { 0, 4, 0, 0 }, 4, from);
                        for (int expected = 1; ; )
                        {
                            var block = transfer.Receive(ref from);
                            // An ERROR packet from the client is skipped like any other packet
                            // that is not DATA, whereas RFC 1350 ends the transfer on it.
                            if (block[1] != 3)
                                continue;
                            if (block[2] * 256 + block[3] == expected)
                            {
                                file.AddRange(block.Skip(4));
                                expected++;
                            }
                            transfer.Send(new byte[] { 0, 4, block[2], block[3] }, 4, from);
                            if (block.Length < 516)
                                break;
                        }
                        lock (BoardLock)
                        {
                            Slave = file.ToArray();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The socket was closed or the client went silent.
            }
        }

        private static byte Crc8(IEnumerable<byte> data)
        {
            byte crc = 0xff;
            foreach (var b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x31 : crc << 1);
            }
            return crc;
        }

        private static string VersionOf(byte[] image)
        {
            uint v = BitConverter.ToUInt32(image, image.Length - 4);
            return Inv($"{(v >> 16) & 0xf}.{(v >> 8) & 0xff}.{v & 0xff}");
        }

        private int Counter(Motor m)
        {
            Update(m);
            return (int)Math.Round(m.Physical) + m.Offset;
        }

        /// <summary>
        /// Physical switches: left 0b10 at 0 or below, right 0b01 at Travel or above.
        /// </summary>
        private int PhysicalSwitches(Motor m) => (m.Physical <= 0 ? 0b10 : 0) | (m.Physical >= Travel ? 0b01 : 0);

        private int LogicalSwitches(Motor m)
        {
            int p = PhysicalSwitches(m);
            return (m.Swap ? ((p & 1) << 1) | (p >> 1) : p) ^ m.SwitchInversion;
        }

        private void Update(Motor m)
        {
            var now = DateTime.UtcNow;
            double step = (m.Speed > 0 ? m.Speed : 10000) * (now - m.Updated).TotalSeconds;
            m.Updated = now;
            if (m.Target == m.Physical)
                return;
            m.Forward = m.Target > m.Physical;
            m.Physical = m.Forward ? Math.Min(m.Target, m.Physical + step) : Math.Max(m.Target, m.Physical - step);
            int stopping = LogicalSwitches(m) & m.SwitchEnable & (m.Forward ? 0b01 : 0b10);
            if (stopping != 0)
            {
                m.Physical = m.Forward ? Math.Min(m.Physical, Travel) : Math.Max(m.Physical, 0);
                m.Target = m.Physical;
            }
        }

        /// <summary>
        /// Status word: bit 0 busy, 1 idle, 2 forward.
        /// </summary>
        private int Status(Motor m)
        {
            Update(m);
            return (m.Target != m.Physical ? 1 : 2) | (m.Forward ? 4 : 0);
        }

        private string SwitchJson(Motor m) => Inv($"{{\"Logical\":{LogicalSwitches(m)},\"Physical\":{PhysicalSwitches(m)},\"Inverted\":{m.SwitchInversion},\"Enabled\":{m.SwitchEnable},\"Swapped\":{(m.Swap ? 1 : 0)}}}");

        private string All(Func<Motor, int> value) => "{" + string.Join(", ", Motors.Select((m, i) => Inv($"m{i}: {value(m)}"))) + "}";

        /// <summary>
        /// Answers one command of the board or its bootloader; null for one it does not know.
        /// </summary>
        private string AnswerBoard(string command, string[] w)
        {
            lock (BoardLock)
            {
                try
                {
                    return AnswerBoardCommand(command, w);
                }
                catch (Exception)
                {
                    return "ERR 3";
                }
            }
        }

        private string AnswerBoardCommand(string command, string[] w)
        {
            int[] n = w.Select(d => int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0).ToArray();
            int s = w.Length > 2 ? n[2] : 0;
            Motor m = (w[0] == "SET" || w[0] == "GET") && s < Motors.Length ? Motors[s] : (n.Length > 1 && n[1] < Motors.Length && Motors.Length > 0 ? Motors[n[1]] : null);
            switch (w[0] == "GET" || w[0] == "SET" ? w[0] + " " + (w.Length > 1 ? w[1] : "") : w[0])
            {
                case "GET BOARD_NAME": return BoardName;
                case "SET BOARD_NAME": BoardName = command.Substring("SET BOARD_NAME ".Length).Trim(); return "ERR 0";
                case "GET MCU_TEMP": return "36.5";
                case "GET TEMP_AND_HUMIDITY": return "ERR 17";
                case "GET SENSORS":
                    return JsonConvert.SerializeObject(new { Temperature0 = Temperatures[0], Temperature1 = Temperatures[1], Humidity0 = Humidities[0], Humidity1 = Humidities[1] });
                case "GET ADC": return "{" + string.Join(", ", Enumerable.Range(0, 8).Select(i => "\"Adc" + i + "\": " + (i * 100))) + "}";
                case "GET MOTOR_COUNT": return Motors.Length.ToString(CultureInfo.InvariantCulture);
                case "GET SHUTTERS": return Inv($"{{\"Shutter0\": {Shutters[0]}, \"Shutter1\": {Shutters[1]}}}");
                case "SET SHUTTER": Shutters[s] = n[3]; return "ERR 0";
                case "GET INTERLOCK": return "0"; // the interlock input stays closed
                case "GET ALL":
                    return w[2] == "POSITION" ? All(Counter) : w[2] == "STATUS" ? All(Status) : "[" + string.Join(",", Motors.Select(SwitchJson)) + "]";
                case "GET POSITION": return Counter(m).ToString(CultureInfo.InvariantCulture);
                case "SET POSITION": m.Offset = n[3] - (int)Math.Round(m.Physical); return "ERR 0";
                case "GET STATUS": return Status(m).ToString(CultureInfo.InvariantCulture);
                case "GET SPEED": return ((int)((Status(m) & 1) == 0 ? 0 : (m.Speed > 0 ? m.Speed : 10000) * 67.108864)).ToString(CultureInfo.InvariantCulture);
                case "GET LIMIT_SWITCH": Update(m); return SwitchJson(m);
                case "SET LIMIT_SWITCH_ENABLE": m.SwitchEnable = n[3]; return "ERR 0";
                case "SET LIMIT_SWITCH_INVERSION": m.SwitchInversion = n[3]; return "ERR 0";
                case "SET LIMIT_SWITCH_SWAP": m.Swap = n[3] != 0; return "ERR 0";
                case "SET MAX_SPEED": Update(m); m.Speed = n[3] / 0.065536; return "ERR 0";
                case "GOTO": Update(m); m.Target = n[2] - m.Offset; return "ERR 0";
                case "GOTO_DIR": Update(m); m.Target = n[3] - m.Offset; return "ERR 0";
                case "SOFT_STOP": Update(m); m.Target = m.Physical; return "ERR 0";
                case "GET BEMF":
                    return "{" + string.Join(", ", new[] { "int_speed", "st_slp", "fn_slp_acc", "fn_slp_dec" }.Select((k, i) => k + ": " + (m.Registers.TryGetValue("BEMF", out string b) ? b.Split(' ')[i] : "0"))) + "}";
                case "GET MIN_SPEED":
                case "GET ACC":
                    return m.Registers.TryGetValue(w[1], out string r) ? r.Split(' ')[0] : "0";
                case "SET MIN_SPEED":
                    m.Registers[w[1]] = ((n[3] & 0xFFF) | (n[4] != 0 ? 0x1000 : 0)).ToString(CultureInfo.InvariantCulture);
                    return "ERR 0";
                case "SET SHUTTER_HOLDING_POWER":
                case "RESET":
                case "CLEAR":
                    return "ERR 0";
                case "PREPARE_BOOTLOADER": IsInBootloaderMode = true; return "ERR 0";
                case "GET CRC8":
                case "GET CRC8_SLAVE":
                case "GET CRC8_MASTER":
                case "GET CRC8_BOOTLOADER":
                    return Crc8((command.Contains("MASTER") ? Master : Slave).Take(n.Last())).ToString(CultureInfo.InvariantCulture);
                case "COPY_TO_MASTER": Master = Slave; return "ERR 0";
                case "COPY_TO_BOOTLOADER": BootloaderVersion = VersionOf(Slave); return "ERR 0";
                case "SYSTEM_RESET":
                    if (IsInBootloaderMode && Master.Length >= 4)
                        FirmwareVersion = VersionOf(Master);
                    IsInBootloaderMode = false;
                    return "ERR 0";
            }
            if (w[0] != "SET" || m == null)
                return null;
            // Any other motor register (ACC, DEC, BEMF, KVAL_RUN, STEP_MODE, ...) keeps its values.
            m.Registers[w[1]] = string.Join(" ", w.Skip(3));
            return "ERR 0";
        }

        private void StopBoard()
        {
            Services.ForEach(d => d.Close());
        }
    }
}
