/*
 * Tests the PowerMeters library. Factory discovers and creates a fake meter whose hinted power
 * passes through power range, filter, dark offset and scale factor. Connection options decide
 * which meter kinds are searched. A RemotePowerMeterServerV3 serves a fake meter over REST and UDP
 * beacons, and a remote meter created through Factory reads it and writes settings back.
 * NextReadings ties each check to the meter's NewMeasurementAvailable event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PowerMeters;
using UdpLocatorV2;
using Xunit;

namespace Mint.Tests.PowerMeters
{
    public class PowerMetersTests
    {
        /// <summary>
        /// A peer with another identifier. Searching with it on loopback must find none of the
        /// power-meter beacons.
        /// </summary>
        private class OtherService : PeerDescription
        {
            public override string Identifier => "NotAPowerMeter";
        }

        /// <summary>
        /// Waits for fresh readings; two, so that one taken before a setting changed is not counted.
        /// </summary>
        private static void NextReadings(PowerMeterBase meter, int count = 2)
        {
            var done = new CountdownEvent(count);
            // Signal on a CountdownEvent that is already set throws. The IsSet check covers
            // readings that arrive before the handler is removed.
            EventHandler handler = (s, e) => { if (!done.IsSet) done.Signal(); };
            meter.NewMeasurementAvailable += handler;
            Assert.True(done.Wait(3000), "no reading from " + meter.SerialNumber);
            meter.NewMeasurementAvailable -= handler;
        }

        [Fact]
        public async Task FactoryConnectsTheFakeMeterWhichReadsTheHintedPowerThroughRangeFilterOffsetAndScale()
        {
            var found = (await Factory.GetAvailableAsync(ConnectionOptions.ConnectSingleFake)).Single();
            Assert.Equal(typeof(FakePowerMeter), found.MeterType);
            var meter = (FakePowerMeter)(await Factory.CreateAsync(found)).Meters.Single();
            try
            {
                // 0.0123 W is 12.3 mW, more than the active 3 mW range, so the meter reports over
                // range and NaN.
                meter.HintPower(0.0123);
                NextReadings(meter);
                Assert.Equal("3 mW", meter.PowerRanges[meter.ActivePowerRange].representation);
                Assert.True(meter.IsOverRange && double.IsNaN(meter.LastMeasuredPower));

                meter.ActivePowerRange = 1;
                meter.ActivePowerRange = 9;
                // Range 9 tops out at 0.03 W, which is 30 mW, so the hinted 12.3 mW now reads in
                // range.
                Assert.Equal(0.03, meter.PowerRanges[meter.ActivePowerRange].maxValue, 9);
                NextReadings(meter);
                Assert.False(meter.IsOverRange);
                Assert.InRange(meter.LastMeasuredPower, 0.0122, 0.0124);

                meter.ActiveFilterIndex = 1;
                meter.ScaleFactor = 2;
                meter.DarkOffsetPower = 0.0002;
                meter.DarkOffsetActive = true;
                double raw = 0, scaled = 0;
                // Both values come from the same event, so raw and scaled belong to one reading.
                meter.NewMeasurementAvailable += (s, e) => { raw = meter.LastMeasuredPowerRaw; scaled = meter.LastMeasuredPower; };
                NextReadings(meter);
                // With filter 1 the raw reading is about a tenth of 0.0123. The scaled value is
                // then 2 × (raw − 0.0002), roughly 2 × (0.00123 − 0.0002) ≈ 0.00206.
                Assert.InRange(raw, 0.00122, 0.00124);
                Assert.Equal(2 * (raw - 0.0002), scaled, 12);
            }
            finally
            {
                // The device is stopped whether the asserts pass or not, and afterwards it must
                // report itself uninitialised.
                meter.StopDevice(true);
            }
            Assert.False(meter.IsInitialized);
        }

        [Fact]
        public async Task FactoryOptionsChooseTheMeterKindsSearched()
        {
            var usb = (await Factory.GetAvailableAsync(ConnectionOptions.ConnectAllUsbThisPC)).Select(d => d.MeterType).ToList();
            Assert.Equal(new[] { typeof(OphirUSBMeter), typeof(BraneZaComDiode), typeof(ShotToShotPowerMeter) }, usb);
            Assert.Empty(await Factory.GetAvailableAsync(ConnectionOptions.ConnectAllRemotedThisPc));
        }

        [Fact]
        public async Task RemoteServerAnswersRestBeaconsAndPushesToARemoteMeter()
        {
            // A random serial ensures the beacon and factory lookups match only this test's
            // server.
            string serial = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var meter = new FakePowerMeter();
            Assert.True(meter.InitializeDevice(serial));
            meter.ActivePowerRange = 3;
            meter.HintPower(0.5);
            // Limits the remote search to loopback.
            aRemotePowerMeterV3.SearchAddresses = new List<IPAddress> { IPAddress.Loopback };
            PowerMeterBase remote = null;
            try
            {
                using (var server = new RemotePowerMeterServerV3(meter))
                using (var web = new WebClient())
                {
                    server.Start();
                    string url = "http://127.0.0.1:" + server.RestPort + "/V2";
                    // Waits for one reading so the served PowerData holds a value.
                    NextReadings(meter, 1);
                    var data = (powerMeterMeasurement)new DataContractSerializer(typeof(powerMeterMeasurement)).ReadObject(new MemoryStream(web.DownloadData(url + "/PowerData")));
                    Assert.InRange(data.measuredValue, 0.49, 0.51);
                    var info = (powerMeterInfo)new DataContractSerializer(typeof(powerMeterInfo)).ReadObject(new MemoryStream(web.DownloadData(url + "/Info")));
                    Assert.Equal(new[] { "3 mW", "30 mW", "300 mW", "3 W" }, info.powerRanges.Select(r => r.representation));
                    web.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    // The body is a DataContract-serialised double. The PUT must change the served
                    // meter's scale factor directly.
                    web.UploadString(url + "/ScaleFactor", "PUT", "<double xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">2.5</double>");
                    Assert.Equal(2.5, meter.ScaleFactor);

                    var beacon = UdpServiceFinder.Find(new RemotePowerMeterDiscoveryDescriptionV3(), new List<IPAddress> { IPAddress.Loopback }, 500).Single(d => d.SerialNumber == serial);
                    // The beacon gives a data pusher port one above the REST port.
                    Assert.Equal(server.RestPort + 1, beacon.DataPusherPort);
                    Assert.True(beacon.IsSameComputer);
                    Assert.Empty(UdpServiceFinder.Find(new OtherService(), new List<IPAddress> { IPAddress.Loopback }, 300));

                    // The local server is found with the ThisPc option but not with the option for
                    // other PCs.
                    Assert.DoesNotContain(await Factory.GetAvailableAsync(ConnectionOptions.ConnectAllRemotedV2OthersPCs), d => d.SerialNumber == serial);
                    var found = (await Factory.GetAvailableAsync(ConnectionOptions.ConnectAllRemotedV2ThisPc)).Single(d => d.SerialNumber == serial);
                    remote = (await Factory.CreateAsync(found)).Meters.Single();
                    NextReadings(remote, 1);
                    Assert.InRange(remote.LastMeasuredPowerRaw, 0.49, 0.51);
                    // Setting a range on the remote meter is forwarded to the served meter.
                    remote.ActivePowerRange = 2;
                    Assert.Equal(2, meter.ActivePowerRange);
                }
            }
            finally
            {
                // The remote meter, if one was created, is stopped before the served meter.
                remote?.StopDevice(true);
                meter.StopDevice(true);
            }
        }
    }
}
