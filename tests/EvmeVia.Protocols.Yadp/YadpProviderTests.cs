/*
 * Checks the Yadp framing and the command/response exchange between two providers. Wire connects
 * two providers directly: each frame one of them sends is added to the other's buffer and
 * processed right away, so a SendCommand gets its response within the same call chain. Incoming
 * frames reach the event handlers through AddRawData followed by ProcessRawData. The tests cover
 * the frame layout and its CRC, resynchronising after noise or a bad CRC, a frame split across two
 * reads, a handler that throws, and a reply whose index does not match the command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using EvmeVia.Protocols.Yadp;
using Xunit;

namespace Mint.Tests.Yadp
{
    public class YadpProviderTests
    {
        /// <summary>
        /// Each frame a provider sends is fed at once to the other one, as a transport would deliver it.
        /// </summary>
        private static void Wire(YadpProvider sender, YadpProvider receiver)
        {
            sender.SetSendingFunction(data =>
            {
                // The whole frame is handed over at once, and ProcessRawData then raises the
                // receiver's events synchronously.
                receiver.AddRawData(data, 0, data.Length);
                receiver.ProcessRawData();
            });
        }

        [Fact]
        public void MasterSetsAndGetsSlaveRegistersAndReceivesItsBroadcast()
        {
            var master = new YadpProvider();
            var slave = new YadpProvider();
            Wire(master, slave);
            Wire(slave, master);
            var registers = new Dictionary<int, byte[]>();
            slave.SetRegisterCommandsReceived += (s, e) =>
            {
                var c = e.SetRegisterCommands[0];
                // The slave keys its registers by address × 256 + index. For example, 0x0304 with
                // index 5 is stored under 772 × 256 + 5 = 197637.
                registers[c.RegisterAddress * 256 + c.Index] = c.Value;
                slave.SendResponse(new SetRegisterResponse(c.RegisterAddress, ResponseResult.Ok, c.Index, c.Volatile, c.Destination));
            };
            slave.GetRegisterCommandsReceived += (s, e) =>
            {
                var c = e.GetRegisterCommands[0];
                // The get request has to find exactly the key the earlier set wrote; a missing key
                // would throw inside the handler.
                slave.SendResponse(GetRegisterResponse.FromCommand(c, ResponseResult.Ok, registers[c.RegisterAddress * 256 + c.Index]));
            };
            IBroadcastRegister broadcast = null;
            master.BroadcastRegistersReceived += (s, e) => broadcast = e.BroadcastRegisters[0];

            // SendCommand returns only once the matching response has come back, and with Wire
            // that happens within this call.
            var set = master.SendCommand(new SetRegisterCommand(0x0304, new byte[] { 1, 2, 3 }, index: 5));
            var get = master.SendCommand(new GetRegisterCommand(0x0304, index: 5));
            slave.SendBroadcast(new BroadcastRegister(0x0A0B, new byte[] { 9, 8 }, 1, 0, 7));

            Assert.Equal(ResponseResult.Ok, set.Result);
            Assert.Equal(ResponseResult.Ok, get.Result);
            Assert.Equal(new byte[] { 1, 2, 3 }, get.Value);
            Assert.Equal((byte)5, get.Index);
            Assert.Equal(0x0A0B, broadcast.RegisterAddress);
            Assert.Equal(new byte[] { 9, 8 }, broadcast.Value);
            Assert.Equal((byte)7, broadcast.Destination);
        }

        [Fact]
        public void AHandlerThatThrowsDoesNotStopLaterProcessing()
        {
            var provider = new YadpProvider();
            var received = new List<IGetRegisterCommand>();
            var first = true;
            provider.GetRegisterCommandsReceived += (s, e) =>
            {
                if (first)
                {
                    first = false;
                    throw new InvalidOperationException();
                }
                received.AddRange(e.GetRegisterCommands);
            };
            var packet = new GetRegisterCommand(0x2222).FullPacket;
            provider.AddRawData(packet, 0, packet.Length);
            // The handler's exception comes out of ProcessRawData itself. The second copy of the
            // frame shows that the provider still parses frames afterwards.
            Assert.Throws<InvalidOperationException>(() => provider.ProcessRawData());
            provider.AddRawData(packet, 0, packet.Length);
            provider.ProcessRawData();
            Assert.Equal(0x2222, Assert.Single(received).RegisterAddress);
        }

        [Fact]
        public void FrameIsStartLengthPayloadAndCcittFalseCrcLittleEndian()
        {
            // 0x29B1 is the published CRC-16/CCITT-FALSE check value for the ASCII string
            // "123456789".
            Assert.Equal(0x29B1, YadpProvider.CalculateCrc16(Encoding.ASCII.GetBytes("123456789"), 0, 9));
            // The frame starts with 0xAA and gives the payload length as two little-endian bytes
            // (06 00). The six payload bytes follow, with the address 0x1234 sent as 34 12, and
            // the CRC comes last, low byte first.
            Assert.Equal(new byte[] { 0xAA, 0x06, 0x00, 0x01, 0x07, 0x34, 0x12, 0x02, 0x00, 0x62, 0xE0 },
                new GetRegisterCommand(0x1234, 2, 0, 7).FullPacket);
        }

        [Fact]
        public void BadCrcAndNoiseAreSkippedAndASplitFrameIsParsedOnceComplete()
        {
            var provider = new YadpProvider();
            var received = new List<IGetRegisterCommand>();
            provider.GetRegisterCommandsReceived += (s, e) => received.AddRange(e.GetRegisterCommands);
            var corrupt = new GetRegisterCommand(0x1111).FullPacket;
            // Flipping every bit of the last CRC byte leaves the frame well formed, but it no
            // longer passes the CRC check.
            corrupt[corrupt.Length - 1] ^= 0xFF;
            var good = new GetRegisterCommand(0x2222).FullPacket;

            // The noise includes a stray 0xAA start byte. The test expects that neither the noise
            // nor the corrupt frame produces a command or keeps the good frame from parsing.
            provider.AddRawData(new byte[] { 0x00, 0xAA, 0x55 }, 0, 3);
            provider.AddRawData(corrupt, 0, corrupt.Length);
            provider.AddRawData(good, 0, 4);
            // Only the first 4 bytes of the good frame are in the buffer at this point, so nothing
            // can be parsed yet.
            provider.ProcessRawData();
            Assert.Empty(received);

            // Once the remaining bytes arrive, the buffered start of the frame and its end are
            // parsed together as exactly one command.
            provider.AddRawData(good, 4, good.Length - 4);
            provider.ProcessRawData();
            Assert.Equal(0x2222, Assert.Single(received).RegisterAddress);
        }

        [Fact]
        public void ReplyForAnotherIndexDoesNotReleaseTheCommandWhichTimesOut()
        {
            var master = new YadpProvider { WaitTimeout = TimeSpan.FromMilliseconds(300) };
            var slave = new YadpProvider();
            Wire(master, slave);
            Wire(slave, master);
            slave.GetRegisterCommandsReceived += (s, e) =>
                slave.SendResponse(new GetRegisterResponse(e.GetRegisterCommands[0].RegisterAddress, new byte[] { 1 }, ResponseResult.Ok, 9));

            var watch = Stopwatch.StartNew();
            var response = master.SendCommand(new GetRegisterCommand(0x0042, index: 1));

            Assert.Equal(ResponseResult.TimeOut, response.Result);
            Assert.Empty(response.Value);
            // With a 300 ms wait timeout, the call has to return no sooner than about half of that
            // and well within 2 s.
            Assert.InRange(watch.ElapsedMilliseconds, 150, 2000);
        }
    }
}
