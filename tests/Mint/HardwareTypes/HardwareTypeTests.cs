/*
 * Runs several motor board services against simulated hardware (SimulatedCanBoard behind a Komodo
 * CAN adapter, SimulatedTopas3Board over WinUSB, EthMotorBoardStandIn over the network) and the PI
 * service, and checks that they connect and move motors. Configurations are assembled from JSON
 * text by Configuration and Motor, and ConnectAndMove then drives a service as the program does:
 * controllers first, then Connect, then one move per motor. Simulated boards are attached before
 * the service connects and detached in finally blocks, so later tests start without them. Further
 * tests cover homing before Connect, the Topas3 V0 ini round trip, ThermoLogger firmware and a
 * mixed Eth and piezo service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CanBusSimulation;
using CanProviders;
using CanProviders.Komodo;
using Mint.Abstractions.Services;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Hardware.HarpiaV0;
using Mint.Hardware.PI;
using Mint.Hardware.PiezoV0;
using Mint.Hardware.ThermoLogger;
using Mint.Hardware.Topas3;
using Newtonsoft.Json;
using winusbdotnet;
using Xunit;

namespace Mint.Tests.Mint
{
    public class HardwareTypeTests
    {
        /// <summary>
        /// Boards and motors arrive as ready JSON fragments, comma-separated when there are
        /// several.
        /// </summary>
        private static HardwareConfiguration Configuration(string type, string boards, string motors) => JsonConvert.DeserializeObject<HardwareConfiguration>(
            @"{""HardwareType"":""" + type + @""",""MotorBoards"":[" + boards + @"],""Motors"":[" + motors + "]}");

        /// <summary>
        /// Every motor gets socket M1 and fixed speed limits; extra is appended after these keys,
        /// so a repeated key such as Socket or Title overrides the default, which the Harpia and
        /// Topas3 V0 tests rely on.
        /// </summary>
        private static string Motor(int index, string type, int board, string extra = "") =>
            @"{""Index"":" + index + @",""Title"":""M" + index + @""",""HardwareType"":""" + type + @""",""MotorBoardIndex"":" + board + @",""Socket"":""M1"",""Factor"":100,""MinimalVelocity"":10,""MaximalVelocity"":20000,""Acceleration"":100,""MaximalPosition"":100000" + extra + "}";

        /// <summary>
        /// As the program does: a controller per motor, then Connect; each motor is driven to a new
        /// position and the hardware must report it.
        /// </summary>
        private static void ConnectAndMove(IMotorHardwareService service, HardwareConfiguration conf, params int[] motors)
        {
            // Controllers exist before Connect, in the order the summary describes; they are
            // disposed in finally even when an assertion fails, while the service itself stays
            // with the caller.
            var controllers = motors.Select(d => new MotorController(d, service, conf.GetMotorConfiguration)).ToList();
            try
            {
                Assert.True(service.Connect());
                foreach (var motor in controllers)
                {
                    Assert.True(MintTestData.WaitUntil(() => motor.IsAvailable));
                    // Each motor gets its own target, 3000 for motor 0 and 3001 for motor 1, so a
                    // position reported for the wrong motor does not pass.
                    motor.TargetPosition = 3000 + motor.Index;
                    Assert.True(MintTestData.WaitUntil(() => motor.ActualPosition == 3000 + motor.Index));
                }
            }
            finally
            {
                controllers.ForEach(d => d.Dispose());
            }
        }

        /// <summary>
        /// A piezo board with firmware 1.2.3 (positions in register 519, set without motion through 520),
        /// axis 0 idle (515).
        /// </summary>
        private static SimulatedCanBoard PiezoBoard()
        {
            // Attach makes the board visible on the simulated bus; each caller detaches it when
            // done.
            var board = new SimulatedCanBoard(PiezoMotorBoardV0.DefaultBoardBaseID).Attach();
            board.Registers[(2, 0)] = 0x010203;
            board.Registers[(1, 0)] = 0x010000;
            board.Registers[(515, 0)] = 0;
            // A write to 520 is also stored in 519, so a position set without motion reads back as
            // the actual position.
            board.WriteAlsoSets[520] = 519;
            return board;
        }

        [Fact]
        public void PiBoardReferencesAndMovesThroughGcs2()
        {
            var conf = Configuration("PI_V0", @"{""Index"":0,""Address"":""117000001""}", Motor(0, "PI_V0", 0, @",""NativeUnitsToStepsMultiplier"":1000"));
            using (var service = new PIBoardV0MotorsService(conf, new Dictionary<int, int> { { 0, 1000 } }))
            {
                ConnectAndMove(service, conf, 0);
            }
        }

        [Fact]
        public void PiezoBoardMovesThroughKomodoCan()
        {
            var board = PiezoBoard();
            var conf = Configuration("Piezo_V0", @"{""Index"":0,""Address"":""K0""}", Motor(0, "Piezo_V0", 0, @",""PiezoType"":""SlipStick"""));
            var disposables = new List<System.IDisposable>();
            try
            {
                // The service calls this factory with a board address and gets back a provider
                // over an already connected Komodo; each adapter opened is kept so the finally
                // block can dispose it after the service.
                using (var service = new PiezoMotorBoardServiceV0(conf, new Dictionary<int, int>(), address =>
                {
                    var komodo = new KomodoUsb2Can();
                    komodo.Connect(0);
                    disposables.Add(komodo);
                    return new UniversalCanProvider(komodo);
                }))
                {
                    ConnectAndMove(service, conf, 0);
                }
            }
            finally
            {
                // Adapters are disposed only after the service's using block has ended, and the
                // board is detached last.
                disposables.ForEach(d => d.Dispose());
                board.Detach();
            }
        }

        [Fact]
        public void HarpiaBoardsMoveThroughKomodoCan()
        {
            // Board at CAN base 448, where both configured boards look: serial number, motors 0 and 1
            // idle, no switch pressed, both enabled; a GoTo (0x30) or position write lands in the
            // position register (0x11).
            var board = new SimulatedCanBoard(448).Attach();
            board.Registers[(0x01, 0)] = 1234;
            foreach (var socket in new[] { 0, 1 })
            {
                board.Registers[(0x10, socket)] = 0;
                board.Registers[(0x20, socket)] = 0;
                board.Registers[(0x21, socket)] = 3;
            }
            // Both the GoTo and the position write feed the position register, so either way of
            // moving reads back as reached.
            board.WriteAlsoSets[0x30] = 0x11;
            board.WriteAlsoSets[0x31] = 0x11;
            var conf = Configuration("Harpia_V0", @"{""Index"":0,""Address"":""K0""},{""Index"":1,""Address"":""K1""}",
                Motor(0, "Harpia_V0", 0) + "," + Motor(1, "Harpia_V0", 1, @",""Socket"":""M2"""));
            var komodo = new KomodoUsb2Can();
            try
            {
                komodo.Connect(0);
                using (var service = new HarpiaV0MotorBoard(conf, new Dictionary<int, int>(), komodo))
                {
                    // The current is not readable on this board, which is refused without failing
                    // the board.
                    Assert.Throws<NotSupportedException>(() => service.GetMotorCurrent(0));

                    // Both boards look at the same CAN base, so both motors are served by the one
                    // simulated board.
                    ConnectAndMove(service, conf, 0, 1);

                    // A board that stops answering is reported from the poll.
                    HardwareErrorOccuredArgs error = null;
                    // Subscribing before Detach ensures that the error raised by the next failed
                    // poll is caught.
                    service.HardwareErrorOccured.Subscribe(d => error = d);
                    // Detaching while the service still runs makes the board stop answering; the
                    // finally block detaches it once more.
                    board.Detach();
                    Assert.True(MintTestData.WaitUntil(() => error != null));
                }
            }
            finally
            {
                komodo.Dispose();
                board.Detach();
            }
        }

        [Fact]
        public void HomingBeforeConnectEndsAsFailed()
        {
            // None of these services is connected, so each homing request must end on its own with
            // a failed result.
            var services = new MotorBoardMotorsServiceBase[]
            {
                new HarpiaV0MotorBoard(Configuration("Harpia_V0", @"{""Index"":0,""Address"":""K0""}", Motor(0, "Harpia_V0", 0)), new Dictionary<int, int>(), new KomodoUsb2Can()),
                new EthMotorBoardServiceV0(EthBoardV0Tests.EthConfiguration("127.0.0.2"), new Dictionary<int, int>(), "SN1"),
                new Topas3BoardV1MotorService(Configuration("Topas3_V0", @"{""Index"":0,""Address"":""0"",""Topas3Address"":""T3U09""}", Motor(0, "Topas3_V0", 0)), new Dictionary<int, int>()),
            };
            foreach (var service in services)
            {
                using (service)
                {
                    MotorHomingResult homing = null;
                    // Only events carrying a finished result overwrite homing, so a later event
                    // without one keeps the result already seen.
                    service.MotorIsHomingChanged.Subscribe(d => homing = d.HomingFinishedResult ?? homing);
                    service.StartHomingProcedure(0, 0, 1000, 1000);
                    // The service type name is the failure message, naming which of the three did
                    // not finish.
                    Assert.True(MintTestData.WaitUntil(() => !service.GetMotorIsHoming(0) && homing != null), service.GetType().Name);
                    Assert.False(homing.IsSuccess);
                }
            }
        }

        [Fact]
        public void Topas3V1BoardMovesThroughWinUsb()
        {
            // The simulated board's serial matches Topas3Address in the configuration, which is
            // how the service is expected to find it.
            var board = new SimulatedTopas3Board("T3U01").Attach();
            var conf = Configuration("Topas3_V0", @"{""Index"":0,""Address"":""0"",""Topas3Address"":""T3U01""}", Motor(0, "Topas3_V0", 0, @",""MaximalVelocity"":4000,""PulseDivision"":2,""RampDivision"":3,""StepDivision"":3"));
            try
            {
                using (var service = new Topas3BoardV1MotorService(conf, new Dictionary<int, int> { { 0, 1000 } }))
                {
                    ConnectAndMove(service, conf, 0);
                }
            }
            finally
            {
                board.Detach();
            }
        }

        [Fact]
        public void Topas3V0WritesBoardIniTheConverterReadsBackThenNeedsTopasApi()
        {
            var conf = Configuration("Topas3_V0", @"{""Index"":0,""Address"":""T3SN1""}", Motor(0, "Topas3_V0", 0, @",""Title"":""Crystal"",""PulseDivision"":2,""RampDivision"":3,""StepDivision"":3,""Current"":600"));
            // ForceNoDUSB is set on the configuration before the service is built from it.
            conf.ForceNoDUSB = true;
            using (var service = new Topas3BoardV0MotorService(conf, new Dictionary<int, int> { { 0, 1234 } }))
            {
                // TopasAPI.dll is a Windows driver library: the board cannot be opened here.
                Assert.Throws<System.DllNotFoundException>(() => service.Connect());
            }

            // Connect is expected to have written T3SN1.ini under the temp folder before failing
            // on the missing library; the converter reads that file back.
            var converted = Topas3ToTopas4ConfigurationConverter.ConvertFromTopas3IniFile(Path.Combine(ApplicationFolders.TempFolder, "Topas3IniFiles", "T3SN1.ini"));
            Assert.Equal("T3SN1", converted.SerialNumber);
            var motor = (Topas3MotorConfiguration)Assert.Single(converted.HardwareConfiguration.Motors);
            // Factor comes back as a double, hence 100d; Title is Crystal because the extra key
            // overrides the default M0.
            Assert.Equal(new object[] { "Crystal", 100d, 100000, 2, 3, 3, 600 }, new object[] { motor.Title, motor.Factor, motor.MaximalPosition, motor.PulseDivision, motor.RampDivision, motor.StepDivision, motor.Current });
        }

        [Fact]
        public void ThermoLoggerReadsSensorsAndTakesNewFirmware()
        {
            // An ARP table with only its header, so no neighbours are listed.
            EthBoardV0Tests.ArpTable();
            var address = IPAddress.Parse("127.0.0.4");
            try
            {
                // The Identifier makes the EthMotorBoardStandIn answer as a ThermoLogger, starting
                // at firmware 1.2.
                using (var stand = new EthMotorBoardStandIn(address, 80) { Identifier = "ThermoLogger", FirmwareVersion = "1.2" })
                {
                    var logger = new ThermoLoggerBoardV0(address);
                    Assert.True(logger.IsConnected);
                    var reading = logger.GetSensorReading(0);
                    Assert.True(reading.HasSensor0);
                    Assert.False(reading.HasSensor1);
                    Assert.Equal(21.5, reading.Temperature0);

                    // Image(1, 3, 1100) carries version 1.3 with build 0, which the board
                    // afterwards reports as 1.3.0; Result blocks until the update task ends.
                    var update = new ThermoLoggerBoardFirmwareUpdate().UpdateFW(EthBoardV0Tests.Image(1, 3, 1100), address, CancellationToken.None).Result;
                    // The update's Error text becomes the failure message.
                    Assert.True(update.IsSuccess, update.Error);
                    Assert.Equal("1.3.0", stand.FirmwareVersion);
                }
            }
            finally
            {
                EthMotorBoardFinder.LinuxArpTableFile = "/proc/net/arp";
            }
        }

        [Fact]
        public void MixedServiceRunsEthMotorAndPiezoTunnelledThroughTheEthBoard()
        {
            EthBoardV0Tests.ArpTable();
            EthBoardV0Tests.WriteImage("EthMotorBoardFirmwareLast.bin", 4, 5, 3000);
            var piezo = PiezoBoard();
            // Board 0 is the Eth board at its network address; board 1 carries the piezo motor
            // under the address B0, which the test expects to reach through the Eth board whose
            // BoardName is B.
            var conf = Configuration("Mixed_V0", @"{""Index"":0,""Address"":""127.0.0.3""},{""Index"":1,""Address"":""B0""}",
                Motor(0, "Eth_V0", 0) + "," + Motor(1, "Piezo_V0", 1, @",""PiezoType"":""SlipStick"""));
            try
            {
                // The board already runs 4.5.0, the same version as the image written above.
                using (var eth = new EthMotorBoardStandIn(IPAddress.Parse("127.0.0.3"), 80) { FirmwareVersion = "4.5.0", BoardName = "B" })
                using (var service = new MixedHardwareMotorsService(conf, new Dictionary<int, int>(), "SN1"))
                {
                    ConnectAndMove(service, conf, 0, 1);
                }
            }
            finally
            {
                // Detach the piezo board and restore the ARP path even when the test fails.
                piezo.Detach();
                EthMotorBoardFinder.LinuxArpTableFile = "/proc/net/arp";
            }
        }
    }
}
