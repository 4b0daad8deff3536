/*
 * Checks hardware drivers against simulated devices: a Harpia quadrant ADC board on a CAN bus
 * reached through CanProviderShim, an E0171104 timing chip over simulated FTDI SPI, and a timing
 * controller on a pseudo-terminal. ListLogger keeps the logged messages so tests can assert on
 * them or show them in failure messages. Each test that registers a board or FTDI device removes
 * it again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CanBusSimulation;
using CanProviders;
using CanProviders.SysWorkXX;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using FTD2XX_NET;
using SerialDeviceSimulation;
using Xunit;

namespace Mint.Tests.EvmeViaHardware
{
    public class EvmeViaHardwareTests
    {
        private class ListLogger : List<string>, ILogger
        {
            public void LogEvent(string message) => Add(message);
        }

        [Fact]
        public void HarpiaAdcBoardReadsAndSetsRegistersOverCanProviderShim()
        {
            var board = new SimulatedCanBoard(0x1A8).Attach();
            // Seeded registers are keyed by (register, index); the test expects 1234567 back as
            // hardware version "E12-345-67" and the bytes 01 02 03 as firmware "1.2.3".
            board.Registers[(1, 0)] = 1234567;
            board.Registers[(2, 0)] = 0x010203;
            // Stores the raw bit pattern of the float 0.75 as an unsigned integer at index 4,
            // which GetVoltage(4) is expected to read back as 0.75.
            board.Registers[(0x206, 4)] = BitConverter.ToUInt32(BitConverter.GetBytes(0.75f), 0);
            var can = new SysWorXxSupplier();
            can.GetAvailableDevices();
            can.Connect(0);
            try
            {
                var adc = new HarpiaQuadrantAdcBoard(new CanProviderShim(can), new ListLogger());
                adc.Initialize();
                Assert.True(adc.Connected);
                Assert.Equal("1.2.3", adc.FirmwareVersion);
                Assert.Equal("E12-345-67", adc.HardwareVersion);
                adc.SetTriggerSource(HarpiaQuadrantAdcBoardTriggerSource.InternalGenerated);
                Assert.Equal(HarpiaQuadrantAdcBoardTriggerSource.InternalGenerated, adc.GetTriggerSource());
                adc.SetInternalTriggerFrequency(2500);
                Assert.Equal(2500, adc.GetInternalTriggerFrequency());
                Assert.Equal(0.75, adc.GetVoltage(4));
            }
            finally
            {
                board.Detach();
                can.Dispose();
            }
        }

        [Fact]
        public void HarpiaAdcBoardWithoutAnswersIsNotConnected()
        {
            var can = new SysWorXxSupplier();
            can.GetAvailableDevices();
            can.Connect(0);
            var logger = new ListLogger();
            // No board is attached at 0x1F0, so Initialize logs the not-found message and leaves
            // the driver disconnected; later reads then give NaN or throw.
            var adc = new HarpiaQuadrantAdcBoard(new CanProviderShim(can), logger, 0x1F0);
            adc.Initialize();
            Assert.False(adc.Connected);
            Assert.Equal("Harpia Quadrant ADC not found at 0x1F0", logger[0]);
            Assert.True(double.IsNaN(adc.GetInternalTriggerFrequency()));
            Assert.Throws<Exception>(() => adc.GetVoltage(0));
        }

        [Fact]
        public void E0171104WritesRegistersInSpiFrames()
        {
            var chip = new FTDI.SimulatedDevice { SerialNumber = "FT01", Description = E0171104.TargetDescription };
            FTDI.AttachedDevices.Add(chip);
            try
            {
                using (var timing = new E0171104(new ListLogger()))
                {
                    timing.Initialize();
                    Assert.True(timing.Connected);
                    // The SPI registers are checked after the using block has disposed the driver,
                    // since they live on the simulated chip; setting -1004 is expected to store
                    // 200 in register 0x0101.
                    timing.SetDelayAdc(-1004);
                    timing.SetOutputs(0xA0000005);
                    timing.OpenShutter();
                }
                Assert.Equal(200u, chip.SpiRegisters[0x0101]);
                Assert.Equal(0xA0000005, chip.SpiRegisters[0x0A00]);
                Assert.Equal(1u, chip.SpiRegisters[0x0600]);
            }
            finally
            {
                FTDI.AttachedDevices.Remove(chip);
            }
        }

        /// <summary>
        /// Needs stubs/SerialPort/pty_modem_lines.so preloaded and write access to /dev.
        /// </summary>
        [Fact]
        public void TimingControllerIsFoundOnSerialPortAndSetsAndReadsValues()
        {
            var logger = new ListLogger();
            using (var device = new TimingControllerStandIn())
            using (var timing = new TimingController(logger))
            {
                device.LinkAs("/dev/ttyUSB98");
                // A hung exchange would block the test run, so the test bounds it.
                var run = Task.Run(() =>
                {
                    timing.Initialize();
                    Assert.True(timing.Connected, string.Join("; ", logger));
                    Assert.Equal("FW2", timing.FirmwareVersion);
                    Assert.True(timing.SetDelay(1, 250));
                    Assert.True(timing.GetDelay(1, out var delay));
                    Assert.Equal(250, delay);
                    Assert.True(timing.EnableOutput(1));
                    Assert.True(timing.GetStopwatchDelay(2, out var delays));
                    // Two values come back, and the 250 set above is the second of them.
                    Assert.Equal(new double[] { 0, 250 }, delays);
                    // The device has 4 channels: waiting for 16 ends at the read timeout (late bytes
                    // of the call before cannot make up the 64 bytes).
                    Assert.False(timing.GetStopwatchDelay(16, out _));
                    timing.MaximumDelay = 200;
                    // A delay above MaximumDelay is refused and never sent, so the device still
                    // holds 250.
                    Assert.False(timing.SetDelay(1, 300));
                    Assert.Equal(250, device.Values["del 1"]);
                });
                // The 20 s bound turns a hung serial exchange into a failed wait; Wait rethrows
                // assertion failures from the task.
                Assert.True(run.Wait(TimeSpan.FromSeconds(20)), "timing controller did not finish");
            }
        }
    }
}
