/*
 * Pairs a method with its ID, which is the index it had in Interface's method list.
 */
using System.Reflection;

namespace Daldevel.Rpc.Structures
{
    internal class Procedure
    {
        public ushort ID { get; set; }
        public string Name => MethodInfo.Name;
        public MethodInfo MethodInfo { get; }

        public Procedure(ushort id, MethodInfo methodInfo)
        {
            ID = id;
            MethodInfo = methodInfo;
        }
    }
}
