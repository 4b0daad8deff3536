/*
 * Queue message types: an envelope carries a type tag and an untyped body, and
 * NewFileUploadedMessage is the only body kind the tag names besides None.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SylaTec
{
    public class NewFileUploadedMessage
    {
        public enum FileUploadMessageVersion
        {
            V0
        }

        public FileUploadMessageVersion Version { get; set; }

        public string Fullfills { get; set; }

        public string RemoteFile { get; set; }

        public bool IsTemporary { get; set; }
    }

    public class QueueMessageEnvelope
    {
        /// <summary>
        /// Leaves MessageType at None, the enum's default value.
        /// </summary>
        public QueueMessageEnvelope()
        {
        }

        public QueueMessageEnvelope(MessageTypeEnum type)
        {
            MessageType = type;
        }

        public enum MessageTypeEnum
        {
            None,
            NewFileUploadedMessage
        }

        /// <summary>
        /// Newtonsoft.Json writes the enum name, such as "NewFileUploadedMessage", instead of its
        /// number.
        /// </summary>
        [JsonConverter(typeof (StringEnumConverter))]
        public MessageTypeEnum MessageType { get; set; }

        /// <summary>
        /// Typed as object, so readers must choose the concrete type from MessageType.
        /// </summary>
        public object Message { get; set; }
    }
}
