using System;
using System.Threading.Tasks;
using CanBusSimulation;
using CanProviders;
using CanProviders.Komodo;
using CanProviders.src.Titan;
using CanProviders.SysWorkXX;
using CanProviders.Topas4;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using FTD2XX_NET;
using SerialDeviceSimulation;
using Xunit;

namespace Mint.Tests.CanProviders
{
    /// <summary>
    /// Register access through each CAN supplier to a register board on the simulated bus. Titan
    /// needs stubs/SerialPort/pty_modem_lines.so preloaded.
    /// </summary>
    public class UniversalCanProviderTests
    {
        /// <summary>
        /// Id the simulated board is attached at; every register request in the theory is addressed
        /// to it.
        /// </summary>
        private const int BaseId = 0x200;

        [Theory]
        [InlineData("komodo")]
        [InlineData("sysworxx")]
        [InlineData("titan")]
        [InlineData("eth")]
        [InlineData("ethtcp")]
        [InlineData("topas4")]
        public void SetAndGetRegisterThroughSupplierRetryingUnansweredRequests(string name)
        {
            var board = new SimulatedCanBoard(BaseId).Attach();
            using (var ethBoard = new EthMotorBoardStandIn { AnswersUdp = name != "ethtcp" })
            using (var titan = new TitanAdapterStandIn())
            {
                // A hung exchange would block the test run, so the test bounds it.
                var run = Task.Run(() =>
                {
                    using (var supplier = Connect(name, ethBoard, titan))
                    using (var can = new UniversalCanProvider(supplier))
                    {
                        Assert.True(supplier.Connected);
                        // Writes -7 to register 0x101 at index 3 and reads it back as an int;
                        // index 4 was never written, so its read fails.
                        Assert.True(can.SetRegisterAndWaitForResponseAsInteger(BaseId, 0x101, 3, -7).Item1);
                        Assert.Equal(-7, can.GetRegisterAsInt(BaseId, 0x101, 3).Item2);
                        Assert.False(can.GetRegister(BaseId, 0x101, 4).Item1);
                        // With one fewer ignored request than the retry count, the last attempt is
                        // answered: if GetRegisterRetries were 3, the board would drop 2 requests
                        // and answer the third.
                        board.IgnoreRequests = can.GetRegisterRetries - 1;
                        Assert.Equal(Tuple.Create(true, -7), can.GetRegisterAsInt(BaseId, 0x101, 3));
                        // Ignoring as many requests as there are retries leaves every attempt
                        // unanswered, so the read reports failure.
                        board.IgnoreRequests = can.GetRegisterRetries;
                        Assert.False(can.GetRegisterAsInt(BaseId, 0x101, 3).Item1);
                    }
                });
                try
                {
                    // Bounds the whole exchange sequence at 20 s; Wait also rethrows an assertion
                    // failure raised inside the task, wrapped in an AggregateException.
                    Assert.True(run.Wait(TimeSpan.FromSeconds(20)), name + " did not finish");
                }
                finally
                {
                    // Undoes the static registrations, so the next theory case starts without this
                    // board or Titan adapter.
                    board.Detach();
                    FTDI.AttachedDevices.RemoveAll(d => d.ComPort == titan.PortName);
                }
            }
        }

        [Fact]
        public void Topas4PassThroughFailsOnErrorReplyAndUnknownBoard()
        {
            // The delegate captures the variable reply, so both changing Reponse and assigning a
            // new object below change what the next command receives.
            var reply = new PassTroughCommandReponse { Reponse = "1.0", TargetFound = true };
            var topas4 = new EthBoardViaTopas4(2, command => reply);
            // Connect succeeds only for the board number given to the constructor (2); number 3
            // finds nothing.
            Assert.False(topas4.Connect(3));
            Assert.True(topas4.Connect(2));
            reply.Reponse = "ERR 4";
            // An "ERR" reply counts as failure even though the target was found.
            Assert.False(topas4.SendMessageAndWaitForResponse(0x206, new byte[8]).Item1);
            reply = new PassTroughCommandReponse { Reponse = "8 1 2", TargetFound = false };
            // The reply text carries no error, but TargetFound being false is enough to fail the
            // exchange.
            Assert.False(topas4.SendMessageAndWaitForResponse(0x206, new byte[8]).Item1);
        }

        [Fact]
        public void EthMotorBoardWithoutBoardIsNotConnectedAndFramesFail()
        {
            var ethBoard = new EthMotorBoardStandIn();
            var address = ethBoard.Address;
            ethBoard.Dispose();
            var supplier = new global::CanProviders.EthMotorBoardSupplier.EthMotorBoardSupplier(EthMotorBoard.LoadDevice(address));
            Assert.False(supplier.Connect(0));
            Assert.False(new UniversalCanProvider(supplier).GetRegister(BaseId, 1, 0).Item1);
        }

        private class SilentSerialDevice : PtySerialDevice
        {
            /// <summary>
            /// Returning null sends no reply, so the wrapper has to stop waiting on its own.
            /// </summary>
            protected override byte[] Answer(string command) => null;
        }

        [Fact]
        public void TitanCommandWithoutAnswerReturnsInsteadOfHanging()
        {
            using (var device = new SilentSerialDevice())
            {
                var wrapper = new global::CanProviders.Titan.SerialPortWrapper();
                // GetSerialNumber is expected to give 0 when the device never answers; the 5 s
                // wait turns a hang into a failure.
                var run = Task.Run(() => Assert.Equal(0, wrapper.GetSerialNumber(device.PortName)));
                try
                {
                    Assert.True(run.Wait(TimeSpan.FromSeconds(5)), "GetSerialNumber hung");
                }
                finally
                {
                    wrapper.Dispose();
                }
            }
        }

        private class ModeRefusingTitan : TitanAdapterStandIn
        {
            protected override byte[] Answer(string command) => command == "O" ? new byte[] { 7 } : base.Answer(command);
        }

        [Fact]
        public void TitanOpenFailsWhenTheCanChannelDoesNotOpen()
        {
            using (var device = new ModeRefusingTitan())
            {
                var wrapper = new global::CanProviders.Titan.SerialPortWrapper();
                try
                {
                    Assert.False(wrapper.OpenSerialPort(device.PortName, TitanMode.Normal));
                }
                finally
                {
                    wrapper.Dispose();
                }
            }
        }

        [Fact]
        public void SysWorXxFailedWriteReleasesTheMutex()
        {
            var sysWorXx = new SysWorXxSupplier();
            sysWorXx.Connect(sysWorXx.GetAvailableDevices()[0].Id);
            // Disconnecting first makes the next send fail, which is the failure path under test.
            sysWorXx.Disconnect();
            Assert.False(sysWorXx.SendMessageAndWaitForResponse(BaseId + 6, new byte[8]).Item1);
            // SendMessage runs on another thread; if the failed call above had kept the mutex, it
            // would block there and the 5 s wait would fail.
            Assert.True(Task.Run(() => sysWorXx.SendMessage(BaseId + 6, new byte[8])).Wait(TimeSpan.FromSeconds(5)), "the mutex was kept");
        }

        private static ICyvotraCanSupplier Connect(string name, EthMotorBoardStandIn ethBoard, TitanAdapterStandIn titan)
        {
            switch (name)
            {
                case "komodo":
                    var komodo = new KomodoUsb2Can();
                    komodo.Connect(komodo.GetAvailableDevices()[0].Id);
                    return komodo;
                case "sysworxx":
                    var sysWorXx = new SysWorXxSupplier();
                    sysWorXx.Connect(sysWorXx.GetAvailableDevices()[0].Id);
                    return sysWorXx;
                case "titan":
                    FTDI.AttachedDevices.Add(new FTDI.SimulatedDevice { SerialNumber = "TI000002", Description = "USB to CAN bus adapter", ComPort = titan.PortName });
                    var titanCan = new TitanUSBToCanWrapper();
                    titanCan.Connect(titan.SerialNumber);
                    return titanCan;
                case "topas4":
                    var client = new EthMotorBoardClient("127.0.0.1", ethBoard.Port, false) { CanReadTimeout = 100 };
                    var topas4 = new EthBoardViaTopas4(1, command =>
                    {
                        try
                        {
                            return new PassTroughCommandReponse { Reponse = client.SendAndReceive(command.Command), TargetFound = true };
                        }
                        catch (Exception)
                        {
                            // A failed send or read yields null instead of throwing out of the
                            // delegate.
                            return null;
                        }
                    });
                    topas4.Connect(1);
                    return topas4;
                default:
                    var eth = new global::CanProviders.EthMotorBoardSupplier.EthMotorBoardSupplier(EthMotorBoard.LoadDevice(ethBoard.Address));
                    eth.Connect(0);
                    return eth;
            }
        }
    }
}
