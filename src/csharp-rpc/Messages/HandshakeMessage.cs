/*
 * The first message each side sends: a fixed four-byte magic number after the header. The reading
 * constructor checks it so a peer speaking another protocol is rejected.
 */
using Daldevel.Rpc.Enums;
using System.IO;

namespace Daldevel.Rpc.Messages
{
    internal class HandshakeMessage : Message
    {
        private const uint Magic = 0x43505244; // "DRPC"

        public HandshakeMessage() : base(MessageType.Handshake)
        {
        }

        public HandshakeMessage(BinaryReader reader) : this()
        {
            // The exception ends the connection's read loop, which stops the connection.
            if (reader.ReadUInt32() != Magic)
            {
                throw new InvalidDataException("Not a Daldevel.Rpc handshake");
            }
        }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(Magic);
        }
    }
}
