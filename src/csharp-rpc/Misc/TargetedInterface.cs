/*
 * Pairs an interface definition with the target object whose methods are invoked for it, and
 * exposes the definition through IInterfaceProvider.
 */
using Daldevel.Rpc.Structures;

namespace Daldevel.Rpc.Misc
{
    internal class TargetedInterface : IInterfaceProvider
    {
        public object Target { get; }

        private Interface Interface { get; }

        public TargetedInterface(Interface @interface, object target)
        {
            Interface = @interface;
            Target = target;
        }

        public Interface GetInterface()
        {
            return Interface;
        }
    }
}
