// Stands in for the Ethernet motor board (a device) on 127.0.0.1: ASCII commands ending in CRLF on
// one port, over UDP (one datagram each way) and TCP (one command per connection). It answers
// [GET ]FIRMWARE_VERSION and [GET ]HARDWARE_VERSION, and puts "CAN_TRANSMIT id w1 w2" (two
// big-endian data words) on the simulated CAN bus (SimulatedCanBoard), answering "8 w1 w2" with the
// reply frame's data, or not at all when no board replied. Other commands get the board's answer
// (EthMotorBoardStandIn.Board.cs), or "ERR 1" for one it does not know. With AnswersUdp false it stands
// for a board that takes commands over TCP only. Made on an address and port 80 it is a whole board:
// motors, shutters, discovery and bootloader.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CanBusSimulation
{
    public partial class EthMotorBoardStandIn : IDisposable
    {
        private readonly UdpClient Udp;
        private readonly TcpListener Tcp;

        public EthMotorBoardStandIn()
            : this(IPAddress.Loopback, 0)
        {
        }

        public EthMotorBoardStandIn(IPAddress address, int port)
        {
            Udp = new UdpClient(new IPEndPoint(address, port));
            Port = ((IPEndPoint)Udp.Client.LocalEndPoint).Port;
            Tcp = new TcpListener(address, Port);
            if (port != 0)
            {
                StartBoard(address);
            }
            Tcp.Start();
            new Thread(ServeUdp) { IsBackground = true }.Start();
            new Thread(ServeTcp) { IsBackground = true }.Start();
        }

        public int Port { get; }
        public string Address => ((IPEndPoint)Udp.Client.LocalEndPoint).Address + ":" + Port;
        public string FirmwareVersion { get; set; } = "4.2";
        private const string HardwareVersion = "1.0";
        public bool AnswersUdp { get; set; } = true;

        private void ServeUdp()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    var reply = Answer(Encoding.ASCII.GetString(Udp.Receive(ref from)));
                    if (reply != null && AnswersUdp)
                        Udp.Send(Encoding.ASCII.GetBytes(reply), reply.Length, from);
                }
            }
            catch (Exception)
            {
                // The socket was closed.
            }
        }

        private void ServeTcp()
        {
            try
            {
                while (true)
                {
                    using (var client = Tcp.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var buffer = new byte[1024];
                        var reply = Answer(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                        if (reply != null)
                            stream.Write(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private string Answer(string command)
        {
            command = command.TrimEnd('\r', '\n');
            if (command.EndsWith("FIRMWARE_VERSION"))
                return FirmwareVersion + "\r\n";
            if (command.EndsWith("HARDWARE_VERSION"))
                return HardwareVersion + "\r\n";
            var words = command.Split(' ');
            if (words[0] != "CAN_TRANSMIT" || words.Length != 4)
                return (AnswerBoard(command, words) ?? "ERR 1") + "\r\n";
            var data = words.Skip(2).SelectMany(w => BitConverter.GetBytes(uint.Parse(w, CultureInfo.InvariantCulture)).Reverse()).ToArray();
            var reply = SimulatedCanBoard.Transmit(int.Parse(words[1], CultureInfo.InvariantCulture), data).FirstOrDefault();
            if (reply == null)
                return null;
            var replyWords = Enumerable.Range(0, 2).Select(i => BitConverter.ToUInt32(reply.Item2.Skip(i * 4).Take(4).Reverse().ToArray(), 0));
            return "8 " + string.Join(" ", replyWords) + "\r\n";
        }

        public void Dispose()
        {
            Udp.Close();
            Tcp.Stop();
            StopBoard();
        }
    }
}
