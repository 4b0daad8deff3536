/*
 * Gzip-compresses the payload part of a frame behind a 4-byte compressed length, and on reading
 * skips that length and inflates the rest into a memory stream with a size cap. The writer is
 * given a memory stream positioned at the payload. The reader is given the frame stream positioned
 * at that length field.
 */
using System.IO;
using System.IO.Compression;


namespace LANVIZO
{
    public interface IDMAGCompressor
    {
        void CompressWithLength(Stream outputStream, MemoryStream inputStream);
        void DeCompressWithLength(MemoryStream outputStream, Stream inputStream);
    }
    public class GZipCompressor : IDMAGCompressor
    {
        public void CompressWithLength(Stream outputStream, MemoryStream inputStream)
        {
            MemoryStream temp = new MemoryStream(1024);
            // Takes everything from the current position to the end, so the caller chooses where
            // the payload starts by setting Position.
            byte[] toCompress = new byte[inputStream.Length - inputStream.Position];
            inputStream.Read(toCompress, 0, toCompress.Length);
            byte[] compressed = gzipCompress(toCompress);
            outputStream.Write(System.BitConverter.GetBytes((uint)compressed.Length), 0, 4);
            outputStream.Write(compressed, 0, compressed.Length);
        }
        public void DeCompressWithLength(MemoryStream outputStream, Stream inputStream)
        {
            // the ungzip stream does not give false!=true length error!! so we skip the size info, as re-compressing the result is unprecise
            inputStream.Position += 4;

            // the decompressed data holds the 4 byte length prefix followed by at most MaxDataLength bytes of payload
            long maxDecompressedLength = (long)HeaderInfo.MaxDataLength + 4;
            // Reading stops when the gzip stream reports the end of data, and disposing it also
            // closes inputStream. The cap is 10 MiB plus 4, that is 10485764 bytes, so data that
            // inflates to one byte more throws InvalidDataException.
            using (var gzipStream = new BufferedStream(new GZipStream(inputStream, CompressionMode.Decompress), 64 * 1024))
            {
                byte[] copyBuffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = gzipStream.Read(copyBuffer, 0, copyBuffer.Length)) > 0)
                {
                    totalRead += read;
                    if (totalRead > maxDecompressedLength)
                        throw new InvalidDataException("decompressed data exceeds the maximum data length");
                    outputStream.Write(copyBuffer, 0, read);
                }
            }
            // Rewound so the caller can deserialize from the start.
            outputStream.Position=0;
        }

        private static byte[] gzipCompress(byte[] inputData)
        {
            if (inputData == null)
                throw new System.ArgumentNullException("inputData must be non-null");

            using (var outputStream = new MemoryStream())
            {
                using (var gzipStream = new BufferedStream(new GZipStream(outputStream, CompressionMode.Compress), 64 * 1024))
                {
                    gzipStream.Write(inputData, 0, inputData.Length);
                }

                // Runs only after the inner using has disposed the gzip stream, which flushes the
                // buffer and writes the gzip trailer; ToArray still works on the closed memory
                // stream.
                return outputStream.ToArray();
            }
        }
    }
}
