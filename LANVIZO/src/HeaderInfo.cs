/*
 * Defines the fixed 22-byte frame header and converts it to and from bytes. Writing is split in
 * two: WriteBasicInfoToStream emits the first 14 bytes, and then either WriteLastEightBytes or a
 * serializer supplies the serialization info and length that finish it. Reading fills a 22-byte
 * buffer from a stream, checks the 4-byte magic and version 1, then unpacks each field. Any
 * failure leaves IsValid false rather than throwing. Values use BitConverter's machine byte order
 * on both ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LANVIZO
{
    public class HeaderInfo           //Header needs to have a fixed size, and the peer reader does not know how to read a diferent header
    {
        [Flags]
        public enum TransmissionFlags : ushort
        {
            None = 0,
            HeartbeatOk = 1,
            Exiting = 2,
            UnknownObjectReceived = 3,
        }

        public static string Magic = "LANVIZO";
        /// <summary>
        /// Only the first MagicLength bytes, 4, go on the wire and are checked.
        /// </summary>
        public static byte[] MagicBytes = System.Text.Encoding.ASCII.GetBytes(Magic);
        private static int MagicLength { get { return 4; } }
        /// <summary>
        /// Layout: magic 0–3, version 4–5, flags 6–7, serialization type 8, compression type 9,
        /// request id 10–13, serialization info 14–17, data length 18–21.
        /// </summary>
        public static int HeaderLength { get { return 22; } }
        /// <summary>
        /// Offset of the data length field, which is also where a compressed payload's own length
        /// prefix is read.
        /// </summary>
        public static int HeaderLengthWithoutSizePrefix { get { return 18; } }
        /// <summary>
        /// 10485760 bytes; a header whose DataLength is this or more is marked invalid.
        /// </summary>
        public static uint MaxDataLength { get { return 10 * 1024 * 1024; } }
        public bool IsValid { get; private set; }
        public byte[] Buffer { get; private set; }

        public TransmissionFlags Flags { get; set; }
        public LANVIZOReaderWriter.SerializationType SerializationType { get; set; }
        public LANVIZOReaderWriter.CompressionType CompressionType { get; set; }
        public int RequestId { get; set; }
        public ushort Version { get; set; } = 1;

        public uint SerializationInfo { get; set; }
        public uint DataLength { get; set; }

        public void WriteBasicInfoToStream(Stream stream)
        {
            // Writes 14 bytes: magic, version, flags, both type bytes and request id; the header
            // is not complete until eight more bytes follow.
            stream.Write(MagicBytes, 0, MagicLength);
            stream.Write(BitConverter.GetBytes(Version), 0, 2);
            stream.Write(BitConverter.GetBytes((ushort)(Flags)), 0, 2);
            stream.WriteByte((byte)SerializationType);
            stream.WriteByte((byte)CompressionType);
            stream.Write(BitConverter.GetBytes(RequestId), 0, 4);

        }
        /// <summary>
        /// Finishes a header-only frame; for payload frames the serializer writes these eight bytes
        /// instead.
        /// </summary>
        public void WriteLastEightBytes(Stream stream)
        {
            stream.Write(BitConverter.GetBytes(SerializationInfo), 0, 4);     //needed for protobuf deserialization preparation
            stream.Write(BitConverter.GetBytes(DataLength), 0, 4);
        }

        public HeaderInfo()
        {
        }
        public HeaderInfo(byte[] buffer)
        {
            BuildInfoFromBytes(buffer);
        }
        public void buildFromBytes(byte[] buffer)
        {
            BuildInfoFromBytes(buffer);
        }
        public async Task<int> BuildFromStreamAsync(Stream stream, CancellationToken cancelToken)
        {
            byte[] tepmBuffer = new byte[HeaderLength];
            // A single read may return fewer than 22 bytes, so reading goes on until the header is
            // whole or the stream ends. A header cut short is not parsed and stays invalid.
            int read = 0;
            Task<int> firstComplete;
            // Example: reads of 10 and then 12 bytes fill the header, while reads of 10 and then 0
            // stop with read at 10 and leave it invalid.
            do
            {
                var taskReader = stream.ReadAsync(tepmBuffer, read, HeaderLength - read, cancelToken);
                firstComplete = await Task.WhenAny(new[] { taskReader }).ConfigureAwait(false);
                // Result throws if the read faulted or was cancelled, which faults the returned
                // task.
                read += firstComplete.Result;
            } while (firstComplete.Result > 0 && read < HeaderLength);
            // A cancelled token also leaves the header unparsed even when all 22 bytes arrived.
            if (!cancelToken.IsCancellationRequested && read == HeaderLength)
            {

                BuildInfoFromBytes(tepmBuffer);
            }

            // Returns the byte count read, not whether the header is valid.
            return read;
        }
        public void BuildFromStream(Stream stream)
        {
            byte[] tepmBuffer = new byte[HeaderLength];
            // Reads until the header is whole or the stream ends; a header cut short stays invalid.
            int read = 0, count;
            while (read < HeaderLength && (count = stream.Read(tepmBuffer, read, HeaderLength - read)) > 0)
            {
                read += count;
            }
            if (read == HeaderLength)
                BuildInfoFromBytes(tepmBuffer);
        }
        private void BuildInfoFromBytes(byte[] buffer)
        {
            // LANVIZO version 1 
            Buffer = new byte[HeaderLength];
            Array.Copy(buffer, Buffer, HeaderLength);

            // A wrong length or magic returns with IsValid false and the parsed fields unchanged.
            if (buffer.Length != HeaderLength || Encoding.ASCII.GetString(buffer, 0, MagicLength) != Magic.Substring(0, MagicLength))
            {
                IsValid = false;
                return;
            }


            try
            {
                // Overwrites the default Version of 1 with the peer's value; any other version
                // throws below and is caught, leaving the header invalid.
                Version = BitConverter.ToUInt16(buffer, 4);

                if (Version == 1)
                {
                    Flags = (TransmissionFlags)BitConverter.ToUInt16(buffer, 6);
                    SerializationType = (LANVIZOReaderWriter.SerializationType)buffer[8];
                    CompressionType = (LANVIZOReaderWriter.CompressionType)buffer[9];
                    RequestId = (BitConverter.ToInt32(buffer, 10));
                    SerializationInfo = BitConverter.ToUInt32(buffer, 14);
                    DataLength = BitConverter.ToUInt32(buffer, HeaderLengthWithoutSizePrefix);
                    // Example: DataLength 10485759 is valid, 10485760 is not.
                    IsValid = DataLength < MaxDataLength;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("lanvizo version " + Version + " not supported!");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                IsValid = false;
            }

        }

    }
}
