/*
 * Tests the SylaTec sync and upload models. It covers MessagePack round trips of upload packages,
 * fulfilment hashes for empty and decimated files, JSON queue envelopes that carry their type
 * name, the remote log path layout, and patching of channel transforms with its order of
 * precedence. DefaultSystem builds a system with one device and one channel, so each test reaches
 * that channel at Devices[0].Files[0].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using Newtonsoft.Json;
using SylaTec;
using Xunit;

namespace Mint.Tests.SylaTecModels
{
    public class SylaTecModelTests
    {
        /// <summary>
        /// The dimensions argument makes a channel with another shape, which a later test uses to
        /// show that patches do not reach unlike channels.
        /// </summary>
        private static SystemSyncInfo DefaultSystem(int dimensions = 1)
        {
            var channel = new ChannelInfo { Name = "Temp", Device = "Dev", Dimensions = dimensions };
            // GenerateDefault turns the SystemInfo into a SystemSyncInfo whose device Files are
            // ChannelSyncInfo entries.
            return SystemSyncInfo.GenerateDefault(new SystemInfo { ID = "Sys", Devices = { new DeviceInfo("Dev") { Files = { channel } } } });
        }

        [Fact]
        public void UploadPackageSurvivesMessagePackRoundTrip()
        {
            ChannelSyncInfo sync = DefaultSystem().Devices[0].Files[0];
            // Decimation is set on the channel so the round trip must keep nested transform
            // settings such as the Average mode.
            sync.DecimateDataTransform = new DecimateDataTransform { IsEnabled = true, SparsingRatio = 4, SparsingMode = DataSparsingMode.Average };
            var part = new FileDataForUpload { Version = FileDataUploadVersion.V2, SyncInfo = sync, LocalTimeDateTicks = 42, XOffsets = new[] { 0, 10 }, YValues = new[] { 1.5, 2.5 } };
            var package = new MultiFileDataForUpload { SyncInfo = sync, Interval = UploadJobInterval.Month, Parts = { part }, RemoteFile = "x" };

            // The package goes through a full MessagePack serialize and deserialize.
            var read = MessagePackSerializer.Deserialize<MultiFileDataForUpload>(MessagePackSerializer.Serialize(package));

            FileDataForUpload readPart = read.Parts.Single();
            Assert.Equal(new[] { 1.5, 2.5 }, readPart.YValues);
            Assert.Equal(new[] { 0, 10 }, readPart.XOffsets);
            Assert.Equal(DataSparsingMode.Average, readPart.SyncInfo.DecimateDataTransform.SparsingMode);
            // Equal hashes before and after the round trip show that every field the hash uses
            // survives serialization.
            Assert.Equal(package.FullFillmentHashAsBase64(), read.FullFillmentHashAsBase64());
            Assert.Equal(part.FullFillmentHashAsBase64(), readPart.FullFillmentHashAsBase64());
            // RemoteFile comes back null, so it is not carried by the MessagePack form and must
            // not be relied on after deserializing.
            Assert.Null(read.RemoteFile);
        }

        [Fact]
        public void EmptyFilesHashAlikeWhateverTheSettingsButDataFilesDoNot()
        {
            // Two separate default systems are used, so changing the decimated channel cannot
            // affect the plain one.
            ChannelSyncInfo plain = DefaultSystem().Devices[0].Files[0];
            ChannelSyncInfo decimated = DefaultSystem().Devices[0].Files[0];
            decimated.DecimateDataTransform = new DecimateDataTransform { IsEnabled = true, SparsingRatio = 5 };
            var a = new FileDataForUpload { SyncInfo = plain, IsEmptyFile = true, LocalTimeDateTicks = 7 };
            var b = new FileDataForUpload { SyncInfo = decimated, IsEmptyFile = true, LocalTimeDateTicks = 7, Version = FileDataUploadVersion.V2 };
            // Both files are empty and have the same ticks, so the hash ignores the enabled
            // decimation (ratio 5) and the differing Version.
            Assert.Equal(a.FullFillmentHashAsBase64(), b.FullFillmentHashAsBase64());

            a.IsEmptyFile = b.IsEmptyFile = false;
            b.Version = a.Version;
            // Once both are data files at the same version, the ratio-5 decimation alone changes
            // the hash.
            Assert.NotEqual(a.FullFillmentHashAsBase64(), b.FullFillmentHashAsBase64());
            // A ratio of 1 keeps every sample, so it hashes like no decimation at all.
            decimated.DecimateDataTransform.SparsingRatio = 1;
            Assert.Equal(a.FullFillmentHashAsBase64(), b.FullFillmentHashAsBase64());
        }

        [Fact]
        public void QueueEnvelopeNamesItsMessageType()
        {
            // The constructor fixes the message type, and the payload is attached separately
            // through Message.
            var envelope = new QueueMessageEnvelope(QueueMessageEnvelope.MessageTypeEnum.NewFileUploadedMessage) { Message = new NewFileUploadedMessage { RemoteFile = "r" } };

            string json = JsonConvert.SerializeObject(envelope);

            // The enum is serialized by name, not by number.
            Assert.Contains("\"MessageType\":\"NewFileUploadedMessage\"", json);
            var read = JsonConvert.DeserializeObject<QueueMessageEnvelope>(json);
            Assert.Equal(QueueMessageEnvelope.MessageTypeEnum.NewFileUploadedMessage, read.MessageType);
            // After deserializing, Message is a JObject, so a reader must convert it to the
            // concrete type that MessageType names.
            Assert.Equal("r", ((Newtonsoft.Json.Linq.JObject)read.Message).ToObject<NewFileUploadedMessage>().RemoteFile);
        }

        [Fact]
        public void RemoteNamesUseTheDayOrMmForMonthlyUploads()
        {
            var day = new DateTime(2024, 3, 7);
            // A daily upload goes in a device folder, then a year-month folder, then a day folder.
            // Its file name joins the full date, the device and the name with '^'.
            Assert.Equal(@"D1\2024-03\07\2024-03-07^D1^F", DataPaths.GetRemoteLogFileName(day, "D1", "F", UploadJobInterval.Day));
            // A monthly upload puts the literal MM where the day would be, in both the folder and
            // the name, so all uploads of a month map to one remote file.
            Assert.Equal(@"D1\2024-03\MM\2024-03-MM^D1^F", DataPaths.GetRemoteLogFileName(day, "D1", "F", UploadJobInterval.Month));
        }

        [Fact]
        public void PatchReachesMatchingChannelsAndTheMostSpecificExplicitTransformWins()
        {
            SystemSyncInfo system = DefaultSystem();
            SystemSyncInfo patch = DefaultSystem();
            // The patch marks the channel's include transform as explicit and disabled.
            patch.Devices[0].Files[0].IncludeTransform = new IncludeOrNotTransform { IsExplicit = true, IsEnabled = false };
            SystemSyncInfo otherShape = DefaultSystem(dimensions: 2);
            // This channel differs only in Dimensions and carries an explicit decimation with
            // ratio 3.
            otherShape.Devices[0].Files[0].DecimateDataTransform = new DecimateDataTransform { IsExplicit = true, IsEnabled = true, SparsingRatio = 3 };

            ChannelSyncInfo channel = system.Devices[0].Files[0];
            // Before patching, neither the device nor the channel has an explicit transform, so
            // Resolve returns the system-level one.
            Assert.Same(system.IncludeTransform, channel.IncludeTransform.Resolve(system.IncludeTransform, system.Devices[0].IncludeTransform, channel.IncludeTransform));
            system.Patch(patch);
            system.Patch(otherShape);

            // Ratio 0 shows that the 2-dimensional channel's decimation was not applied to this
            // 1-dimensional channel.
            Assert.Equal(0, channel.DecimateDataTransform.EffectiveSparsingRatio);
            SyncTransformBase resolved = channel.IncludeTransform.Resolve(system.IncludeTransform, system.Devices[0].IncludeTransform, channel.IncludeTransform);
            // After the patch, the channel's explicit transform takes precedence over the device
            // and system levels and keeps the disabled state.
            Assert.Same(channel.IncludeTransform, resolved);
            Assert.False(resolved.IsEnabled);
        }
    }
}
