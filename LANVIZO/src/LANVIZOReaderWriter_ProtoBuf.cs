/*
 * Frames objects onto a stream as a 22-byte header followed by a payload, and reads them back.
 * WriteToStream picks a serializer and an optional compressor by enum and writes the first 14
 * header bytes; the serializer or compressor supplies the last eight, serialization info and
 * length. Signal frames are header-only, with only flags and request id set. Reading parses the
 * header, returns early for invalid headers and signal flags, and applies the optional protobuf
 * type filter. It then seeks past the header and deserializes, decompressing into a memory stream
 * first when gzip is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static LANVIZO.HeaderInfo;
namespace LANVIZO
{
    /// <summary>
    /// Uncompressed default writes come from the two subclasses; the other members are met by
    /// LANVIZOReaderWriter's public methods.
    /// </summary>
    public interface IDMAGReaderWriterWithSerComp
    {
        void WriteToStream<T>(T objectToSend, Stream stream, int requestId = 0) where T : class;
        LANVIZOReaderWriter.ReadFromStreamAnswer ReadFromStream(Stream stream, List<Type> filter = null);
        Task<LANVIZOReaderWriter.ReadFromStreamAnswer> ReadFromStreamAsync(Stream stream, CancellationToken cancelToken, List<Type> filter = null);
        void SendExiting(Stream stream);
        void SendHeartbeatOk(Stream stream);
        void SendUnknownObjectReceived(Stream stream, int requestId = 0);
        void WriteToStream<T>(T objectToSend, Stream stream, LANVIZOReaderWriter.CompressionType compression, LANVIZOReaderWriter.SerializationType serializationType, int requestId) where T : class;

    }
    /// <summary>
    /// Sends uncompressed protobuf frames by default; reading still follows each header's
    /// serialization type.
    /// </summary>
    public class LANVIZOReaderWriter_ProtoBuf : LANVIZOReaderWriter, IDMAGReaderWriterWithSerComp
    {


        public LANVIZOReaderWriter_ProtoBuf(Dictionary<uint, Type> serialiazables) : base(serialiazables)
        {

        }
        public void WriteToStream<T>(T objectToSend, Stream stream, int requestId = 0) where T : class
        {
            WriteToStream<T>(objectToSend, stream, CompressionType.none, SerializationType.protobuf, requestId);
        }


    }
    /// <summary>
    /// Same as the protobuf variant but sends uncompressed ASCII frames by default, and ASCII
    /// accepts only strings.
    /// </summary>
    public class LANVIZOReaderWriter_ASCII : LANVIZOReaderWriter, IDMAGReaderWriterWithSerComp
    {


        public LANVIZOReaderWriter_ASCII(Dictionary<uint, Type> serialiazables) : base(serialiazables)
        {

        }
        public void WriteToStream<T>(T objectToSend, Stream stream, int requestId = 0) where T : class
        {
            WriteToStream<T>(objectToSend, stream, CompressionType.none, SerializationType.ASCII, requestId);
        }


    }

    public class LANVIZOReaderWriter
    {
        private Dictionary<uint, Type> Serialiazables { get; }
        public LANVIZOReaderWriter(Dictionary<uint, Type> serialiazables)
        {
            this.Serialiazables = serialiazables;
            // Both serializers exist for every instance, but only the protobuf one gets the type
            // table; the same dictionary feeds its index and type maps.
            SerializerProtoBuf = new ProtobufSerializer();
            SerializerASCII = new AsciiSerializer();
            SerializerProtoBuf.InitiSerializables(serialiazables);

            CompressorGZip = new GZipCompressor();
        }

        private ProtobufSerializer SerializerProtoBuf { get; }
        private AsciiSerializer SerializerASCII { get; }
        private GZipCompressor CompressorGZip { get; }


        /// <summary>
        /// json, xml and custom have no serializer and yield null, which callers turn into
        /// NotImplementedException.
        /// </summary>
        private IDMAGSerializer ChooseSerializer(SerializationType serializationType)
        {
            if (serializationType == SerializationType.protobuf)
                return SerializerProtoBuf;
            if (serializationType == SerializationType.ASCII)
                return SerializerASCII;
            return null;
        }
        /// <summary>
        /// Returns null for none as well as for custom; callers tell those apart by the requested
        /// value.
        /// </summary>
        private IDMAGCompressor ChooseCompressor(CompressionType compressionType)
        {
            if (compressionType == CompressionType.gzip)
                return CompressorGZip;
            return null;
        }

        public void WriteToStream<T>(T objectToSend, Stream stream, CompressionType compression, SerializationType serializationType, int requestId) where T : class
        {
            var serialization = ChooseSerializer(serializationType);
            if (serialization == null)
                throw new NotImplementedException("serializer " + serializationType + " not implemented");
            // Both checks happen before anything is written, so an unsupported type leaves the
            // stream untouched.
            var compressor = ChooseCompressor(compression);
            if (compression != CompressionType.none && compressor == null)
                throw new NotImplementedException("compression type: " + compression + " is not implemented.");

            HeaderInfo writeHeader = CreateHeader(compression, serializationType, requestId);
            // Only the first 14 header bytes are written here; the serializer or compressor writes
            // the last eight.
            writeHeader.WriteBasicInfoToStream(stream);

            if (compression == CompressionType.none)
            {
                //payload
                serialization.SerializeWithLength(stream, objectToSend);
            }
            else
            {

                //comnpression +payload
                MemoryStream tempStream = new MemoryStream(1024);
                // Serializing into memory first lets the uncompressed length be dropped and
                // replaced by the compressed one.
                serialization.SerializeWithLength(tempStream, objectToSend);
                tempStream.Position = 0;
                /*  hacking the tempstream so the resulting length is writen before the comprimed data  */
                byte[] uintAlignBuffer = new byte[4];       // the datalength info is from the seconf 4bytes
                // Copies the serialization info, header bytes 14–17, straight to the stream.
                tempStream.Read(uintAlignBuffer, 0, uintAlignBuffer.Length);
                // Example: ASCII "hi" leaves 10 bytes in tempStream: info 0, length 2 and two text
                // bytes. The 0 goes out here, the two text bytes are compressed, and the
                // compressed length fills header bytes 18–21.
                stream.Write(uintAlignBuffer, 0, uintAlignBuffer.Length);

                //positon set to data fro serializtion, not addresses...
                tempStream.Position = 8;       //skipping the resulting length of ASCII serilziation written to the stream 
                                                      //compress the data.

                compressor.CompressWithLength(stream, tempStream);
            }
        }
        private static HeaderInfo CreateHeader(CompressionType compression, SerializationType serializationType, int requestId)
        {
            // Version keeps its default of 1; SerializationInfo and DataLength are not set because
            // this header object writes only its first 14 bytes.
            HeaderInfo writeHeader = new HeaderInfo
            {
                CompressionType = compression ,
                Flags = TransmissionFlags.None,
                SerializationType = serializationType,
                RequestId = requestId
            };

            return writeHeader;
        }

        /// <summary>
        /// Writes a full 22-byte frame with no payload; serialization info and data length stay
        /// zero.
        /// </summary>
        private void Signal(Stream stream, TransmissionFlags flags, int requestId)
        {
            HeaderInfo signalingHeader = new HeaderInfo { Flags = flags, RequestId = requestId };
            signalingHeader.WriteBasicInfoToStream(stream);
            signalingHeader.WriteLastEightBytes(stream);
        }
        public void SendHeartbeatOk(Stream stream)
        {
            Signal(stream, TransmissionFlags.HeartbeatOk, 0);
        }

        public void SendExiting(Stream stream)
        {
            Signal(stream, TransmissionFlags.Exiting, 0);
        }
        public void SendUnknownObjectReceived(Stream stream, int requestId = 0)
        {
            Signal(stream, TransmissionFlags.UnknownObjectReceived, requestId);
        }
        public class ReadFromStreamAnswer
        {
            public object ReceivedObject { get; set; }
            public int RequestId { get; set; }

            public readFromStreamResult Result { get; set; }
        }
        public async Task<ReadFromStreamAnswer> ReadFromStreamAsync(Stream stream, CancellationToken cancelToken, List<Type> filter = null)
        {

            HeaderInfo header = new HeaderInfo();
            // WhenAny waits for the header read but does not rethrow its failure, so a failed or
            // cancelled read leaves the header invalid and null is returned.
            await Task.WhenAny(new[] { header.BuildFromStreamAsync(stream, cancelToken) }).ConfigureAwait(false);
            return ReadFromStreamEnd(stream, header, filter);

        }

        public ReadFromStreamAnswer ReadFromStream(Stream stream, List<Type> filter = null)
        {
            HeaderInfo header = new HeaderInfo();
            header.BuildFromStream(stream);

            return ReadFromStreamEnd(stream, header, filter);

        }
        /// <summary>
        /// Returns null for an invalid header or a filtered-out type, and an answer holding only
        /// Result for signal frames. Otherwise it returns the decoded object with Result left at
        /// Success (0).
        /// </summary>
        private ReadFromStreamAnswer ReadFromStreamEnd(Stream stream, HeaderInfo header, List<Type> filter = null)
        {
            ReadFromStreamAnswer readFromStreamResult = new ReadFromStreamAnswer();

            if (!header.IsValid)
            {
                return null;
            }
            // Flags are matched by equality, and signal answers leave RequestId at 0; None, or any
            // value other than these three, goes on to payload decoding.
            if (header.Flags == TransmissionFlags.HeartbeatOk)
            {
                readFromStreamResult.Result = readFromStreamResult.Result = LANVIZO.readFromStreamResult.HearbeatReceived;
                return readFromStreamResult;
            }
            if (header.Flags == TransmissionFlags.Exiting)
            {
                readFromStreamResult.Result = LANVIZO.readFromStreamResult.ExitingNowReceived;
                return readFromStreamResult;
            }
            if (header.Flags == TransmissionFlags.UnknownObjectReceived)
            {
                readFromStreamResult.Result = LANVIZO.readFromStreamResult.sentObjectNotUnderstood;
                return readFromStreamResult;

            }



            IDMAGSerializer serialization = ChooseSerializer(header.SerializationType);
            if (serialization == null)
            {
                throw new NotImplementedException("serializer " + header.SerializationType + " not implemented");
            }
            var compressor = ChooseCompressor(header.CompressionType);
            if ((header.CompressionType != CompressionType.none) && (compressor == null))
            {
                throw new NotImplementedException("compression type: " + header.CompressionType + " is not implemented.");
            }
            //positon set to beginning of the payload data, but just if the template data type is not in filter.
            if (filter != null)
            {
                // The filter applies only to protobuf frames, so ASCII frames pass any filter; an
                // index not in the type table makes GetDataType throw KeyNotFoundException.
                if (header.SerializationType == SerializationType.protobuf)
                {
                    Type type = this.SerializerProtoBuf.GetDataType(header.SerializationInfo);
                    if (!filter.Contains(type))
                    {
                        return null;
                    }
                }
            }

            //object is allwas serialized with length, at the beginning of the frame

            Object payloadObject;
            if (header.CompressionType == CompressionType.none)
            {
                //the lengt prefix info is by proto ncessary, so just stream is passed forward, with postion adjusted to the header length.

                stream.Position = HeaderLength;

                // Assumes the frame starts at position 0 of a seekable stream; the payload is read
                // from byte 22 to the end of the stream.
                payloadObject =serialization.DeserializeWithoutLength(stream, header.SerializationInfo);
            }
            else
            {
                // Moves back from 22 to 18 so the compressor finds the compressed length it skips.
                stream.Position = HeaderLengthWithoutSizePrefix;
                //memory stream is needed, as we can not read directly from the compressionStream...
                //deflate length knowledge is needed, as decopressionStream throws error after reading from compression end as true!=false error in size read.

                MemoryStream tempStream = new MemoryStream(1024);
                compressor.DeCompressWithLength(tempStream, stream);
                tempStream.Position = 0;
                payloadObject = serialization.DeserializeWithoutLength(tempStream, header.SerializationInfo);
                tempStream.Dispose();
            }
            readFromStreamResult.ReceivedObject = payloadObject;
            // RequestId is copied only for payload frames.
            readFromStreamResult.RequestId = header.RequestId;
            return readFromStreamResult;
        }

        /// <summary>
        /// Stored in header byte 9; only none and gzip are handled.
        /// </summary>
        public enum CompressionType : byte
        {
            none = 0,
            gzip = 1,
            custom = 255,
        }

        /// <summary>
        /// Stored in header byte 8; only ASCII and protobuf have serializers.
        /// </summary>
        public enum SerializationType : byte
        {
            ASCII = 0,
            protobuf = 1,
            json = 2,
            xml = 3,
            custom = 255,
        }

    }

    /// <summary>
    /// Codes for ReadFromStreamAnswer.Result; Success is the default left for decoded payloads.
    /// </summary>
    public enum readFromStreamResult
    {
        Success = 0,
        Failure = 1,
        HearbeatReceived = 2,
        ExitingNowReceived = 3, //Heads-up socket is about to be closed
        sentObjectNotUnderstood = 4 //The sent object was not a serializable
    };
}
