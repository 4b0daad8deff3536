using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using BasicLaserInterface;
using EvmeVia.Hardware.Pharos.RestAPI;
using PharosLaser;
using Xunit;

namespace Mint.Tests.Pharos
{
    /// <summary>
    /// The user app and PH2 clients against Pharos stand-ins on 127.0.0.1 (fresh ones per test).
    /// </summary>
    public class PharosControlTests : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        private readonly PharosLaserStandIn userAppLaser = new PharosLaserStandIn(URLHelper.PharosOnAppPort, URLHelper.PharosOnAppAPIVersion);
        private readonly PharosLaserStandIn ph2Laser = new PharosLaserStandIn(URLHelper.PharosOnAtlasPort, URLHelper.PharosOnAtlasAPIVersion);
        private readonly PharosUserAppControl userApp = new PharosUserAppControl("127.0.0.1", Timeout);
        private readonly Pharos2Control ph2 = new Pharos2Control("127.0.0.1", Timeout);

        public void Dispose()
        {
            userAppLaser.Dispose();
            ph2Laser.Dispose();
        }

        /// <summary>
        /// Polls the laser until its data meets the condition (at most 5 s) and returns that data.
        /// </summary>
        private static BasicLaserData WaitFor(IBasicLaserControl laser, Func<BasicLaserData, bool> done)
        {
            var watch = Stopwatch.StartNew();
            var data = laser.GetBasicData();
            // The loop stops as soon as the condition holds or 5 s have passed. It samples every
            // 50 ms, so the data returned is at most about 50 ms old.
            while (!done(data) && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(50);
                data = laser.GetBasicData();
            }
            // The last reading is returned even if the condition never held, so the caller's
            // assert fails with real values rather than a timeout.
            return data;
        }

        [Fact]
        public void PresetIsExecutedThroughHousekeeping()
        {
            Assert.Equal(LaserStatus.STANDING_BY, userApp.GetBasicData().ActualStatus);
            var presets = userApp.GetPresets();
            Assert.Equal(new[] { "OPA preset", "OPA preset #2" }, presets.Select(p => p.Name));
            Assert.Equal(100, presets[1].PulseEnergyMicroJoules);

            userApp.ExecutePreset(1);
            // Executing a preset first reports HOUSEKEEPING and reaches OPERATIONAL only later,
            // which is why the test waits for it.
            Assert.Equal(LaserStatus.HOUSEKEEPING, userApp.GetBasicData().ActualStatus);
            var data = WaitFor(userApp, d => d.ActualStatus == LaserStatus.OPERATIONAL);
            Assert.Equal(LaserStatus.OPERATIONAL, data.ActualStatus);
            Assert.Equal(2, data.PulsePickerDivider);
            Assert.Equal(50000, data.RepetitionRate);
            Assert.True(userApp.GetPresets()[1].IsCurrentlyActive);
        }

        [Fact]
        public void OutputDividerAndAttenuatorReachTheLaser()
        {
            ph2.EnableOutput();
            Assert.True(ph2.GetBasicData().IsOutputEnabled);
            ph2.DisableOutput();
            Assert.False(ph2.GetBasicData().IsOutputEnabled);

            ph2.SetPPDivider(4);
            ph2.SetAttenuatorPercentage(80);
            // The target attenuation reads back at once, while the actual divider and attenuation
            // reach their new values only later.
            Assert.Equal(80, ph2.GetBasicData().TargetAttenuatorPercentage);
            var data = WaitFor(ph2, d => d.PulsePickerDivider == 4 && d.AttenuatorPercentage == 80);
            Assert.Equal(4, data.PulsePickerDivider);
            Assert.Equal(80, data.AttenuatorPercentage);
        }

        [Fact]
        public void StandbyAndShutDownGoToTheirStates()
        {
            userApp.GoToStandby();
            ph2.ShutDown();
            Assert.Equal(LaserStatus.GOING_TO_STANDBY, userApp.GetBasicData().ActualStatus);
            // The same request ends differently on the two APIs: the user app goes toward standby,
            // while PH2 shuts down and then reaches OFF.
            Assert.Equal(LaserStatus.SHUTTING_DOWN, ph2.GetBasicData().ActualStatus);
            Assert.Equal(LaserStatus.OFF, WaitFor(ph2, d => d.ActualStatus == LaserStatus.OFF).ActualStatus);
        }

        [Fact]
        public void ShutterControlAndExternalSourcesAreSet()
        {
            userApp.UseShutterWhenControllingOutput(true);
            Assert.True(userAppLaser.IsShutterUsedToControlOutput);

            // The sources all go out as enum names and come back through Enum.Parse: one stands for them.
            ph2.SetPPTriggerSource(PPSyncSource.ExternalActiveLow);
            ph2.SetTargetExternalRaReprate(25000);
            Assert.Equal(PPSyncSource.ExternalActiveLow, ph2.GetPPTriggerSource());
            Assert.Equal(25000, ph2.GetTargetExternalRaReprate());
        }

        [Fact]
        public void PresetIndexOutOfRangeIsRejectedAndNothingIsApplied()
        {
            // An index past the two presets comes back as an HTTP error, and the status check
            // after it shows the laser stayed in standby.
            Assert.Throws<WebException>(() => userApp.ExecutePreset(7));
            Assert.Equal(LaserStatus.STANDING_BY, userApp.GetBasicData().ActualStatus);
        }

        [Fact]
        public void StateNamesMapToStatusWithUnknownNamesAsUnknown()
        {
            Assert.Equal(LaserStatus.OSCILLATOR_OUTPUT, PharosControlHelper.ParseStateNameToStatus("StateOscOutput"));
            Assert.Equal(LaserStatus.STANDING_BY, PharosControlHelper.ParseStateNameToStatus("StandingBy"));
            Assert.Equal(LaserStatus.UNKNOWN, PharosControlHelper.ParseStateNameToStatus("InFieldUpdate"));
        }

        [Fact]
        public void DemoPharosAppliesAPresetAndGoesToStandby()
        {
            var demo = new DemoPharos();
            demo.ExecutePreset(1);
            Assert.Equal(LaserStatus.HOUSEKEEPING, demo.GetBasicData().ActualStatus);
            // Readings are refreshed once a second, so the preset's power may show a little after its status.
            var data = WaitFor(demo, d => d.ActualStatus == LaserStatus.OPERATIONAL && d.Power > 0);
            Assert.Equal(LaserStatus.OPERATIONAL, data.ActualStatus);
            Assert.Equal(2, data.PulsePickerDivider);
            Assert.InRange(data.Power, 4.8, 5.2);

            demo.ShutDown();
            Assert.Equal(LaserStatus.GOING_TO_STANDBY, demo.GetBasicData().ActualStatus);
        }
    }
}
