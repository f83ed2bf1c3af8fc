// Stand-in for Spotware's OpenAPI.Net: the framing of messages on the wire, shared by the client and the stand-in server.
// A frame is a 4-byte big-endian length, then a ProtoMessage holding the message's type name and its bytes.
using Google.Protobuf;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenAPI.Net
{
    public static class MessageFrame
    {
        private static readonly Dictionary<string, MessageParser> Parsers =
            OpenApiMessagesReflection.Descriptor.MessageTypes.ToDictionary(type => type.Name, type => type.Parser);

        public static void Write(Stream stream, IMessage message)
        {
            var body = new ProtoMessage { PayloadType = message.Descriptor.Name, Payload = message.ToByteString() }.ToByteArray();
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame);
            }
        }

        // Blocks until a whole frame is read; throws when the connection ends
        public static IMessage Read(Stream stream)
        {
            var header = new byte[4];
            stream.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
            stream.ReadExactly(body);
            var wrapper = ProtoMessage.Parser.ParseFrom(body);
            return Parsers[wrapper.PayloadType].ParseFrom(wrapper.Payload);
        }
    }
}
