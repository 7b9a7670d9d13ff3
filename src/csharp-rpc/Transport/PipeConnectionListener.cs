/*
 * Serves a named pipe by creating a fresh server instance for each accept. The maximum instance
 * count lets several clients be connected at once. Stop cancels the shared token, which makes a
 * pending wait throw.
 */
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Daldevel.Rpc.Transport
{
    internal class PipeConnectionListener : BaseConnectionListener
    {
        private readonly string pipeName;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();

        public PipeConnectionListener(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Nothing to open ahead of time, since each AcceptAsync creates its own instance.
        /// </summary>
        public override void Start()
        {
        }

        public override void Stop()
        {
            // The token stays cancelled, so any later AcceptAsync throws at once.
            stopping.Cancel();
        }

        public override async Task<BaseConnection> AcceptAsync()
        {
            var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await stream.WaitForConnectionAsync(stopping.Token);
                return new PipeConnection(stream);
            }
            catch
            {
                // Disposes the unconnected instance and rethrows, which ends ConnectionListener's
                // accept loop.
                stream.Dispose();
                throw;
            }
        }
    }
}
