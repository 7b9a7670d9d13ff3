/*
 * Type codes written as the first ushort of every message header.
 */
namespace Daldevel.Rpc.Enums
{
    internal enum MessageType : ushort
    {
        Handshake = 1,
        Register,
        Call,
        Result
    }
}
