/*
 * Contract shared by serializers: write an object with its info and length header fields, and read
 * a payload back by serialization info.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LANVIZO
{
    public interface IDMAGSerializer
    {
        void SerializeWithLength<T>(Stream outputStream, T objectToSerialize);
        object DeserializeWithoutLength(Stream inputStream, uint serializationInfo);

        void InitiSerializables(Dictionary<uint, System.Type> Serializables);
    }

}
