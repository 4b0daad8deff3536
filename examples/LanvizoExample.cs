/*
 * Runs a LANVIZO server and client over loopback in one process and sends two messages each way
 * through a gzip reader/writer. Both ends share a map from id 1 to Reading. The receive handlers
 * push text lines into a blocking queue. The main thread waits for the client's connect event
 * before sending, then takes exactly four lines, each with a timeout. Returns 0 on success, or 1
 * if the connection or any message times out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LANVIZO;
using LANVIZO.Transport.EasyTCP;
using ProtoBuf;

namespace Examples
{
    /// <summary>
    /// Starts a LANVIZO server on a loopback port, connects a client, sends a protobuf and an ASCII message
    /// with gzip each way and prints what arrives. Argument: the port (default: a free one).
    /// </summary>
    internal static class LanvizoExample
    {
        /// <summary>
        /// Reading is serialized by protobuf tags 1 and 2 rather than by name, so changing a tag
        /// breaks exchange with peers that use the old one.
        /// </summary>
        [ProtoContract]
        public class Reading
        {
            [ProtoMember(1)] public string Name { get; set; }
            [ProtoMember(2)] public double Value { get; set; }
            public override string ToString() => "Reading " + Name + " = " + Value;
        }

        /// <summary>
        /// Writes strings as ASCII and everything else as protobuf, both gzip-compressed.
        /// </summary>
        private class GzipReaderWriter : LANVIZOReaderWriter, IDMAGReaderWriterWithSerComp
        {
            /// <summary>
            /// The id-to-type map goes to the base reader/writer; server and client here each get
            /// their own instance built from the same map.
            /// </summary>
            public GzipReaderWriter(Dictionary<uint, Type> serializables) : base(serializables)
            {
            }

            public void WriteToStream<T>(T objectToSend, Stream stream, int requestId = 0) where T : class
            {
                // Example: "HELLO FROM CLIENT" is sent as ASCII, a Reading as protobuf; both go
                // through the base overload with gzip compression.
                var serialization = objectToSend is string ? SerializationType.ASCII : SerializationType.protobuf;
                WriteToStream(objectToSend, stream, CompressionType.gzip, serialization, requestId);
            }
        }

        public static int Run(string[] args)
        {
            // int.Parse throws on a non-numeric port argument.
            int port = args.Length > 0 ? int.Parse(args[0]) : FreePort();
            var types = new Dictionary<uint, Type> { { 1, typeof(Reading) } };
            var received = new BlockingCollection<string>();
            using (var server = new Server(port, new GzipReaderWriter(types)))
            using (var client = new Client(() => new IPEndPoint(IPAddress.Loopback, port), new GzipReaderWriter(types)))
            {
                var connected = new System.Threading.ManualResetEventSlim();
                client.OnConnected += (s, e) => connected.Set();
                // Handlers may run on transport threads; BlockingCollection lets them add while
                // the main thread takes, without extra locking.
                server.OnMessageReceived += (s, e) => received.Add("server received: " + e.Data.ReceivedObject);
                client.OnMessageReceived += (s, e) => received.Add("client received: " + e.Data.ReceivedObject);
                Console.WriteLine("server listening on 127.0.0.1:" + port);
                // Waits up to 5000 ms for the connect event before anything is sent.
                if (!connected.Wait(5000))
                {
                    Console.WriteLine("client did not connect");
                    return 1;
                }
                Console.WriteLine("client connected");

                client.SendMessage(new Reading { Name = "power", Value = 1.25 });
                client.SendMessage("HELLO FROM CLIENT");
                server.SendDataToAllClients(new Reading { Name = "wavelength", Value = 800 });
                server.SendDataToAllClients("HELLO FROM SERVER");
                // Four lines are expected, two per direction; the order across directions is not
                // fixed, so lines are printed as they arrive.
                for (int i = 0; i < 4; i++)
                {
                    if (!received.TryTake(out var line, 5000))
                    {
                        Console.WriteLine("timed out waiting for messages");
                        return 1;
                    }
                    Console.WriteLine(line);
                }
                Console.WriteLine("server has " + server.ConnectedClientsCount + " client(s)");
            }
            return 0;
        }

        private static int FreePort()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped again so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
