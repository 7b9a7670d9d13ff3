/*
 * Lists interfaces for registration, each written as a type name with its assembly, then its ID
 * and its flags. The reader resolves each name with Type.GetType, which throws if the type cannot
 * be loaded. It then rebuilds the procedure table from the local type, so both sides need the same
 * interface assembly.
 */
using Daldevel.Rpc.Enums;
using Daldevel.Rpc.Structures;
using System.IO;

namespace Daldevel.Rpc.Messages
{
    internal class RegisterMessage : Message
    {
        public Interface[] Interfaces { get; }

        public RegisterMessage(params Interface[] interfaces) : base(MessageType.Register)
        {
            Interfaces = interfaces;
        }

        public RegisterMessage(BinaryReader reader) : this(new Interface[reader.ReadInt32()])
        {
            for (int i = 0; i < Interfaces.Length; i++)
            {
                Interfaces[i] = Interface.CreateDefinition(System.Type.GetType(reader.ReadString(), true));
                Interfaces[i].ID = reader.ReadUInt16();
                Interfaces[i].Flags = (InterfaceFlags)reader.ReadUInt16();
            }
        }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(Interfaces.Length);

            foreach (Interface @interface in Interfaces)
            {
                // The name is the full type name plus the simple assembly name with no version, a
                // form Type.GetType resolves on the reading side.
                writer.Write($"{@interface.Type.FullName}, {@interface.Type.Assembly.GetName().Name}");
                writer.Write(@interface.ID);
                writer.Write((ushort)@interface.Flags);
            }
        }
    }
}
