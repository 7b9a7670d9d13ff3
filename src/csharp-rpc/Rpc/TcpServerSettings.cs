/*
 * Server settings for TCP that listen on a given local address and port, optionally with a
 * certificate.
 */
using Daldevel.Rpc.Transport;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Daldevel.Rpc.Rpc
{
    public class TcpServerSettings : ServerSettings
    {
        public X509Certificate Certificate { get; }

        /// <summary>
        /// A certificate makes the listener secured; passing null or omitting it gives a plain TCP
        /// listener.
        /// </summary>
        public bool IsSecure => Certificate != null;

        public IPAddress LocalAddress { get; }
        public int Port { get; }

        public TcpServerSettings(IPAddress localAddress, int port, X509Certificate certificate = null)
        {
            LocalAddress = localAddress;
            Port = port;
            Certificate = certificate;
        }

        internal override ConnectionListener CreateListener()
        {
            // The certificate is handed to the listener only in the secure branch.
            if (IsSecure)
            {
                return new ConnectionListener(new TcpConnectionListener(LocalAddress, Port, Certificate));
            }
            else
            {
                return new ConnectionListener(new TcpConnectionListener(LocalAddress, Port));
            }
        }
    }
}
