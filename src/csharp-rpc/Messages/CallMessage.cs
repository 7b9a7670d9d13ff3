/*
 * A request to run one procedure of one interface, carrying serialized arguments. A new call draws
 * a process-wide ID that the result echoes back. The reading constructor takes the fields in the
 * same order that WriteBody writes them.
 */
using Daldevel.Rpc.Enums;
using System.IO;
using System.Threading;

namespace Daldevel.Rpc.Messages
{
    internal class CallMessage : Message
    {
        private static int lastCallID;

        public uint CallID { get; }
        public ushort InterfaceID { get; }
        public ushort ProcedureID { get; }
        public byte[] Input { get; }

        public CallMessage(ushort interfaceID, ushort procedureID, byte[] input) : base(MessageType.Call)
        {
            // Interlocked keeps IDs distinct across threads, and the first ID is 1. After
            // int.MaxValue the wrapped negative value casts to 2147483648, so the uint sequence
            // simply continues.
            CallID = (uint)Interlocked.Increment(ref lastCallID);
            InterfaceID = interfaceID;
            ProcedureID = procedureID;
            Input = input;
        }

        public CallMessage(BinaryReader reader) : base(MessageType.Call)
        {
            CallID = reader.ReadUInt32();
            InterfaceID = reader.ReadUInt16();
            ProcedureID = reader.ReadUInt16();
            Input = ReadBytes(reader);
        }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(CallID);
            writer.Write(InterfaceID);
            writer.Write(ProcedureID);
            WriteBytes(writer, Input);
        }
    }
}
