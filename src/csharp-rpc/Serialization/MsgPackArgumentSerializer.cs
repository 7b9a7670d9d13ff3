/*
 * MessagePack implementation of the argument serializer. Both directions derive an ordered list of
 * (type, position) pairs from the MethodInfo, then write or read the values back to back with no
 * count or names. Caller and callee therefore stay in step only because they reflect the same
 * method. The contractless resolver lets plain types serialize without attributes.
 */
using MessagePack;
using MessagePack.Resolvers;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Reflection;

namespace Daldevel.Rpc.Serialization
{
    public class MsgPackArgumentSerializer : IArgumentSerializer
    {
        /// <summary>
        /// Position marker for the return value; real parameter positions start at 0.
        /// </summary>
        private const int ReturnValue = -1;

        private static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard.WithResolver(ContractlessStandardResolver.Instance);

        public byte[] SerializeCallIn(MethodInfo methodInfo, object[] parameters)
        {
            return Serialize(GetValues(methodInfo, false), null, parameters);
        }

        public void DeserializeCallIn(MethodInfo methodInfo, byte[] input, object[] parameters)
        {
            Deserialize(GetValues(methodInfo, false), input, parameters);
        }

        public byte[] SerializeCallOut(MethodInfo methodInfo, object returnValue, object[] parameters)
        {
            return Serialize(GetValues(methodInfo, true), returnValue, parameters);
        }

        public object DeserializeCallOut(MethodInfo methodInfo, byte[] output, object[] parameters)
        {
            return Deserialize(GetValues(methodInfo, true), output, parameters);
        }

        // The values that travel, by their declared types: in a call all parameters, out of it the return value and the ref parameters
        private static IEnumerable<(Type Type, int Position)> GetValues(MethodInfo methodInfo, bool callOut)
        {
            // The return value goes first, and void methods send none.
            if (callOut && methodInfo.ReturnType != typeof(void))
            {
                yield return (methodInfo.ReturnType, ReturnValue);
            }

            foreach (ParameterInfo parameter in methodInfo.GetParameters())
            {
                if (!callOut || parameter.ParameterType.IsByRef)
                {
                    // By-ref types travel as their element type, so a ref string is sent as
                    // string. For int Divide(int a, int b) the call carries a then b, and the
                    // result carries only the return value. For a void M(string s, ref string t)
                    // the call carries s and t, and the result carries only t.
                    yield return (parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType, parameter.Position);
                }
            }
        }

        private static byte[] Serialize(IEnumerable<(Type Type, int Position)> values, object returnValue, object[] parameters)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var writer = new MessagePackWriter(buffer);

            foreach (var value in values)
            {
                MessagePackSerializer.Serialize(value.Type, ref writer, value.Position == ReturnValue ? returnValue : parameters[value.Position], Options);
            }

            writer.Flush();
            return buffer.WrittenSpan.ToArray();
        }

        private static object Deserialize(IEnumerable<(Type Type, int Position)> values, byte[] data, object[] parameters)
        {
            object returnValue = null;
            var reader = new MessagePackReader(data);

            foreach (var value in values)
            {
                var result = MessagePackSerializer.Deserialize(value.Type, ref reader, Options);

                if (value.Position == ReturnValue)
                {
                    returnValue = result;
                }
                else
                {
                    // Ref values are written back into the given array at their parameter
                    // positions. The return value stays null for void methods.
                    parameters[value.Position] = result;
                }
            }

            return returnValue;
        }
    }
}
