/*
 * Base of all messages, framed as a ushort type, a ushort flags field and a type-specific body.
 * Read dispatches on the type code to the matching reading constructor. Write emits the header
 * before the subclass writes its body, so both sides must agree on each body's field order.
 */
using Daldevel.Rpc.Enums;
using System.IO;

namespace Daldevel.Rpc.Messages
{
    internal abstract class Message
    {
        public MessageType Type { get; }
        public HeaderFlags Flags { get; set; }

        protected Message(MessageType type)
        {
            Type = type;
        }

        public static Message Read(BinaryReader reader)
        {
            var type = (MessageType)reader.ReadUInt16();
            var flags = (HeaderFlags)reader.ReadUInt16();
            Message message;

            switch (type)
            {
                case MessageType.Handshake:
                    message = new HandshakeMessage(reader);
                    break;
                case MessageType.Register:
                    message = new RegisterMessage(reader);
                    break;
                case MessageType.Call:
                    message = new CallMessage(reader);
                    break;
                case MessageType.Result:
                    message = new ResultMessage(reader);
                    break;
                default:
                    // An unknown code leaves the body unread, and the exception ends the read
                    // loop.
                    throw new InvalidDataException($"Unknown message type {type}");
            }

            // Flags come from the header, so they are set here once instead of in each reading
            // constructor.
            message.Flags = flags;
            return message;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write((ushort)Type);
            writer.Write((ushort)Flags);
            WriteBody(writer);
        }

        protected static byte[] ReadBytes(BinaryReader reader)
        {
            return reader.ReadBytes(reader.ReadInt32());
        }

        protected static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            // Null is written as length 0, so it reads back as an empty array, not null.
            writer.Write(bytes?.Length ?? 0);
            writer.Write(bytes ?? new byte[0]);
        }

        protected abstract void WriteBody(BinaryWriter writer);
    }
}
