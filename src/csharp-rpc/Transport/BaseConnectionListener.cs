using System.Threading.Tasks;

namespace Daldevel.Rpc.Transport
{
    internal abstract class BaseConnectionListener
    {
        public abstract void Start();
        /// <summary>
        /// A pending AcceptAsync then throws; ConnectionListener treats that as stopped.
        /// </summary>
        public abstract void Stop();

        // Null for a peer whose connection could not be set up
        public abstract Task<BaseConnection> AcceptAsync();
    }
}
