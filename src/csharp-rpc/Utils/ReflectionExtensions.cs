/*
 * Reflection helpers: a method's parameter types, with by-ref types kept as they are, and a type's
 * default value.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Daldevel.Rpc.Utils
{
    internal static class ReflectionExtensions
    {
        public static Type[] GetParameterTypes(this MethodInfo methodInfo)
        {
            return methodInfo.GetParameters().Select(parameter => parameter.ParameterType).ToArray();
        }

        public static object GetDefault(this Type type)
        {
            // Void counts as a value type, so it is excluded. For example, int gives 0 and any
            // reference type gives null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
