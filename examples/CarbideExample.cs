/*
 * Hosts a CarbideDevice service on the loopback Carbide address and drives it through
 * CarbideControl, then runs the same Drive sequence on an in-process DemoCarbide. Drive steps
 * through status, presets, preset execution, output, PP divider, attenuator and standby via
 * IBasicLaserControl, printing each state. WaitFor polls until a wanted status appears or ten
 * seconds pass. The host is closed in finally, so it is closed even when driving the hosted laser
 * throws.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.Threading;
using BasicLaserInterface;
using CarbideLaser;
using EvmeVia.Hardware.Carbide.RestAPI;

namespace Examples
{
    /// <summary>
    /// Serves the Carbide demo device (CarbideDemoV3_6) on 127.0.0.1 at the Carbide port and drives it
    /// through CarbideControl, then drives the in-process DemoCarbide: status, presets, execute preset,
    /// output on/off, PP divider, attenuator (also an out-of-range value) and standby. No arguments.
    /// </summary>
    internal static class CarbideExample
    {
        /// <summary>
        /// Joins the two V3_6 interfaces into one contract type, so the host is started with a
        /// single type covering both; EthBoardExample reuses it.
        /// </summary>
        [ServiceContract]
        public interface ICarbideDevice : IBasicInterfaceV3_6, IAdvandcedInterfaceV3_6
        {
        }

        /// <summary>
        /// CarbideDemoV3_6 carrying the combined contract; this is the object the host serves.
        /// </summary>
        public class CarbideDevice : CarbideDemoV3_6, ICarbideDevice
        {
        }

        public static int Run(string[] args)
        {
            var address = URLHelper.CarbideSubAPIAddress(IPAddress.Loopback);
            var host = CarbideLaserHost.Start(new CarbideDevice(), typeof(ICarbideDevice), address);
            try
            {
                Console.WriteLine("Carbide stand-in at " + address);
                var laser = new CarbideControl("127.0.0.1", TimeSpan.FromSeconds(5));
                laser.SetAttenuatorPercentage(60);
                // 150 is outside the percentage range; the printed label expects the device to
                // ignore it and keep 60.
                laser.SetAttenuatorPercentage(150);
                Print("attenuator 60 %, then 150 % (out of range, ignored)", laser.GetBasicData());
                Drive(laser);
            }
            finally
            {
                // Closed before the in-process run, which needs no host.
                host.Close();
            }

            Console.WriteLine("DemoCarbide (in process)");
            Drive(new DemoCarbide());
            return 0;
        }

        /// <summary>
        /// The jobs every IBasicLaserControl offers, in the order a user runs them; prints each result.
        /// </summary>
        internal static void Drive(IBasicLaserControl laser)
        {
            Print("status", laser.GetBasicData());
            foreach (var preset in laser.GetPresets())
                Console.WriteLine($"  preset {preset.PresetIndex}: {preset.Name}, {preset.Power} W, {preset.RepetitionRate} kHz, PP {preset.PPDivider}, {preset.PulseEnergyMicroJoules:0.##} uJ, attenuator {preset.AttenuatorPercentage} %{(preset.IsCurrentlyActive ? ", active" : "")}");
            laser.ExecutePreset(1);
            Print("execute preset 1", laser.GetBasicData());
            // After ExecutePreset the status may not be Operational at once, so WaitFor polls; on
            // timeout the last status is printed anyway.
            Print("preset 1 applied", WaitFor(laser, LaserStatus.Operational));
            laser.EnableOutput();
            Print("output on", laser.GetBasicData());
            laser.DisableOutput();
            Print("output off", laser.GetBasicData());
            laser.SetPPDivider(4);
            laser.SetAttenuatorPercentage(80);
            // Waits just over a second before reading, so the status reflects the divider and
            // attenuator changes.
            Thread.Sleep(1100);
            Print("PP divider 4, attenuator 80 %", laser.GetBasicData());
            laser.GoToStandby();
            Print("go to standby", laser.GetBasicData());
            Print("standing by", WaitFor(laser, LaserStatus.Standby));
        }

        /// <summary>
        /// Polls the status until it is wanted (at most 10 s).
        /// </summary>
        internal static BasicLaserData WaitFor(IBasicLaserControl laser, LaserStatus wanted)
        {
            var watch = Stopwatch.StartNew();
            var data = laser.GetBasicData();
            // Polls every 100 ms, at most about 100 times; on timeout the last data is returned
            // with no error, so callers must check ActualStatus themselves.
            while (data.ActualStatus != wanted && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(100);
                data = laser.GetBasicData();
            }

            return data;
        }

        internal static void Print(string step, BasicLaserData data)
        {
            Console.WriteLine($"  {step}: {data.ActualStatus}, output {(data.IsOutputEnabled ? "on" : "off")}, preset {data.SelectedPresetIndex}, PP {data.PulsePickerDivider}, attenuator {data.AttenuatorPercentage} % (target {data.TargetAttenuatorPercentage} %), {data.Power:0.###} W, {data.RepetitionRate:0.###} rate, {data.PulseEnergy:0.###} energy");
        }
    }
}
