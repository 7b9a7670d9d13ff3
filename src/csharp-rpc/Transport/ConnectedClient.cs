/*
 * Server-side view of one accepted connection. It holds the interfaces registered on it and
 * re-raises the connection's requests with the client attached, so handlers know which peer sent
 * them.
 */
using Daldevel.Rpc.Messages;
using Daldevel.Rpc.Misc;

namespace Daldevel.Rpc.Transport
{
    internal class ConnectedClient
    {
        public delegate void MessageEventHandler(ConnectedClient client, Message message);

        public event MessageEventHandler OnMessage;

        public BaseConnection Connection { get; }
        public InterfaceCollection RegisteredInterfaces { get; } = new InterfaceCollection();

        public ConnectedClient(BaseConnection connection)
        {
            Connection = connection;
            Connection.OnMessage += message => OnMessage?.Invoke(this, message);
        }
    }
}
