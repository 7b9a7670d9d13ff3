/*
 * Names the two connection modes, duplex and simplex.
 */
namespace Daldevel.Rpc.Enums
{
    internal enum ConnectionMode
    {
        Duplex,
        Simplex
    }
}
