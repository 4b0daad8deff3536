/*
 * Implements the PowerMeterBase hooks against a remote meter server. OpenAllDevices fills the peer
 * list from a UDP search. StartPowerMeter picks the peer by serial, reads its /Info over REST and
 * opens a push Client on its data-pusher port. The push handler stores each measurement and
 * signals an AutoResetEvent that GetPower waits on. Pushed or re-read info replaces the cached
 * powerMeterInfo that the range, filter and description getters read. Setters PUT an XML body and
 * then re-read /Info, so the getters show what the server applied.
 */
using LANVIZO;
using LANVIZO.Transport.EasyTCP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using UdpLocatorV2;

namespace PowerMeters
{
    /// <summary>
    /// Client of a <see cref="RemotePowerMeterServerV3"/>: found by its UDP beacon, it reads the
    /// meter info over REST, receives each reading through the TCP push and sets the meter over
    /// REST (PUT).
    /// </summary>
    public class aRemotePowerMeterV3 : PowerMeterBase
    {
        /// <summary>
        /// Empty until OpenAllDevices runs, so the serial list and device count start at none.
        /// </summary>
        private List<RemotePowerMeterDiscoveryDescriptionV3> peers = new List<RemotePowerMeterDiscoveryDescriptionV3>();
        private RemotePowerMeterDiscoveryDescriptionV3 peer;
        private Client pushClient;
        /// <summary>
        /// An empty info until /Info is read, so the getters give empty lists and index 0 before a
        /// start.
        /// </summary>
        private powerMeterInfo info = new powerMeterInfo();
        private powerMeterMeasurement lastMeasurement;
        /// <summary>
        /// Each Set releases one wait and resets itself. Readings that arrive between two GetPower
        /// calls merge into one signal, and GetPower returns the latest.
        /// </summary>
        private readonly AutoResetEvent measurementReceived = new AutoResetEvent(false);

        /// <summary>
        /// How long GetPower waits for a pushed reading before the meter counts as lost.
        /// </summary>
        private TimeSpan PushTimeout { get; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Time stamp of the last reading as the server took it.
        /// </summary>
        public DateTime lastMeasuredPowerTimeStampAsReceived { get; private set; }

        /// <summary>
        /// Addresses asked for servers; null asks every local interface (and the network behind it).
        /// </summary>
        public static List<IPAddress> SearchAddresses { get; set; }

        public static List<RemotePowerMeterDiscoveryDescriptionV3> findDevices()
        {
            return UdpServiceFinder.Find(new RemotePowerMeterDiscoveryDescriptionV3(), SearchAddresses, 500);
        }

        public static string peerToSerial(RemotePowerMeterDiscoveryDescriptionV3 description)
        {
            return description.SerialNumber;
        }

        private string RestUrl(string path)
        {
            // For RestPort 8000, sub-address PM and path /Info, the URL ends in :8000/PM/Info.
            return "http://" + peer.AddressLoopBackIfSamePC + ":" + peer.RestPort + "/" + peer.RestSubAddress + path;
        }

        /// <summary>
        /// The response must be XML in the DataContract format of T; web and deserialisation errors
        /// reach the caller.
        /// </summary>
        private T Get<T>(string path)
        {
            using (var client = new WebClient())
            using (var stream = new MemoryStream(client.DownloadData(RestUrl(path))))
                return (T)new DataContractSerializer(typeof(T)).ReadObject(stream);
        }

        private bool Put<T>(string path, T value)
        {
            try
            {
                var body = new MemoryStream();
                new DataContractSerializer(typeof(T)).WriteObject(body, value);
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                    client.UploadData(RestUrl(path), "PUT", body.ToArray());
                }
                // A WebException from either the PUT or this re-read makes the method return
                // false.
                info = Get<powerMeterInfo>("/Info");
                return true;
            }
            catch (WebException e)
            {
                Serilog.Log.Warning("Remote power meter did not accept " + path + ": " + e.Message);
                return false;
            }
        }

        private void PushClient_OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Data.ReceivedObject is powerMeterMeasurement measurement)
            {
                lastMeasurement = measurement;
                measurementReceived.Set();
            }
            else if (e.Data.ReceivedObject is powerMeterInfo newInfo)
            {
                // Info pushes update the cache without signalling, so GetPower keeps waiting for a
                // measurement.
                info = newInfo;
            }
        }

        protected override double? GetPower()
        {
            // No reading within PushTimeout gives null.
            if (!measurementReceived.WaitOne(PushTimeout))
                return null;
            // The time stamp is the server's, not the local arrival time.
            lastMeasuredPowerTimeStampAsReceived = lastMeasurement.lastMeasurementTimestamp;
            return lastMeasurement.measuredValue;
        }

        protected override bool SetPowerRange(int index) => Put("/PowerRangeIndex", index);

        protected override bool SetWavelengthRange(int index) => Put("/WavelengthRangeIndex", index);

        protected override bool SetFilterIndex(int index) => Put("/FilterIndex", index);

        protected override int GetPowerRange() => info.activePoweRange;

        protected override int GetWavelengthRange() => info.activeWavelengtRange;

        protected override int GetFilterIndex() => info.activeFilterIndex;

        protected override List<string> GetPowerRangesMax() => info.powerRanges.Select(r => r.representation).ToList();

        protected override List<Filter> GetFilters() => info.Filters;

        protected override List<string> GetWavelengthRanges() => info.wavelengthRanges;

        protected override List<string> GetSerialNumbers() => peers.Select(peerToSerial).ToList();

        protected override string GetManufacturerName() => "Remote V3";

        protected override void OpenAllDevices()
        {
            peers = findDevices();
        }

        protected override int GetNumberOfDevices() => peers.Count;

        protected override bool StartPowerMeter(string SerialNumber)
        {
            // The network is searched again only when the serial is not among the cached peers.
            if (!peers.Any(p => peerToSerial(p) == SerialNumber))
                peers = findDevices();
            peer = peers.FirstOrDefault(p => peerToSerial(p) == SerialNumber);
            if (peer == null)
                return false;
            try
            {
                // Only a WebException is turned into a false result; other errors leave the
                // method.
                info = Get<powerMeterInfo>("/Info");
            }
            catch (WebException e)
            {
                Serilog.Log.Warning("Remote power meter " + SerialNumber + " did not answer: " + e.Message);
                return false;
            }
            var endpoint = new IPEndPoint(peer.AddressLoopBackIfSamePC, peer.DataPusherPort);
            // The endpoint is fixed at start; the push format is protobuf for the types
            // RemotePowerMeterServerV3 lists.
            pushClient = new Client(() => endpoint, new LANVIZOReaderWriter_ProtoBuf(RemotePowerMeterServerV3.PushedTypes));
            pushClient.OnMessageReceived += PushClient_OnMessageReceived;
            return true;
        }

        protected override void GetReadyToStop()
        {
        }

        protected override bool ClosePowerMeter(string SerialNumber)
        {
            // Only the connected peer's serial closes the push client; any other serial is
            // ignored, and the result is always true.
            if (peer != null && peerToSerial(peer) == SerialNumber)
            {
                pushClient?.Dispose();
                // Clearing the field lets a second close pass through the ?. without effect.
                pushClient = null;
            }
            return true;
        }

        protected override void CreateWrapper()
        {
        }

        protected override void DisposeWrapper()
        {
        }

        /// <summary>
        /// False until /Info is read, as for the other info-backed members.
        /// </summary>
        protected override bool RequiresLaserRepetitionRate => info.needsRepetitionRate;

        protected override bool SetLaserRepetitionRate(double repetitionRatekHz) => Put("/LaserRepetitionRateKHz", repetitionRatekHz);

        public override PowerMeterMeasurementType UnitType => info.unitType;

        /// <summary>
        /// Null until /Info is read, since powerMeterInfo gives Description no initial value.
        /// </summary>
        public override PowerMeterDescription GetDeviceDescription() => info.Description;
    }
}
