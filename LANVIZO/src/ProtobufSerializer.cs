/*
 * Maps registered types to uint indexes so protobuf frames can name their payload type. Writing
 * puts the index in the serialization info field, then a Fixed32 length prefix that becomes the
 * header's DataLength, then the message. Reading looks up the index to call a closed generic
 * deserializer by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using static LANVIZO.HeaderInfo;

namespace LANVIZO
{
    public class ProtobufSerializer : IDMAGSerializer
    {
        private class TypeSerializationInfo
        {
            public MethodInfo DeserializationWithoutLengthMethod { get; }
            public System.Type Type { get; }
            public uint Index { get; }
            public TypeSerializationInfo(System.Type type, uint index, MethodInfo desererializationWihouthLenght)
            {
                Type = type;
                Index = index;
                DeserializationWithoutLengthMethod = desererializationWihouthLenght;
            }
        };
        /// <summary>
        /// Both maps share the entries built in InitiSerializables, keyed by index and by exact
        /// type.
        /// </summary>
        private Dictionary<uint, TypeSerializationInfo> DeSerializers { get; } = new Dictionary<uint, TypeSerializationInfo>();
        private Dictionary<System.Type, TypeSerializationInfo> Serializers { get; } = new Dictionary<System.Type, TypeSerializationInfo>();
        public object DeserializeWithoutLength(Stream inputStream, uint serializationInfo)
        {
            // Unknown indexes throw KeyNotFoundException; errors inside the deserializer arrive
            // wrapped in TargetInvocationException by Invoke.
            return DeSerializers[serializationInfo].DeserializationWithoutLengthMethod.Invoke(this, new object[] { inputStream });
        }
        public System.Type GetDataType(uint serializationInfo)
        {

            return DeSerializers[serializationInfo].Type;
        }
        public T DeserializeWithoutLengthPrefix<T>(Stream source)
        {
            // Reads to the end of the stream as one message with no length prefix.
            return ProtoBuf.Serializer.Deserialize<T>(source);
        }

        public static ProtoBuf.PrefixStyle DataLengthStyle { get { return ProtoBuf.PrefixStyle.Fixed32; } }

        /// <summary>
        /// Looks up the exact runtime type, so an unregistered subtype throws KeyNotFoundException
        /// and a null object throws NullReferenceException.
        /// </summary>
        public void SerializeWithLength<T>(Stream outputStream, T objectToSerialize)
        {
            //serializing the data type as uint32 beforne the protobuf payload
            TypeSerializationInfo typeToSerialize = Serializers[objectToSerialize.GetType()];
            outputStream.Write(System.BitConverter.GetBytes(typeToSerialize.Index), 0, 4);

            //payload
            ProtoBuf.Serializer.NonGeneric.SerializeWithLengthPrefix(outputStream, objectToSerialize, DataLengthStyle, 0);
        }

        public void InitiSerializables(Dictionary<uint, System.Type> serialiazables)
        {
            foreach (KeyValuePair<uint, System.Type> t in serialiazables)
            {
                var index = t.Key;
                var serializableType = t.Value;
                // Closes DeserializeWithoutLengthPrefix over each type once, so reading needs no
                // generic argument.
                var genericMethod = GetType().GetMethod("DeserializeWithoutLengthPrefix").MakeGenericMethod(serializableType);
                TypeSerializationInfo newInfo = new TypeSerializationInfo(serializableType, index, genericMethod);
                // Add throws ArgumentException if a type appears under two indexes, or if this
                // runs twice on one instance.
                DeSerializers.Add(index, newInfo);
                Serializers.Add(serializableType, newInfo);
            }
        }
    }
}
