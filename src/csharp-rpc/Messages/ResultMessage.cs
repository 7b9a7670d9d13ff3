/*
 * Answer to a CallMessage that echoes its call, interface and procedure IDs along with the
 * serialized output. The error constructor leaves the output null, which goes out as an empty
 * array. It puts the failure flag plus the error code in the flags.
 */
using Daldevel.Rpc.Enums;
using System.IO;

namespace Daldevel.Rpc.Messages
{
    internal class ResultMessage : Message
    {
        public uint CallID { get; }
        public ushort InterfaceID { get; }
        public ushort ProcedureID { get; }
        public byte[] Output { get; }

        public ResultMessage(uint callID, ushort interfaceID, ushort procedureID, byte[] output) : base(MessageType.Result)
        {
            CallID = callID;
            InterfaceID = interfaceID;
            ProcedureID = procedureID;
            Output = output;
        }

        public ResultMessage(uint callID, ushort interfaceID, ushort procedureID, Error error) : this(callID, interfaceID, procedureID, (byte[])null)
        {
            // The Error value fills the low byte: UnknownMethod, value 2, gives flags 0x202.
            Flags = HeaderFlags.Failure | (HeaderFlags)error;
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the reads follow WriteBody's order.
        /// </summary>
        public ResultMessage(BinaryReader reader) : this(reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16(), ReadBytes(reader))
        {
        }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(CallID);
            writer.Write(InterfaceID);
            writer.Write(ProcedureID);
            WriteBytes(writer, Output);
        }
    }
}
