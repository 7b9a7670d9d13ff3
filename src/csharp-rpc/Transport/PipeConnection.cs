/*
 * Named-pipe transport. Connect opens a local pipe by name for reading and writing, waits up to
 * five seconds for the server, and wraps the stream.
 */
using System.IO;
using System.IO.Pipes;

namespace Daldevel.Rpc.Transport
{
    internal class PipeConnection : BaseConnection
    {
        private const int ConnectTimeout = 5000;

        public PipeConnection(Stream stream) : base(stream)
        {
        }

        public static PipeConnection Connect(string pipeName)
        {
            var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Throws TimeoutException if no server instance is free in time.
            stream.Connect(ConnectTimeout);
            return new PipeConnection(stream);
        }
    }
}
