/*
 * Upload payload holding several file parts and their job interval, with a hash fingerprinting
 * target and interval.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using SylaTec.AzureReader;
using MessagePack;
using Newtonsoft.Json;

namespace SylaTec
{
    [MessagePackObject(false)]
    public class MultiFileDataForUpload : FileDataForUploadBase
    {
        [Key(7)]
        public UploadJobInterval Interval { get; set; }
        [Key(8)]
        public List<FileDataForUpload> Parts { get; set; } = new List<FileDataForUpload>();

        /// <summary>
        /// Returns the 44-character base64 SHA-256 of compact JSON built from the target's Device,
        /// Name and Dimensions plus Interval.
        /// </summary>
        public string FullFillmentHashAsBase64()
        {
            dynamic config = new System.Dynamic.ExpandoObject();
            config.Device = SyncInfo.Target.Device;
            config.Name = SyncInfo.Target.Name;
            config.Dimensions = SyncInfo.Target.Dimensions;
            // Keys serialize in assignment order, so reordering these lines changes the hash.
            config.Interval = Interval;

            string strConf = JsonConvert.SerializeObject(config, Formatting.None);
            return Convert.ToBase64String(ComputeSHA256Hash(strConf));
        }
    }
}
