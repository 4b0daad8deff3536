using System;
using System.Threading;
using BasicLaserInterface;
using EvmeVia.Hardware.Pharos.RestAPI;
using PharosLaser;

namespace Examples
{
    /// <summary>
    /// Starts Pharos laser stand-ins on 127.0.0.1 at the user app and PH2 ports and drives them through
    /// PharosUserAppControl (also shutter-controls-output and a preset index out of range) and
    /// Pharos2Control (also the external control sources and turning off), then the in-process
    /// DemoPharos. No arguments.
    /// </summary>
    internal static class PharosExample
    {
        public static int Run(string[] args)
        {
            // The same 5-second timeout is given to both REST clients.
            var timeout = TimeSpan.FromSeconds(5);
            using (var userAppLaser = new PharosLaserStandIn(URLHelper.PharosOnAppPort, URLHelper.PharosOnAppAPIVersion))
            using (var ph2Laser = new PharosLaserStandIn(URLHelper.PharosOnAtlasPort, URLHelper.PharosOnAtlasAPIVersion))
            {
                Console.WriteLine($"Pharos user app stand-in at 127.0.0.1:{URLHelper.PharosOnAppPort}/v{URLHelper.PharosOnAppAPIVersion}/");
                var userApp = new PharosUserAppControl("127.0.0.1", timeout);
                CarbideExample.Drive(userApp);
                userApp.UseShutterWhenControllingOutput(true);
                Console.WriteLine("  shutter controls output: " + userAppLaser.IsShutterUsedToControlOutput);
                try
                {
                    // Preset 7 is expected to be out of range; only the exception message is
                    // printed, and the run goes on.
                    userApp.ExecutePreset(7);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("  execute preset 7 rejected: " + ex.Message);
                }

                Console.WriteLine($"Pharos PH2 stand-in at 127.0.0.1:{URLHelper.PharosOnAtlasPort}/v{URLHelper.PharosOnAtlasAPIVersion}/");
                var ph2 = new Pharos2Control("127.0.0.1", timeout);
                CarbideExample.Drive(ph2);
                ph2.SetPPTriggerSource(PPSyncSource.ExternalActiveHigh);
                ph2.SetRATriggerSource(ExternalSyncSource.External);
                ph2.SetPPVoltageSource(ExternalSyncSource.External);
                ph2.SetFECSource(ExternalSyncSource.External);
                ph2.SetTargetExternalRaReprate(50000);
                // The actual external RA rate is read separately from the 50000 Hz target, so the
                // two may differ.
                Console.WriteLine($"  external control: PP trigger {ph2.GetPPTriggerSource()}, RA sync {ph2.GetRATriggerSource()}, PP voltage {ph2.GetPPVoltageSource()}, FEC {ph2.GetFECSource()}, RA {ph2.GetTargetExternalRaReprate()} Hz (actual {ph2.GetActualExternalRaReprate()} Hz)");
                ph2.ShutDown();
                // Prints whatever WaitFor reports while waiting for LaserStatus.OFF after
                // ShutDown.
                CarbideExample.Print("shut down", CarbideExample.WaitFor(ph2, LaserStatus.OFF));
            }

            Console.WriteLine("DemoPharos (in process)");
            CarbideExample.Drive(new DemoPharos());
            return 0;
        }
    }
}
