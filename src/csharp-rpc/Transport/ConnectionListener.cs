/*
 * Accepts connections from a transport listener in a thread-pool loop and tracks them as
 * ConnectedClients. Each client is added to the list before OnConnection is raised. Its
 * connection's stop removes it and raises OnDisconnection. The loop does not start a connection's
 * reader, and Stop ends accepting while leaving existing connections open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Daldevel.Rpc.Transport
{
    internal class ConnectionListener
    {
        public delegate void ClientEventHandler(ConnectedClient client);

        public event ClientEventHandler OnConnection;
        public event ClientEventHandler OnDisconnection;

        public BaseConnectionListener Listener { get; }

        public BaseConnection[] Connections
        {
            get
            {
                lock (clients)
                {
                    // A copy taken under the lock, so callers can iterate it while clients join or
                    // leave.
                    return clients.Select(client => client.Connection).ToArray();
                }
            }
        }

        private readonly List<ConnectedClient> clients = new List<ConnectedClient>();
        private bool listening;

        public ConnectionListener(BaseConnectionListener listener)
        {
            Listener = listener;
        }

        public void Start()
        {
            listening = true;
            Listener.Start();
            // The loop runs on the thread pool, so Start returns at once.
            Task.Run(AcceptConnections);
        }

        // Only stops accepting: the connections go on
        public void Stop()
        {
            listening = false;
            Listener.Stop();
        }

        private async Task AcceptConnections()
        {
            while (listening)
            {
                BaseConnection connection;
                try
                {
                    connection = await Listener.AcceptAsync();
                }
                catch (Exception)
                {
                    // Any exception from AcceptAsync ends the loop for good.
                    return; // Stopped
                }

                if (connection == null)
                {
                    // Null is a peer that failed setup, such as a failed TLS handshake, and the
                    // loop moves on to the next.
                    continue;
                }

                var client = new ConnectedClient(connection);
                lock (clients)
                {
                    clients.Add(client);
                }
                // Subscribed after the add, so the removal finds the client in the list.
                connection.OnStop += stopped =>
                {
                    lock (clients)
                    {
                        clients.Remove(client);
                    }
                    OnDisconnection?.Invoke(client);
                };

                OnConnection?.Invoke(client);
            }
        }
    }
}
