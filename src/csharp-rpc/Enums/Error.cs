/*
 * Byte error codes that a failed result carries in its header flags.
 */
namespace Daldevel.Rpc.Enums
{
    internal enum Error : byte
    {
        None,
        UnknownInterface,
        UnknownMethod,
        Exception
    }
}
