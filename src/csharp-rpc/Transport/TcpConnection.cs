/*
 * TCP transport over a plain or a TLS stream.
 */
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace Daldevel.Rpc.Transport
{
    internal class TcpConnection : BaseConnection
    {
        public TcpConnection(Stream stream) : base(stream)
        {
        }

        public static TcpConnection Connect(string hostname, int port)
        {
            return new TcpConnection(new TcpClient(hostname, port).GetStream());
        }

        public static TcpConnection ConnectSecure(string secureHostname, string hostname, int port)
        {
            // The socket goes to hostname while the TLS check uses secureHostname. A loopback
            // address can thus be validated against a certificate named localhost.
            var stream = new SslStream(new TcpClient(hostname, port).GetStream());
            stream.AuthenticateAsClient(secureHostname);
            return new TcpConnection(stream);
        }
    }
}
