/*
 * Checks that calls reach a Calculator or Greeter callee over TCP, TLS and named pipes. It covers
 * both an interface proxy and a hand-written proxy, and checks that each peer uses its own
 * serializer.
 */
using Daldevel.Rpc.Rpc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Daldevel.Rpc.Tests
{
    public class CallTests : PeerTest
    {
        /// <summary>
        /// Covers a plain call, setting and reading a property, a Clear call and a ref argument
        /// whose new value must come back. For example, 12 / 3 is 4, and "ab" with "cd" appended is
        /// "abcd".
        /// </summary>
        private static void AssertCalls(ICalculator calculator)
        {
            Assert.Equal(4, calculator.Divide(12, 3));
            calculator.Total = 7;
            Assert.Equal(7, calculator.Total);
            calculator.Clear();
            Assert.Equal(0, calculator.Total);
            string text = "ab";
            calculator.Append("cd", ref text);
            Assert.Equal("abcd", text);
        }

        [Fact]
        public void CallsOverTcp()
        {
            var server = TcpServer();
            var events = new List<string>();
            server.OnConnection += s => events.Add("connection");
            server.OnRegister += (s, name) => events.Add(name);
            server.RegisterCallee(new Calculator());

            AssertCalls(TcpClient(server).InstanciateProxy<ICalculator>());
            // Exactly one connection event and one registration named ICalculator must be seen.
            Assert.Equivalent(new[] { "connection", nameof(ICalculator) }, events, strict: true);
        }

        [Fact]
        public async Task CallsOverTls()
        {
            // A self-signed certificate for localhost, valid from yesterday to tomorrow, goes into
            // the current user's root store so the client's default validation trusts it. The
            // finally block removes it.
            var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            try
            {
                var server = Open(new Server(new TcpServerSettings(IPAddress.Loopback, 0, certificate)));
                server.RegisterCallee(new Calculator());
                // A raw TCP connection that never starts TLS. The server must drop it after the
                // handshake timeout and still accept the real client.
                using var stalled = new TcpClient(IPAddress.Loopback.ToString(), server.Port);

                // The connect runs as a task so the 15-second limit, above the 5-second handshake
                // timeout, fails the test instead of letting it hang.
                var connect = Task.Run(() => new Client(new TcpClientSettings("localhost", IPAddress.Loopback.ToString(), server.Port)));
                AssertCalls(Open(await connect.WaitAsync(TimeSpan.FromSeconds(15))).InstanciateProxy<ICalculator>());
            }
            finally
            {
                store.Remove(certificate);
            }
        }

        [Fact]
        public void CallsOverNamedPipe()
        {
            // A unique pipe name keeps parallel or repeated runs apart.
            var pipeName = "rpc-test-" + Guid.NewGuid();
            var server = Open(new Server(new PipeServerSettings(pipeName)));
            server.RegisterCallee(new Calculator());

            AssertCalls(Open(new Client(new PipeClientSettings(pipeName))).InstanciateProxy<ICalculator>());
        }

        [Fact]
        public void HandWrittenProxyReachesTheCallee()
        {
            var server = TcpServer();
            server.RegisterCallee(new Greeter());

            // Asks for the proxy by the hand-written proxy type; the greeting shows the call
            // reached the server's Greeter.
            Assert.Equal("Hello Ada", TcpClient(server).InstanciateProxy<GreeterProxy>().Greet("Ada"));
        }

        [Fact]
        public void PeersUseTheirOwnSerializer()
        {
            var serverSerializer = new CountingSerializer();
            var clientSerializer = new CountingSerializer();
            var server = Open(new Server(new TcpServerSettings(IPAddress.Loopback, 0), false, serverSerializer));
            server.RegisterCallee(new Greeter());
            var client = Open(new Client(new TcpClientSettings(IPAddress.Loopback.ToString(), server.Port), clientSerializer));

            Assert.Equal("Hello Ada", client.InstanciateProxy<IGreeter>().Greet("Ada"));
            // The single Greet call must count once on each side's own counter, so neither peer
            // used the other's serializer.
            Assert.Equal((1, 1), (serverSerializer.Calls, clientSerializer.Calls));
        }
    }
}
