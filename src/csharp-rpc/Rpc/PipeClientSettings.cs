/*
 * Client settings whose Connect opens a connection to the pipe name supplied at construction.
 */
using Daldevel.Rpc.Transport;

namespace Daldevel.Rpc.Rpc
{
    public class PipeClientSettings : ClientSettings
    {
        public string PipeName { get; }

        public PipeClientSettings(string pipeName)
        {
            PipeName = pipeName;
        }

        internal override BaseConnection Connect()
        {
            return PipeConnection.Connect(PipeName);
        }
    }
}
