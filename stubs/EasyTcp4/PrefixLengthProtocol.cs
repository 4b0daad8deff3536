// Stands in for the EasyTcp4 library (not served by NuGet): frames are a 4-byte little-endian length, then the data.
using System;
using System.IO;

namespace EasyTcp4.Protocols.Tcp
{
    public class PrefixLengthProtocol
    {
        public PrefixLengthProtocol(int maxMessageLength)
        {
            MaxMessageLength = maxMessageLength;
        }

        public int MaxMessageLength { get; }

        internal byte[] Frame(byte[] data)
        {
            if (data.Length > MaxMessageLength)
                throw new ArgumentException("message of " + data.Length + " bytes exceeds " + MaxMessageLength);
            var frame = new byte[4 + data.Length];
            BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
            data.CopyTo(frame, 4);
            return frame;
        }

        /// <summary>
        /// Returns null when the peer closed the connection between frames.
        /// </summary>
        internal byte[] ReadFrame(Stream stream)
        {
            var prefix = ReadExactly(stream, 4);
            if (prefix == null)
                return null;
            int length = BitConverter.ToInt32(prefix, 0);
            if (length < 0 || length > MaxMessageLength)
                throw new InvalidDataException("frame length " + length + " exceeds " + MaxMessageLength);
            return ReadExactly(stream, length) ?? throw new EndOfStreamException();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                    return offset == 0 ? null : throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
