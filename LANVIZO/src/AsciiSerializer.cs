/*
 * Turns strings into ASCII frame payloads and back. The writer fills the last eight header bytes
 * with a zero serialization info and the byte count, then writes the bytes. The reader takes
 * everything left in the stream as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using static LANVIZO.HeaderInfo;

namespace LANVIZO
{
    class AsciiSerializer : IDMAGSerializer
    {
        public object DeserializeWithoutLength(Stream inputStream, uint serializationInfo)
        {
            String result;
            // Reads to the end of the stream, so the payload must be the last data in it;
            // disposing the reader also closes inputStream.
            using (StreamReader reader = new StreamReader(inputStream))
            {
                result = reader.ReadToEnd();
            }
            return result;
        }

        public void SerializeWithLength<T>(Stream outputStream, T objectToSerialize)
        {
            if (!(objectToSerialize is String))
            {
                throw new ArgumentException("only strings are supported");
            }

            outputStream.Write(BitConverter.GetBytes(0), 0, 4); //this serializer has no info to convey to deserializer

            String stringToSerialize = (String)(object)objectToSerialize;
            // Any character outside ASCII is written as '?'.
            byte[] asciibytes = Encoding.ASCII.GetBytes(stringToSerialize);
            outputStream.Write(BitConverter.GetBytes(asciibytes.Length), 0, 4);     //we write the length again as uint32, we need the header indipendent from dataModel knowledge
            outputStream.Write(asciibytes, 0, asciibytes.Length);
        }

        public void InitiSerializables(Dictionary<uint, Type> serialiazables)
        {
        }
    }
}
