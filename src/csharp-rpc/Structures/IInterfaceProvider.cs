/*
 * Anything that can hand back an Interface description; Interface returns itself.
 */
namespace Daldevel.Rpc.Structures
{
    internal interface IInterfaceProvider
    {
        Interface GetInterface();
    }
}
