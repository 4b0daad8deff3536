using System;
using System.Linq;
using CanBusSimulation;
using CanProviders;
using CanProviders.Komodo;
using EvmeVia.Abstractions;
using EvmeVia.Hardware;
using FTD2XX_NET;
using SerialDeviceSimulation;

namespace Examples
{
    /// <summary>
    /// The 007 boards against their stand-ins. Argument: timing (serial; needs pty_modem_lines.so
    /// preloaded and write access to /dev, see stubs/SerialPort), harpia (CAN) or e0171104 (FTDI
    /// SPI); none runs all.
    /// </summary>
    internal static class EvmeViaHardwareExample
    {
        /// <summary>
        /// Writes each driver log message indented and prefixed with "log:" so it stands apart from
        /// the summary lines.
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            public void LogEvent(string message) => Console.WriteLine("  log: " + message);
        }

        public static int Run(string[] args)
        {
            // With no arguments all three routines run, in this order.
            var names = args.Length > 0 ? args : new[] { "timing", "harpia", "e0171104" };
            var ok = true;
            foreach (var name in names.Select(n => n.ToLowerInvariant()))
                ok &= name == "timing" ? RunTimingController() : name == "harpia" ? RunHarpiaAdcBoard() : RunE0171104();
            return ok ? 0 : 1;
        }

        private static bool RunTimingController()
        {
            using (new TimingControllerStandIn().LinkAs("/dev/ttyUSB97"))
            using (var timing = new TimingController(new ConsoleLogger()))
            {
                timing.Initialize();
                // The && chain stops at the first setter that returns false, and the later ones
                // are then not called, so set only says whether all four succeeded.
                var set = timing.SetDelay(0, 1500) && timing.SetFrequency(1000) && timing.EnableOutput(2) && timing.SetTriggerExternal();
                // The getters' return values are ignored; the final check relies only on the out
                // values.
                timing.GetDelay(0, out var delay);
                timing.GetFrequency(out var frequency);
                timing.GetOutput(2, out var output);
                timing.GetTriggerSource(out var source);
                timing.GetStopwatchDelay(2, out var delays);
                Console.WriteLine($"timing: connected {timing.Connected}, HV {timing.HardwareVersion}, FW {timing.FirmwareVersion}; set delay 0 = 1500 ns, 1000 Hz, output 2 on, external trigger: {set}; "
                    + $"read back: delay {delay} ns, {frequency} Hz, output 2 = {output}, trigger source {source}; stopwatch delays: {string.Join(", ", delays)} ns");
                // Passes only if the link is up, every setter succeeded and each read-back equals
                // the expected value; delays[0] is compared with the 1500 set for delay 0.
                return timing.Connected && set && delay == 1500 && frequency == 1000 && output == 1 && source == 1 && delays[0] == 1500;
            }
        }

        private static bool RunHarpiaAdcBoard()
        {
            // The board must be attached before the Komodo adapter connects. Registers are keyed
            // by (address, index) pairs and preset here so the driver has values to read.
            var board = new SimulatedCanBoard(0x1A8).Attach();
            board.Registers[(1, 0)] = 1234567;
            board.Registers[(2, 0)] = 0x010203;
            for (int i = 0; i < 6; i++)
                board.Registers[(0x206, i)] = BitConverter.ToUInt32(BitConverter.GetBytes(0.5f * i), 0);
            using (var komodo = new KomodoUsb2Can())
            {
                komodo.Connect(0);
                var adc = new HarpiaQuadrantAdcBoard(new CanProviderShim(komodo), new ConsoleLogger());
                adc.Initialize();
                adc.SetTriggerSource(HarpiaQuadrantAdcBoardTriggerSource.InternalGenerated);
                adc.SetInternalTriggerFrequency(1000);
                adc.SetExternalTriggerDelay(2.5);
                var source = adc.GetTriggerSource();
                var frequency = adc.GetInternalTriggerFrequency();
                var voltages = adc.GetVoltages(1);
                Console.WriteLine($"harpia: connected {adc.Connected}, FW {adc.FirmwareVersion}, HV {adc.HardwareVersion}; trigger source {source}, "
                    + $"internal frequency {frequency} Hz, external delay {adc.GetExternalTriggerDelay()}; detector 1 voltages {string.Join(", ", voltages)}");
                // Detaches while the Komodo connection is still open; the using disposes the
                // adapter only after the return value is computed.
                board.Detach();
                return adc.Connected && source == HarpiaQuadrantAdcBoardTriggerSource.InternalGenerated && frequency == 1000 && voltages[2] == 2.5;
            }
        }

        private static bool RunE0171104()
        {
            // The simulated chip carries the driver's own TargetDescription and is added to the
            // attached list before the driver is constructed.
            var chip = new FTDI.SimulatedDevice { SerialNumber = "FT0171104", Description = E0171104.TargetDescription, LocId = 0x21 };
            FTDI.AttachedDevices.Add(chip);
            using (var timing = new E0171104(new ConsoleLogger()))
            {
                timing.Initialize();
                timing.SetDelayAdc(1000);
                timing.EnableAdc();
                timing.SetDelayHarpia(12.5);
                timing.SetOutputs(0x5);
                timing.OpenShutter();
                Console.WriteLine($"e0171104: connected {timing.Connected}; SPI registers written: "
                    + string.Join(", ", chip.SpiRegisters.Select(r => $"0x{r.Key:X4} = {r.Value}")));
                // SetDelayAdc(1000) is expected to leave 200 in the DelAdc register, so the
                // register holds the argument divided by five.
                return timing.Connected && chip.SpiRegisters[(int)E0171104.E0171104Registers.DelAdc] == 200;
            }
        }
    }
}
