/*
 * Builds an upload package holding one part of one channel's day log and round-trips it through
 * MessagePack. It then shows which fields survive the round trip and whether the fulfilment hashes
 * still match. Next it wraps a NewFileUploadedMessage in a queue envelope and round-trips that
 * through JSON. Returns 0 when the hash carried in the queue message equals the package's own
 * hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using Newtonsoft.Json;
using SylaTec;

namespace Examples
{
    /// <summary>
    /// Builds an upload package of one channel's day logs, packs it with MessagePack and reads it
    /// back, then writes the queue message that announces the upload as JSON.
    /// </summary>
    internal static class SylaTecExample
    {
        public static int Run(string[] args)
        {
            string device = args.Length > 0 ? args[0] : "Device1";
            string channel = args.Length > 1 ? args[1] : "Temperature";
            // A fixed day keeps the remote file name and the part's ticks the same on every run.
            DateTime day = new DateTime(2024, 3, 7);

            var system = SystemSyncInfo.GenerateDefault(new SystemInfo
            {
                ID = "System1",
                Devices = new List<DeviceInfo> { new DeviceInfo(device) { Files = { new ChannelInfo { Name = channel, Device = device, Dimensions = 1, NativeLogPeriodMs = 1000 } } } }
            });
            // GenerateDefault turns the system description into sync info; Files[0] is the single
            // channel defined above.
            ChannelSyncInfo sync = system.Devices[0].Files[0];
            // A ratio of 10 is set here and its EffectiveSparsingRatio is printed after reading
            // back.
            sync.DecimateDataTransform = new DecimateDataTransform { IsEnabled = true, SparsingRatio = 10 };

            var part = new FileDataForUpload
            {
                Version = FileDataUploadVersion.V2,
                SyncInfo = sync,
                LocalTimeDateTicks = day.Ticks,
                LocalTimeOffsetHours = 2,
                XOffsets = new[] { 0, 1000, 2000 },
                YValues = new[] { 23.4, 23.5, 23.7 }
            };
            var package = new MultiFileDataForUpload { SyncInfo = sync, Interval = UploadJobInterval.Month, UploadTimeUTCTicks = DateTime.UtcNow.Ticks, Parts = { part } };
            package.RemoteFile = DataPaths.GetRemoteLogFileName(day, device, channel, package.Interval);

            byte[] packed = MessagePackSerializer.Serialize(package);
            var read = MessagePackSerializer.Deserialize<MultiFileDataForUpload>(packed);
            FileDataForUpload readPart = read.Parts.Single();
            Console.WriteLine("remote file: " + package.RemoteFile);
            Console.WriteLine("packed {0} bytes; read back {1} part(s) of {2}/{3}, version {4}, interval {5}", packed.Length, read.Parts.Count, read.SyncInfo.Target.Device, read.SyncInfo.Target.Name, readPart.Version, read.Interval);
            Console.WriteLine("values: " + string.Join(", ", readPart.XOffsets.Zip(readPart.YValues, (x, y) => x + " ms=" + y)));
            // RemoteFile may come back null after deserializing, which is printed as "(not
            // packed)".
            Console.WriteLine("decimation ratio read back: {0}; RemoteFile after reading: {1}", readPart.SyncInfo.DecimateDataTransform.EffectiveSparsingRatio, read.RemoteFile ?? "(not packed)");
            Console.WriteLine("fulfilment hash: {0} (same after reading: {1})", package.FullFillmentHashAsBase64(), package.FullFillmentHashAsBase64() == read.FullFillmentHashAsBase64());
            Console.WriteLine("part hash: {0} (same after reading: {1})", part.FullFillmentHashAsBase64(), part.FullFillmentHashAsBase64() == readPart.FullFillmentHashAsBase64());

            var envelope = new QueueMessageEnvelope(QueueMessageEnvelope.MessageTypeEnum.NewFileUploadedMessage)
            {
                Message = new NewFileUploadedMessage { Fullfills = package.FullFillmentHashAsBase64(), RemoteFile = package.RemoteFile }
            };
            string json = JsonConvert.SerializeObject(envelope);
            Console.WriteLine("queue message: " + json);
            var envelopeRead = JsonConvert.DeserializeObject<QueueMessageEnvelope>(json);
            // Message comes back from JSON as a JObject and has to be converted to its concrete
            // type explicitly.
            var message = ((Newtonsoft.Json.Linq.JObject)envelopeRead.Message).ToObject<NewFileUploadedMessage>();
            Console.WriteLine("queue message read back: {0}, {1}", envelopeRead.MessageType, message.RemoteFile);
            return message.Fullfills == package.FullFillmentHashAsBase64() ? 0 : 1;
        }
    }
}
