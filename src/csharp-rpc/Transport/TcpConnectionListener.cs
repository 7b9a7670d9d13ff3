/*
 * Accepts TCP clients and, when a certificate is given, completes the TLS handshake as the server
 * before wrapping the stream. A handshake that fails or exceeds the handshake timeout yields null
 * instead of throwing, so one bad peer does not end the accept loop.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Daldevel.Rpc.Transport
{
    internal class TcpConnectionListener : BaseConnectionListener
    {
        public TcpListener TcpListener { get; }

        private readonly X509Certificate certificate;

        public TcpConnectionListener(IPAddress address, int port, X509Certificate certificate = null)
        {
            // Port 0 lets the system choose a free port.
            TcpListener = new TcpListener(address, port);
            this.certificate = certificate;
        }

        public override void Start()
        {
            TcpListener.Start();
        }

        public override void Stop()
        {
            TcpListener.Stop();
        }

        public override async Task<BaseConnection> AcceptAsync()
        {
            var client = await TcpListener.AcceptTcpClientAsync();

            if (certificate == null)
            {
                return new TcpConnection(client.GetStream());
            }

            var stream = new SslStream(client.GetStream());
            try
            {
                // The accept loop awaits one accept at a time. Without this limit, a peer that
                // never starts TLS would block accepting for good.
                await stream.AuthenticateAsServerAsync(certificate).WaitAsync(TimeSpan.FromMilliseconds(BaseConnection.HandshakeTimeout));
                return new TcpConnection(stream);
            }
            catch (Exception)
            {
                stream.Dispose();
                return null;
            }
        }
    }
}
