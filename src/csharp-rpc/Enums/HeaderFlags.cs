using System;

namespace Daldevel.Rpc.Enums
{
    // The low byte carries an Error code
    [Flags]
    internal enum HeaderFlags : ushort
    {
        None = 0,
        /// <summary>
        /// Response and Failure sit above the low byte, so they never overlap an Error code.
        /// </summary>
        Response = 0x100,
        Failure = 0x200
    }
}
