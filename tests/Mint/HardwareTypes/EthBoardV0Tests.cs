/*
 * Drives the Eth V0 motor board service against an EthMotorBoardStandIn on a loopback address, and
 * provides helpers that other tests reuse: firmware images with a version in their tail, a fake
 * ARP table for board discovery, and a one-motor Eth configuration. The main test runs a board's
 * life in order: discovery and firmware update during Connect, moves, a stop, homing, shutter
 * switching, and an ambient sensor read through the same boards. The ARP table path is a static
 * field shared by all tests, so tests that change it set it back to the system path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CanBusSimulation;
using Mint.Abstractions.Services;
using Mint.Configuration;
using Mint.Hardware;
using Mint.Hardware.EthMotorBoardV0;
using Mint.Sensing;
using Mint.Services;
using Newtonsoft.Json;
using Xunit;

namespace Mint.Tests.Mint
{
    public class EthBoardV0Tests
    {
        /// <summary>
        /// Minimal injection object for AmbientSensorsService: only the sensing configuration and
        /// the connected boards are passed in.
        /// </summary>
        private class AmbientSensorsInputs : IAmbientSensorsServiceInjection
        {
            public SensingConfiguration Configuration { get; set; }
            public Dictionary<int, EthTopasBoard> EthMotorBoards { get; set; }
        }

        /// <summary>
        /// A firmware image whose last four bytes carry the version (major, minor, build in bytes 2, 1, 0).
        /// </summary>
        internal static byte[] Image(int major, int minor, int size)
        {
            var image = new byte[size];
            // Seeding Random with the size makes the filler bytes the same for equal sizes, so
            // images are repeatable.
            new Random(size).NextBytes(image);
            // The version word overwrites the last four bytes in machine byte order; for Image(4,
            // 5, 3000) the value is 0x00040500, which on a little-endian machine puts 00, 05, 04,
            // 00 in bytes 2996 to 2999, the build byte being zero.
            BitConverter.GetBytes((major << 16) | (minor << 8)).CopyTo(image, size - 4);
            return image;
        }

        internal static void WriteImage(string name, int major, int minor, int size)
        {
            // The Firmware folder may not exist yet in a fresh resources folder, so it is created
            // first; an existing file of the same name is overwritten.
            Directory.CreateDirectory(Path.Combine(ApplicationFolders.ResourcesFolder, "Firmware"));
            File.WriteAllBytes(Path.Combine(ApplicationFolders.ResourcesFolder, "Firmware", name), Image(major, minor, size));
        }

        /// <summary>
        /// Points the ARP lookup at a table listing the given boards (none: no neighbours).
        /// </summary>
        internal static void ArpTable(params string[] addresses)
        {
            var arp = Path.GetTempFileName();
            // The header line comes first and each address gets one row with a fixed hardware
            // address; with no addresses the table holds only the header.
            File.WriteAllText(arp, "IP address       HW type     Flags       HW address            Mask     Device\n"
                + string.Concat(addresses.Select(d => d + "        0x1         0x2         02:00:00:00:00:02     *        lo\n")));
            // This static setting is global for the process and stays in effect for later tests
            // until it is reset.
            EthMotorBoardFinder.LinuxArpTableFile = arp;
        }

        /// <summary>
        /// The address is spliced into the JSON as is: one board at index 0 and one motor M0 on
        /// socket M2 with Factor 100, MaximalVelocity 20000 and ZeroOffset 10.
        /// </summary>
        internal static HardwareConfiguration EthConfiguration(string address) => JsonConvert.DeserializeObject<HardwareConfiguration>(@"{""HardwareType"":""Eth_V0"",""MotorBoards"":[{""Index"":0,""Address"":""" + address + @"""}],
                ""Motors"":[{""Index"":0,""Title"":""M0"",""HardwareType"":""Eth_V0"",""MotorBoardIndex"":0,""Socket"":""M2"",""Factor"":100,""MinimalVelocity"":10,""MaximalVelocity"":20000,""Acceleration"":100,""MaximalPosition"":100000,""ZeroOffset"":10}]}");

        [Fact]
        public void SpeedInBoardUnitsIsTheInverseOfThePhysicalSpeed()
        {
            var conf = EthConfiguration("127.0.0.2");
            using (var service = new EthMotorBoardServiceV0(conf, new Dictionary<int, int> { { 0, 1000 } }, "SN1"))
            {
                var motor = conf.GetMotorConfiguration(0);
                // Converting 20000 to physical units and back lands on 19968, so the two
                // conversions are inverse only up to this rounding loss.
                Assert.Equal(19968, service.ConvertSpeedToBoardUnits(0, service.ConvertSpeedToPhysicalUnits(0, 20000, motor), motor));
            }
        }

        [Fact]
        public void EthBoardUpdatesFirmwareThenMovesStopsHomesAndSwitchesShutter()
        {
            // The board is found in the ARP table (a copy naming the stand-in) and by discovery.
            ArpTable("127.0.0.2");
            // The firmware image is 4.5 and the bootloader image 4.20; both are written before
            // Connect so the service finds them.
            WriteImage("EthMotorBoardFirmwareLast.bin", 4, 5, 3000);
            WriteImage("EthMotorBoardBootloaderLast.bin", 4, 20, 600);
            var conf = EthConfiguration("127.0.0.2");
            // The board starts at firmware 4.2, below the written image, so Connect is expected to
            // push the update.
            using (var board = new EthMotorBoardStandIn(IPAddress.Parse("127.0.0.2"), 80) { FirmwareVersion = "4.2" })
            using (var service = new EthMotorBoardServiceV0(conf, new Dictionary<int, int> { { 0, 1000 } }, "SN1"))
            using (var motor = new MotorController(0, service, conf.GetMotorConfiguration))
            using (var shutters = new EthV0ShutterInterlockService(service.GetBoards))
            {
                Assert.True(service.Connect());
                // 4.2 is older than the shipped 4.5 image: it went over TFTP and the board restarted with it.
                Assert.Equal("4.5.0", board.FirmwareVersion);
                // The dictionary given to the service supplies 1000 for motor 0, the position the
                // controller must report once available.
                Assert.True(MintTestData.WaitUntil(() => motor.IsAvailable && motor.ActualPosition == 1000));

                // With Factor 100, 20 units are 2000 board positions.
                motor.TargetPositionInUnits = 20;
                Assert.True(MintTestData.WaitUntil(() => motor.ActualPosition == 2000));

                // A far target keeps the motor moving long enough to be stopped part way; the
                // first 300 ms let it come to rest after the stop, and the next 200 ms show that
                // the position no longer changes.
                motor.TargetPosition = 90000;
                Assert.True(MintTestData.WaitUntil(() => motor.ActualPosition > 3000));
                motor.StopMoving();
                Thread.Sleep(300);
                int stoppedAt = motor.ActualPosition;
                Thread.Sleep(200);
                Assert.Equal(stoppedAt, motor.ActualPosition);
                Assert.InRange(stoppedAt, 3000, 60000);

                motor.StartHoming();
                // Homing takes longer than a move, so the wait is raised to 15 seconds.
                Assert.True(MintTestData.WaitUntil(() => motor.LastHomingResult != null, 15000));
                Assert.True(motor.LastHomingResult.IsSuccess);

                shutters.Connect();
                // With the position sensor enabled, the closed state comes from the sensor, so the
                // waits below follow the reported shutter position rather than the command.
                shutters.SetHasPositionSensor(0, true);
                shutters.OpenCloseShutter(0, true);
                Assert.True(MintTestData.WaitUntil(() => !shutters.AreAllShuttersStrictlyClosed()));
                shutters.OpenCloseShutter(0, false);
                Assert.True(MintTestData.WaitUntil(() => shutters.AreAllShuttersStrictlyClosed()));

                // An analog ambient sensor on the board's last ADC socket gets readings.
                var sensing = new SensingConfiguration();
                // Index 3 is the value the readiness check below looks for.
                sensing.AmbientSensors.Add(new AmbientSensorConfiguration { Index = 3, Name = "Box", HardwareType = AbmientSensorHardwareType.EthMotorBoardADCThermistor10k_V0, EthAnalogSocket = EthMotorBoardDiodeSocketEnum.A7 });
                using (var ambient = new AmbientSensorsService(new AmbientSensorsInputs { Configuration = sensing, EthMotorBoards = service.GetBoards() }, null, new AmbientLogsConfig(), "SN1"))
                {
                    ambient.Connect();
                    Assert.True(MintTestData.WaitUntil(() => ((IAmbientSensorsService)ambient).GetState().Sensors.Any(d => d.Index == 3 && d.IsCurrentlyActive)));
                }
            }
            // Put the ARP path back to the system table for the tests that follow.
            EthMotorBoardFinder.LinuxArpTableFile = "/proc/net/arp";
        }
    }
}
