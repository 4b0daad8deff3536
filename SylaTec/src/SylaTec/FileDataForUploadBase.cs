/*
 * Base payload for uploads, serialized by MessagePack under explicit integer keys, with RemoteFile
 * left out of the serialized form. Subclasses use the SHA-256 helper to hash text.
 */
using System;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using MessagePack;
using SylaTec.AzureReader;
using Newtonsoft.Json;
namespace SylaTec
{
    [MessagePackObject(false)]
    public class FileDataForUploadBase
    {
        [Key(1)]
        public FileDataUploadVersion Version { get; set; } = FileDataUploadVersion.V2Multi;
        [Key(2)]
        public ChannelSyncInfo SyncInfo { get; set; }
        [Key(4)]
        public long UploadTimeUTCTicks { get; set; }
        [IgnoreMember]
        public string RemoteFile { get; set; }

        /// <summary>
        /// Hashes the UTF-8 bytes of text into 32 bytes; a null text throws from GetBytes.
        /// </summary>
        protected byte[] ComputeSHA256Hash(string text)
        {
            using (SHA256Managed sha256hash = new SHA256Managed())
            {
                return sha256hash.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }
    }
}
