/*
 * Connects to a fake power meter found through the factory and reads it after changing its power
 * range and filter. It then serves that meter with RemotePowerMeterServerV3. It checks the served
 * meter over REST and UDP discovery, and connects back to it as a remote meter. Changes made
 * through REST or the remote meter are confirmed on the local meter object. Returns 1 if no pushed
 * measurement arrives within 5 s, otherwise 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using PowerMeters;
using UdpLocatorV2;

namespace Examples
{
    /// <summary>
    /// Finds and connects the fake power meter through the factory, reads it with and without a
    /// filter, serves it with RemotePowerMeterServerV3 on 127.0.0.1 (REST GET/PUT, UDP beacon, TCP
    /// push), and connects to it as a remote meter through the factory. Argument: the REST port offset (default 0).
    /// </summary>
    internal static class PowerMetersExample
    {
        public static int Run(string[] args)
        {
            int portOffset = args.Length > 0 ? int.Parse(args[0]) : 0;
            // .Result blocks on the async call; in a console app without a synchronization context
            // this does not deadlock.
            var available = Factory.GetAvailableAsync(ConnectionOptions.ConnectSingleFake).Result.ToList();
            Console.WriteLine("found: " + string.Join(", ", available.Select(d => d.ManufacturerName + " " + d.SerialNumber + " (" + d.MeterType.Name + ")")));
            // Single throws unless the created device exposes exactly one meter.
            var meter = Factory.CreateAsync(available.First()).Result.Meters.Single();
            ((FakePowerMeter)meter).HintPower(0.0123);
            var measured = new AutoResetEvent(false);
            meter.NewMeasurementAvailable += (s, e) => measured.Set();
            // An AutoResetEvent remembers one Set from before the wait. Two waits make sure the
            // printed reading comes from a measurement after the change; each wait gives up after
            // 1 s.
            measured.WaitOne(1000);
            measured.WaitOne(1000);
            Console.WriteLine("range " + meter.PowerRanges[meter.ActivePowerRange].representation + ", filter " + meter.Filters[meter.ActiveFilterIndex].Name + ": " + meter.LastMeasuredPower + " W, over range " + meter.IsOverRange);
            meter.ActivePowerRange = 1;
            measured.WaitOne(1000);
            measured.WaitOne(1000);
            Console.WriteLine("range " + meter.PowerRanges[meter.ActivePowerRange].representation + ": " + meter.LastMeasuredPower + " W");
            meter.ActiveFilterIndex = 1;
            measured.WaitOne(1000);
            measured.WaitOne(1000);
            Console.WriteLine("filter " + meter.Filters[meter.ActiveFilterIndex].Name + ": " + meter.LastMeasuredPower + " W");

            // The port offset shifts the server's ports, so several servers can run side by side.
            using (var server = new RemotePowerMeterServerV3(meter, portOffset))
            {
                server.Start();
                string url = "http://127.0.0.1:" + server.RestPort + "/V2";
                using (var web = new WebClient())
                {
                    Console.WriteLine("GET /PowerData: " + web.DownloadString(url + "/PowerData"));
                    Console.WriteLine("GET /Info: " + web.DownloadString(url + "/Info").Length + " bytes, " + (meter.PowerRanges.Count) + " ranges");
                    // The PUT body is a DataContract-serialized double (2), so the content type
                    // must say XML.
                    web.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    web.UploadString(url + "/ScaleFactor", "PUT", "<double xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">2</double>");
                    Console.WriteLine("PUT /ScaleFactor 2: meter scale factor now " + meter.ScaleFactor);
                }

                // Searches only on loopback and waits 500 for beacons.
                var beacons = UdpServiceFinder.Find(new RemotePowerMeterDiscoveryDescriptionV3(), new List<IPAddress> { IPAddress.Loopback }, 500);
                foreach (var b in beacons)
                    Console.WriteLine("beacon: " + b.ManufacturerName + " " + b.SerialNumber + " REST " + b.Address + ":" + b.RestPort + "/" + b.RestSubAddress + ", push port " + b.DataPusherPort + ", same computer " + b.IsSameComputer);

                // SearchAddresses is static and must be set before GetAvailableAsync so that
                // remote discovery only looks on loopback.
                aRemotePowerMeterV3.SearchAddresses = new List<IPAddress> { IPAddress.Loopback };
                var remoteInfo = Factory.GetAvailableAsync(ConnectionOptions.ConnectSingleThisPCRemotedV2).Result.Single();
                var remote = Factory.CreateAsync(remoteInfo).Result.Meters.Single();
                var pushed = new AutoResetEvent(false);
                remote.NewMeasurementAvailable += (s, e) => pushed.Set();
                // A pushed measurement must arrive within 5 s; otherwise the run returns 1, and
                // the using still disposes the server.
                if (!pushed.WaitOne(5000))
                {
                    Console.WriteLine("no pushed measurement");
                    return 1;
                }
                Console.WriteLine("remote meter " + remote.SerialNumber + " (" + remote.GetType().Name + ") pushed: " + remote.LastMeasuredPowerRaw + " W raw, taken at " + remote.LastMeasuredPowerTimeStamp.ToString("HH:mm:ss.fff"));
                remote.ActivePowerRange = 3;
                // Reading the local meter's range shows whether the range set through the remote
                // meter reached the served device.
                Console.WriteLine("remote set range " + remote.PowerRanges[3].representation + ": served meter range now " + meter.PowerRanges[meter.ActivePowerRange].representation);
                remote.StopDevice(true);
            }
            // The local meter is stopped only after the server using it has been disposed.
            meter.StopDevice(true);
            return 0;
        }
    }
}
