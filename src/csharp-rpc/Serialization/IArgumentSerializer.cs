/*
 * Turns a method's arguments into call input bytes, and its return value with arguments into
 * output bytes, then back again. Each peer can be given its own implementation.
 */
using System.Reflection;

namespace Daldevel.Rpc.Serialization
{
    public interface IArgumentSerializer
    {
        byte[] SerializeCallIn(MethodInfo methodInfo, object[] parameters);
        void DeserializeCallIn(MethodInfo methodInfo, byte[] input, object[] parameters);
        byte[] SerializeCallOut(MethodInfo methodInfo, object returnValue, object[] parameters);
        object DeserializeCallOut(MethodInfo methodInfo, byte[] output, object[] parameters);
    }
}
