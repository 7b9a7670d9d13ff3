/*
 * Server settings whose listener accepts connections on the pipe name given at construction,
 * wrapped in the common ConnectionListener.
 */
using Daldevel.Rpc.Transport;

namespace Daldevel.Rpc.Rpc
{
    public class PipeServerSettings : ServerSettings
    {
        public string PipeName { get; }

        public PipeServerSettings(string pipeName)
        {
            PipeName = pipeName;
        }

        internal override ConnectionListener CreateListener()
        {
            return new ConnectionListener(new PipeConnectionListener(PipeName));
        }
    }
}
