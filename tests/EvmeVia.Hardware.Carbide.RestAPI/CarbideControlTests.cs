/*
 * Runs the Carbide REST client against the demo Carbide device, hosted as a WCF web service on
 * loopback. xUnit builds a new class instance for each test, so the field initializers start a
 * fresh host and client every time, and Dispose closes that host so the next test can bind the
 * same address. Every client call goes over HTTP to the demo device, and each test reads back what
 * the device reports afterwards. The state-name parser is checked separately, with no host at all.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using BasicLaserInterface;
using CarbideLaser;
using EvmeVia.Hardware.Carbide.RestAPI;
using Xunit;

namespace Mint.Tests.Carbide
{
    /// <summary>
    /// Joins the basic and advanced device interfaces into one service contract, so that a single
    /// host can serve both of them.
    /// </summary>
    [ServiceContract]
    public interface ICarbideDevice : IBasicInterfaceV3_6, IAdvandcedInterfaceV3_6
    {
    }

    /// <summary>
    /// The demo device exposed under that joined contract. It adds no members of its own.
    /// </summary>
    public class CarbideDevice : CarbideDemoV3_6, ICarbideDevice
    {
    }

    /// <summary>
    /// CarbideControl against the product's demo device served on 127.0.0.1 (a fresh one per test).
    /// DemoCarbide runs as the program's Fake laser in Server/ScanLaserSensingTests.
    /// </summary>
    public class CarbideControlTests : IDisposable
    {
        private readonly WebServiceHost host = CarbideLaserHost.Start(new CarbideDevice(), typeof(ICarbideDevice), URLHelper.CarbideSubAPIAddress(IPAddress.Loopback));
        /// <summary>
        /// The 3 s timeout makes a test against a dead host fail quickly.
        /// </summary>
        private readonly CarbideControl laser = new CarbideControl("127.0.0.1", TimeSpan.FromSeconds(3));

        public void Dispose()
        {
            host.Close();
        }

        [Fact]
        public void StatusAndPresetsAreReadFromTheDevice()
        {
            var data = laser.GetBasicData();
            Assert.Equal(LaserStatus.Housekeeping, data.ActualStatus);
            Assert.Equal(200, data.RepetitionRate);
            Assert.InRange(data.Power, 39, 40);

            var presets = laser.GetPresets();
            Assert.Equal(new[] { "Orpheus-F pump", "200 kHz" }, presets.Select(p => p.Name));
            Assert.Equal(new[] { 0, 1 }, presets.Select(p => p.PresetIndex));
            Assert.Equal(20000, presets[0].PulseEnergyMicroJoules);
            Assert.True(presets[0].IsCurrentlyActive);
        }

        [Fact]
        public void ExecutePresetSelectsAndAppliesIt()
        {
            laser.ExecutePreset(1);

            Assert.Equal(1, laser.GetBasicData().SelectedPresetIndex);
            Assert.Equal(new[] { false, true }, laser.GetPresets().Select(p => p.IsCurrentlyActive));
        }

        [Fact]
        public void OutputDividerAndAttenuatorReachTheDevice()
        {
            laser.EnableOutput();
            Assert.True(laser.GetBasicData().IsOutputEnabled);
            laser.DisableOutput();
            Assert.False(laser.GetBasicData().IsOutputEnabled);

            // The 200 kHz repetition rate divided by this divider of 2 gives the 100 that is read
            // back below.
            laser.SetPPDivider(2);
            laser.SetAttenuatorPercentage(50);
            laser.SetAttenuatorPercentage(150); // out of range: the device ignores it
            var data = laser.GetBasicData();
            Assert.Equal(2, data.PulsePickerDivider);
            Assert.Equal(100, data.RepetitionRate);
            // The rejected 150 leaves both the actual and the target attenuation at the earlier
            // 50.
            Assert.Equal(50, data.AttenuatorPercentage);
            Assert.Equal(50, data.TargetAttenuatorPercentage);
        }

        [Fact]
        public void ShutDownOnlyRequestsStandby()
        {
            laser.ShutDown();

            // Shutting down only starts the move to standby; the device does not report itself as
            // off.
            Assert.Equal(LaserStatus.GoingToStandby, laser.GetBasicData().ActualStatus);
        }
    }

    /// <summary>
    /// Apart from the tests above: a host that is opened and closed without a request can hold its
    /// Close for a minute under Mono.
    /// </summary>
    public class CarbideControlHelperTests
    {
        [Fact]
        public void StateNamesMapToStatusWithUnknownNamesAsError()
        {
            Assert.Equal(LaserStatus.Standby, CarbideControlHelper.ParseStateNameToStatus("StateStandingBy"));
            Assert.Equal(LaserStatus.Operational, CarbideControlHelper.ParseStateNameToStatus("OperationalState"));
            // A name outside the known states maps to Error, where the Pharos parser maps it to
            // UNKNOWN.
            Assert.Equal(LaserStatus.Error, CarbideControlHelper.ParseStateNameToStatus("InFieldUpdate"));
        }
    }
}
