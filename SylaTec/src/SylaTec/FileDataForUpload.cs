/*
 * Holds one channel's data prepared for upload: the MessagePack-serialized local time offset, date
 * ticks, empty flag and three data arrays, plus string keys for upload metadata.
 * FullFillmentHashAsBase64 builds a fingerprint from the date, the channel identity taken from the
 * inherited SyncInfo and, for non-empty files, the inherited Version and the effective decimation
 * ratio.
 */
using System;
using MessagePack;

namespace SylaTec
{
    public enum FileDataUploadVersion
    {
        None,
        [Obsolete]
        V1,
        V2,
        V2Multi
    }

    [MessagePackObject]
    public class FileDataForUpload : FileDataForUploadBase
    {
        [Key(3)]
        public double LocalTimeOffsetHours { get; set; }

        [Key(5)]
        public long LocalTimeDateTicks { get; set; }

        [Key(6)]
        public bool IsEmptyFile { get; set; }

        /// <summary>
        /// Builds a compact JSON object, SHA-256 hashes it and Base64-encodes the result.
        /// Newtonsoft writes ExpandoObject members in insertion order, so reordering the
        /// assignments below changes every hash. SyncInfo and SyncInfo.Target must not be null.
        /// </summary>
        public string FullFillmentHashAsBase64()
        {
            dynamic envelope = new System.Dynamic.ExpandoObject();
            envelope.Date = LocalTimeDateTicks;
            envelope.Device = this.SyncInfo.Target.Device;
            envelope.Name = this.SyncInfo.Target.Name;
            envelope.Dimensions = this.SyncInfo.Target.Dimensions;
            envelope.IsEmptyFile = IsEmptyFile;
            // Empty files leave out Version and the decimation ratio, so two empty files for the
            // same channel and date hash equal whatever their version.
            if (!IsEmptyFile)
            {
                envelope.Version = Version;
                // This is 0 when decimation is disabled or the ratio is 1 or less, so those
                // settings give the same hash.
                envelope.DecimateTransformEffective = this.SyncInfo.DecimateDataTransform.EffectiveSparsingRatio;
            }
            string withoutHeader = Newtonsoft.Json.JsonConvert.SerializeObject(envelope, Newtonsoft.Json.Formatting.None);
            return Convert.ToBase64String(ComputeSHA256Hash(withoutHeader));
        }

        public static string MetadataHeaderName { get { return "Infov0"; } }
        public static string MetadataHashedFullFillment { get { return "Fullfills"; } }
        public static string MetadataHashedIsEmpty { get { return "Isempty"; } }
        public static string MetadataIsTemporary { get { return "IsTemporary"; } }

        /// <summary>
        /// Defaulting to empty arrays rather than null keeps freshly constructed instances
        /// serializable without null checks.
        /// </summary>
        [Key(10)]
        public byte[] TxtData { get; set; } = new byte[0];
        [Key(11)]
        public int[] XOffsets { get; set; } = new int[0];
        [Key(12)]
        public double[] YValues { get; set; } = new double[0];
    }
}
