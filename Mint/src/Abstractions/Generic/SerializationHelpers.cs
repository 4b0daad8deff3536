/*
 * Extension helpers that wrap a string (as UTF-8) or a byte array in a new MemoryStream rewound to
 * position 0, and that copy a stream's remaining content into a byte array.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace Mint.Abstractions.Generic {
    public static class SerializationHelpers {

        public static Stream ToStream(this string str)
        {
            MemoryStream stream = new MemoryStream();
            // Encoding.UTF8 makes the writer emit a byte order mark first; the writer is not
            // disposed, because disposing it would close the stream.
            StreamWriter writer = new StreamWriter(stream, Encoding.UTF8);
            writer.Write(str);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }
        public static Stream ToStream(this byte[] str)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(str);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position to its end.
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            } 
        }
    }
}
