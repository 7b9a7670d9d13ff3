/*
 * Accepts clients through the listener built from its settings and starts listening as soon as it
 * is constructed. Register messages give each client's interfaces the server's IDs and are echoed
 * back as responses. Call messages are executed against registered callees by Peer. By default
 * only one client is served, because the listener stops after the first connection.
 */
using Daldevel.Rpc.Enums;
using Daldevel.Rpc.Messages;
using Daldevel.Rpc.Serialization;
using Daldevel.Rpc.Structures;
using Daldevel.Rpc.Transport;
using System;
using System.Linq;
using System.Net;

namespace Daldevel.Rpc.Rpc
{
    public class Server : Peer
    {
        public delegate void ServerConnectionEventHandler(Server server);
        public delegate void ServerRegisterEventHandler(Server server, string interfaceName);

        public event ServerConnectionEventHandler OnConnection;
        public event ServerConnectionEventHandler OnDisconnection;

        public event ServerRegisterEventHandler OnRegister;

        /// <summary>
        /// Only a TCP listener reports a port, read from its bound local endpoint; a pipe listener
        /// gives 0.
        /// </summary>
        public int Port => ((IPEndPoint)(listener.Listener as TcpConnectionListener)?.TcpListener?.Server.LocalEndPoint)?.Port ?? 0;

        private readonly ConnectionListener listener;

        public Server(ServerSettings settings,
            bool allowMultipleClients = false,
            IArgumentSerializer argumentSerializer = null)
            : base(argumentSerializer ?? new MsgPackArgumentSerializer())
        {
            if (allowMultipleClients)
            {
                // Simplex keeps the listener running for further clients but disables proxy
                // creation in InstanciateProxy.
                ConnectionMode = ConnectionMode.Simplex;
            }

            listener = settings.CreateListener();
            listener.OnConnection += Listener_OnConnection;
            listener.OnDisconnection += Listener_OnDisconnection;
            listener.Start();
        }

        public override void Close()
        {
            listener.Stop();

            foreach (BaseConnection connection in listener.Connections)
            {
                connection.Stop();
            }
        }

        internal override BaseConnection[] GetConnections()
        {
            // Because Server can have multiple connections, it's overriden to call back the listener
            return listener.Connections;
        }

        /// <summary>
        /// On the server the definition is built locally and added, so its IDs follow the server's
        /// own numbering.
        /// </summary>
        internal override Interface ResolveProxyInterface(Type type, bool implemented)
        {
            Interface targetInterface = Interface.CreateDefinition(type);

            Interfaces.Add(targetInterface);

            return targetInterface;
        }

        private void Client_OnMessage(ConnectedClient client, Message message)
        {
            switch (message.Type)
            {
                case MessageType.Register:
                    HandleRegisterMessage(client, message as RegisterMessage);
                    break;
                case MessageType.Call:
                    HandleCallMessage(client.Connection, message as CallMessage);
                    break;
                default:
                    // Any message type other than register or call stops the listener and every
                    // connection.
                    Close();
                    break;
            }
        }

        private void HandleRegisterMessage(ConnectedClient client, RegisterMessage message)
        {
            foreach (Interface targetInterface in message.Interfaces)
            {
                // Add returns the stored entry for a name already known. For example, if the
                // server holds only A at 0 and a client lists A and B, the client gets A = 0 and B
                // = 1.
                targetInterface.ID = Interfaces.Add(targetInterface).ID; // The reply carries the server's IDs
            }

            // Only interfaces the client flags as implemented are recorded as callable on that
            // client.
            client.RegisteredInterfaces.SetRange(message.Interfaces.Where(i => i.Flags.HasFlag(InterfaceFlags.Implemented)).ToArray());

            // Send back register info to client
            message.Flags |= HeaderFlags.Response;
            client.Connection.Send(message);

            foreach (Interface targetInterface in message.Interfaces)
            {
                OnRegister?.Invoke(this, targetInterface.Name);
            }
        }

        private void Listener_OnConnection(ConnectedClient client)
        {
            if (ConnectionMode == ConnectionMode.Duplex)
            {
                // In duplex mode no further clients are accepted once one connects.
                listener.Stop();
            }

            client.OnMessage += Client_OnMessage;
            // Handlers are attached before the connection starts, so no message goes unhandled. A
            // failed handshake is reported, but OnConnection is still raised.
            client.Connection.Start();
            if (!client.Connection.DoServerHandshake())
            {
                HandleError("Handshake failed");
            }


            OnConnection?.Invoke(this);
        }

        private void Listener_OnDisconnection(ConnectedClient client)
        {
            OnDisconnection?.Invoke(this);
        }
    }
}
