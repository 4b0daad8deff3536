// WCF's web encoder, except that a request without a body (a PUT/POST command, with or without a content type) is
// read as an empty message, and a fault is written as its reason's text: Mono's encoder throws on both on a pool
// thread, which ends the process. Used by RESTHostHelpers; stubs/ compiles this same file for the Carbide laser
// stand-in's host (internal in both assemblies).
using System;
using System.IO;
using System.Text;
using System.ServiceModel.Channels;

namespace Utils
{
    internal class EmptyBodyEncodingElement : MessageEncodingBindingElement
    {
        private readonly WebMessageEncodingBindingElement Inner = new WebMessageEncodingBindingElement();

        public override MessageVersion MessageVersion { get { return MessageVersion.None; } set { } }

        public override BindingElement Clone()
        {
            return new EmptyBodyEncodingElement();
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new Factory(new Encoder(Inner.CreateMessageEncoderFactory().Encoder));
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return Inner.GetProperty<T>(context) ?? context.GetInnerProperty<T>();
        }

        private class Factory : MessageEncoderFactory
        {
            private readonly MessageEncoder encoder;

            public Factory(MessageEncoder encoder)
            {
                this.encoder = encoder;
            }

            public override MessageEncoder Encoder { get { return encoder; } }

            public override MessageVersion MessageVersion { get { return MessageVersion.None; } }
        }

        private class Encoder : MessageEncoder
        {
            private readonly MessageEncoder Inner;

            public Encoder(MessageEncoder inner)
            {
                Inner = inner;
            }

            public override string ContentType { get { return Inner.ContentType; } }

            public override string MediaType { get { return Inner.MediaType; } }

            public override MessageVersion MessageVersion { get { return Inner.MessageVersion; } }

            public override bool IsContentTypeSupported(string contentType)
            {
                return contentType == null || Inner.IsContentTypeSupported(contentType);
            }

            public override T GetProperty<T>()
            {
                return Inner.GetProperty<T>();
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                var body = new MemoryStream();
                stream.CopyTo(body);
                body.Position = 0;
                return contentType == null || body.Length == 0 ? Message.CreateMessage(MessageVersion.None, null) : Inner.ReadMessage(body, maxSizeOfHeaders, contentType);
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                return Inner.ReadMessage(buffer, bufferManager, contentType);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                if (message.IsFault)
                {
                    // Mono's encoder cannot write the fault of an unhandled error either, and throws on
                    // the same pool thread: the fault's reason goes out as text.
                    var text = Encoding.UTF8.GetBytes(MessageFault.CreateFault(message, int.MaxValue).Reason.GetMatchingTranslation().Text);
                    stream.Write(text, 0, text.Length);
                    return;
                }
                Inner.WriteMessage(message, stream);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return Inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }
        }
    }
}
