/*
 * Flags sent with each registered interface; Client sets Implemented on request.
 */
using System;

namespace Daldevel.Rpc.Enums
{
    [Flags]
    internal enum InterfaceFlags : ushort
    {
        None = 0,
        Implemented = 1
    }
}
