/*
 * Client side of a single connection. The constructor connects through the settings, starts
 * reading and completes the handshake, throwing IOException if it fails. Proxy interfaces are
 * registered with a RegisterMessage and resolved from the matching reply. Incoming calls go to the
 * base class's call handling.
 */
using Daldevel.Rpc.Enums;
using Daldevel.Rpc.Messages;
using Daldevel.Rpc.Serialization;
using Daldevel.Rpc.Structures;
using Daldevel.Rpc.Transport;
using System;
using System.IO;

namespace Daldevel.Rpc.Rpc
{
    public class Client : Peer
    {
        public event ConnectionEventHandler OnDisconnection;

        private readonly BaseConnection connection;

        public Client(ClientSettings settings, IArgumentSerializer argumentSerializer = null)
            : base(argumentSerializer ?? new MsgPackArgumentSerializer())
        {
            connection = settings.Connect();
            // Handlers are attached before Start so no message or stop is missed.
            connection.OnMessage += Connection_OnMessage;
            connection.OnStop += stopped => OnDisconnection?.Invoke(this);
            connection.Start();

            if (!connection.DoClientHandshake())
            {
                throw new IOException("Handshake failed");
            }
        }

        public override void Close()
        {
            connection.Stop();
        }

        internal override BaseConnection[] GetConnections()
        {
            return connection.IsStopped ? Array.Empty<BaseConnection>() : new[] { connection };
        }

        internal override Interface ResolveProxyInterface(Type type, bool implemented)
        {
            var targetInterface = Interface.CreateDefinition(type);
            if (implemented)
            {
                targetInterface.Flags |= InterfaceFlags.Implemented;
            }

            // The interceptor is registered before sending so the reply cannot arrive unseen.
            // Replies match on the first interface's short name.
            var replyInterceptor = connection.Intercept<RegisterMessage>(reply => reply.Interfaces[0].Name == targetInterface.Name);
            connection.Send(new RegisterMessage(targetInterface));

            // Blocks with no timeout until the reply or a stop; a stopped connection yields null.
            return replyInterceptor?.Result?.Interfaces[0];
        }

        private void Connection_OnMessage(Message message)
        {
            if (message.Type == MessageType.Call)
            {
                HandleCallMessage(connection, message as CallMessage);
            }
        }
    }
}
