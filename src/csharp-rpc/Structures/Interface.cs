/*
 * Describes an interface for the wire: its short name, an ID and flags set during registration,
 * and its procedures. Procedures are numbered by their index in Type.GetMethods, so their IDs line
 * up only when both peers reflect the same type. A class is mapped to its first implemented
 * interface.
 */
using Daldevel.Rpc.Enums;
using System;
using System.Linq;

namespace Daldevel.Rpc.Structures
{
    internal class Interface : IInterfaceProvider
    {
        public string Name => Type.Name;
        public ushort ID { get; set; }
        public InterfaceFlags Flags { get; set; }
        public Procedure[] Procedures { get; }
        public Type Type { get; }

        private Interface(Type type)
        {
            Type = type;
            // GetMethods includes property accessors, so a property such as Total also yields get_
            // and set_ procedures.
            Procedures = type.GetMethods().Select((methodInfo, i) => new Procedure((ushort)i, methodInfo)).ToArray();
        }

        // A class stands for the interface that it implements: a callee, a generated or a hand-written proxy
        public static string GetInterfaceName(Type type)
        {
            return GetInterfaceType(type).Name;
        }

        public static Interface CreateDefinition(Type type)
        {
            return new Interface(GetInterfaceType(type));
        }

        public Interface GetInterface()
        {
            return this;
        }

        public void LoadFromResponse(Interface response)
        {
            // Only the ID is taken from the reply.
            ID = response.ID;
        }

        private static Type GetInterfaceType(Type type)
        {
            // First throws when a class implements no interface.
            return type.IsInterface ? type : type.GetInterfaces().First();
        }
    }
}
