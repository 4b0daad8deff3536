using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvmeVia.Hardware
{
    /// <summary>
    /// Ethernet motor board: ASCII commands ending in CRLF, one reply each, on port 80 (an address
    /// may name another port as "host:port"). Commands go over UDP, or over TCP for a board that
    /// answers only there. CAN frames are tunnelled with CAN_TRANSMIT.
    /// </summary>
    public class EthMotorBoard
    {
        public const int DefaultPort = 80;

        /// <summary>
        /// Boards known to this process: each board that answered <see cref="LoadDevice"/>, and any
        /// address a caller adds.
        /// </summary>
        public static List<Device> Devices { get; } = new List<Device>();

        public class Device
        {
            public string Address { get; set; }
        }

        public string IpAddress { get; }
        public bool IsConnected { get; private set; }
        public EthMotorBoardClient UdpClient { get; }
        public EthMotorBoardClient TcpClient { get; }
        private EthMotorBoardClient Client { get; set; }

        private EthMotorBoard(string address)
        {
            IpAddress = address;
            var parts = address.Split(':');
            var port = parts.Length > 1 ? int.Parse(parts[1]) : DefaultPort;
            UdpClient = new EthMotorBoardClient(parts[0], port, false);
            TcpClient = new EthMotorBoardClient(parts[0], port, true);
        }

        /// <summary>
        /// Asks the board for its firmware version, over UDP first and then over TCP; the transport
        /// that answered carries the later commands. IsConnected tells whether either answered.
        /// </summary>
        public static EthMotorBoard LoadDevice(string address)
        {
            var board = new EthMotorBoard(address);
            foreach (var client in new[] { board.UdpClient, board.TcpClient })
            {
                try
                {
                    client.SendAndReceive("GET FIRMWARE_VERSION");
                    board.Client = client;
                    board.IsConnected = true;
                    if (!Devices.Any(d => d.Address == address))
                        Devices.Add(new Device { Address = address });
                    break;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"EthMotorBoard {address}: no answer over {(client.Tcp ? "TCP" : "UDP")}: {ex.Message}");
                }
            }
            return board;
        }

        /// <summary>
        /// How long CAN_TRANSMIT waits for the board's reply.
        /// </summary>
        public void SetCanTimeout(int milliseconds)
        {
            UdpClient.CanReadTimeout = milliseconds;
            TcpClient.CanReadTimeout = milliseconds;
        }

        /// <summary>
        /// Sends "CAN_TRANSMIT id w1 w2" and returns the board's reply: "length w1 w2" with the
        /// reply frame's two data words, or "ERR n". Throws when the board does not answer.
        /// </summary>
        public string CanTransmit(int id, string twoWords) => Client.SendAndReceive($"CAN_TRANSMIT {id} {twoWords}");
    }

    /// <summary>
    /// One command and its reply: over UDP one datagram each way, over TCP a connection per command
    /// and a single read of at most 1024 bytes.
    /// </summary>
    public class EthMotorBoardClient
    {
        public EthMotorBoardClient(string host, int port, bool tcp)
        {
            Host = host;
            Port = port;
            Tcp = tcp;
        }

        public string Host { get; }
        public int Port { get; }
        public bool Tcp { get; }
        public int ReadTimeout { get; set; } = 300;
        public int CanReadTimeout { get; set; } = 1200;
        public int WriteTimeout { get; set; } = 300;

        public string SendAndReceive(string command)
        {
            var timeout = command.StartsWith("CAN_TRANSMIT") ? CanReadTimeout : ReadTimeout;
            var request = Encoding.ASCII.GetBytes(command + "\r\n");
            if (Tcp)
            {
                using (var client = new TcpClient())
                {
                    if (!client.ConnectAsync(Host, Port).Wait(timeout))
                        throw new TimeoutException("No connection to " + Host + ":" + Port);
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    stream.ReadTimeout = timeout;
                    stream.WriteTimeout = WriteTimeout;
                    stream.Write(request, 0, request.Length);
                    var buffer = new byte[1024];
                    return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                }
            }
            // A socket per command, so a late reply to an earlier command is never read as this one's.
            using (var client = new UdpClient())
            {
                client.Client.ReceiveTimeout = timeout;
                client.Client.SendTimeout = WriteTimeout;
                client.Connect(Host, Port);
                client.Send(request, request.Length);
                IPEndPoint from = null;
                return Encoding.ASCII.GetString(client.Receive(ref from));
            }
        }
    }
}
