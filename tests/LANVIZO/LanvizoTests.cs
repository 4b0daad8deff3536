/*
 * Tests the LANVIZO message transport: protobuf objects sent between a real TCP client and server
 * on loopback, and the frame format written and read by the ASCII and protobuf reader-writers on
 * memory streams. A frame is a header, checked for validity, serialization type and data length,
 * followed by the payload, with an optional request id and gzip compression. Types maps type id 5
 * to Reading, so the protobuf reader-writer can rebuild the object at the receiving end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LANVIZO;
using LANVIZO.Transport.EasyTCP;
using ProtoBuf;
using Xunit;

namespace Mint.Tests.Lanvizo
{
    [ProtoContract]
    public class Reading
    {
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public double Value { get; set; }
    }

    public class LanvizoTests
    {
        /// <summary>
        /// Both ends use the same map, so an id written by one side resolves to the same type at
        /// the other.
        /// </summary>
        private static readonly Dictionary<uint, Type> Types = new Dictionary<uint, Type> { { 5, typeof(Reading) } };

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is read and released for the
            // server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void MessagesRoundTripBetweenClientAndServerOverTcp()
        {
            int port = FreePort();
            var atServer = new BlockingCollection<object>();
            var atClient = new BlockingCollection<object>();
            using (var server = new Server(port, new LANVIZOReaderWriter_ProtoBuf(Types)))
            using (var client = new Client(() => new IPEndPoint(IPAddress.Loopback, port), new LANVIZOReaderWriter_ProtoBuf(Types)))
            {
                var connected = new ManualResetEventSlim();
                // The test waits on this event before sending anything.
                client.OnConnected += (s, e) => connected.Set();
                client.OnMessageReceived += (s, e) => atClient.Add(e.Data.ReceivedObject);
                server.OnMessageReceived += (s, e) =>
                {
                    atServer.Add(e.Data.ReceivedObject);
                    // The server answers each message to the client it came from, so the client's
                    // collection receives exactly this reply.
                    server.SendDataToSingleClient(e.Client, new Reading { Name = "reply", Value = 2 });
                };
                Assert.True(connected.Wait(5000));

                client.SendMessage(new Reading { Name = "power", Value = 1.5 });

                Assert.True(atServer.TryTake(out var request, 5000));
                Assert.Equal(1.5, ((Reading)request).Value);
                Assert.True(atClient.TryTake(out var reply, 5000));
                Assert.Equal("reply", ((Reading)reply).Name);
                // Only this test's client is connected to the server.
                Assert.Equal(1, server.ConnectedClientsCount);
            }
        }

        [Fact]
        public void AsciiFrameCarriesItsHeaderAndPayload()
        {
            var rw = new LANVIZOReaderWriter_ASCII(Types);
            var mem = new MemoryStream();
            // 42 is the request id carried in the frame.
            rw.WriteToStream("hello", mem, 42);

            var header = new HeaderInfo(mem.ToArray().Take(HeaderInfo.HeaderLength).ToArray());
            Assert.True(header.IsValid);
            Assert.Equal(LANVIZOReaderWriter.SerializationType.ASCII, header.SerializationType);
            // DataLength counts payload bytes only: "hello" is 5.
            Assert.Equal(5u, header.DataLength);
            mem.Position = 0;
            var answer = rw.ReadFromStream(mem);
            Assert.Equal("hello", answer.ReceivedObject);
            Assert.Equal(42, answer.RequestId);
        }

        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            /// <summary>
            /// Hands out at most 5 bytes per call, so a reader that expected one Read to fill its
            /// buffer would get a short frame.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 5));
        }

        [Fact]
        public void GzipFrameIsSmallerAndReadsBack()
        {
            var rw = new LANVIZOReaderWriter_ProtoBuf(Types);
            var item = new Reading { Name = new string('a', 2000), Value = 3 };
            var plain = new MemoryStream();
            var zipped = new MemoryStream();
            rw.WriteToStream(item, plain);
            rw.WriteToStream(item, zipped, LANVIZOReaderWriter.CompressionType.gzip, LANVIZOReaderWriter.SerializationType.protobuf, 7);

            // 2000 repeated 'a' characters compress to less than a tenth of the plain frame.
            Assert.True(zipped.Length < plain.Length / 10);
            // A stream that hands over a few bytes per read still yields the whole frame.
            Assert.Equal(item.Name, ((Reading)rw.ReadFromStream(new TrickleStream(plain.ToArray())).ReceivedObject).Name);
            Assert.Equal(item.Name, ((Reading)rw.ReadFromStreamAsync(new TrickleStream(plain.ToArray()), CancellationToken.None).Result.ReceivedObject).Name);
            zipped.Position = 0;
            var answer = rw.ReadFromStream(zipped);
            Assert.Equal(item.Name, ((Reading)answer.ReceivedObject).Name);
            Assert.Equal(7, answer.RequestId);
        }

        [Fact]
        public void InvalidHeadersAreRejectedAndSignalsAreRecognised()
        {
            var rw = new LANVIZOReaderWriter_ASCII(Types);
            var mem = new MemoryStream();
            rw.WriteToStream("hello", mem);
            var corrupt = mem.ToArray();
            // A wrong first header byte makes the header invalid, and ReadFromStream returns null.
            corrupt[0] = (byte)'X';
            Assert.Null(rw.ReadFromStream(new MemoryStream(corrupt)));
            var tooLong = mem.ToArray();
            // Overwrites the size field, which follows the fixed header part, with MaxDataLength;
            // a frame of that length is rejected as well.
            BitConverter.GetBytes(HeaderInfo.MaxDataLength).CopyTo(tooLong, HeaderInfo.HeaderLengthWithoutSizePrefix);
            Assert.Null(rw.ReadFromStream(new MemoryStream(tooLong)));

            var signals = new MemoryStream();
            rw.SendHeartbeatOk(signals);
            rw.SendUnknownObjectReceived(signals);
            // The two signal frames lie one after the other and are read back in that order.
            signals.Position = 0;
            Assert.Equal(readFromStreamResult.HearbeatReceived, rw.ReadFromStream(signals).Result);
            Assert.Equal(readFromStreamResult.sentObjectNotUnderstood, rw.ReadFromStream(signals).Result);
        }
    }
}
