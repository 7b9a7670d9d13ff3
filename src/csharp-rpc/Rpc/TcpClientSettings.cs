/*
 * Client settings for TCP. Supplying a secure hostname switches Connect to a secured connection,
 * while the two-argument constructor leaves it null for a plain one.
 */
using Daldevel.Rpc.Transport;

namespace Daldevel.Rpc.Rpc
{
    public class TcpClientSettings : ClientSettings
    {
        public string Hostname { get; }

        /// <summary>
        /// Security is chosen solely by whether a secure hostname was given.
        /// </summary>
        public bool IsSecure => SecureHostname != null;
        public int Port { get; }
        public string SecureHostname { get; }

        public TcpClientSettings(string hostname, int port) : this(null, hostname, port)
        {

        }

        public TcpClientSettings(string secureHostname, string hostname, int port)
        {
            SecureHostname = secureHostname;
            Hostname = hostname;
            Port = port;
        }

        internal override BaseConnection Connect()
        {
            if (IsSecure)
            {
                return TcpConnection.ConnectSecure(SecureHostname, Hostname, Port);
            }
            return TcpConnection.Connect(Hostname, Port);
        }
    }
}
