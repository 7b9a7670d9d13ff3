/*
 * Checks how failed calls surface: the failure is reported through OnError while the proxy returns
 * the default of its return type, and the peer stays usable afterwards. The tests cover calls with
 * no connected client, an interface the remote side never registered, a callee that throws, and a
 * TCP peer that does not speak the protocol.
 */
using Daldevel.Rpc.Rpc;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Daldevel.Rpc.Tests
{
    public class ErrorTests : PeerTest
    {
        [Fact]
        public void CallBeforeAnyClientReturnsTheDefault()
        {
            var server = TcpServer();
            string error = null;
            server.OnError += (s, message) => error = message;
            var calculator = server.InstanciateProxy<ICalculator>();

            // No client has connected, so the call yields default(int) 0 and the error says the
            // peer is not opened; the string call gives null and the void call must not throw.
            Assert.Equal(0, calculator.Divide(4, 2));
            Assert.Contains("not opened", error);
            Assert.Null(server.InstanciateProxy<IGreeter>().Greet("Ada"));
            calculator.Clear();
        }

        [Fact]
        public void UnknownInterfaceComesBackAsAnError()
        {
            var server = TcpServer();
            server.RegisterCallee(new Calculator());
            var client = TcpClient(server);
            string error = null;
            client.OnError += (c, message) => error = message;

            // Only Calculator is registered on the server, so the remote side refuses the IGreeter
            // call with an UnknownInterface error.
            Assert.Null(client.InstanciateProxy<IGreeter>().Greet("Ada"));
            Assert.Contains("received an error \"UnknownInterface\" from remote peer", error);
        }

        [Fact]
        public void ThrowingCalleeReachesOnErrorAndTheServerGoesOn()
        {
            var server = TcpServer();
            server.RegisterCallee(new Calculator());
            string error = null;
            server.OnError += (s, message) => error = message;
            var client = TcpClient(server);
            string clientError = null;
            client.OnError += (c, message) => clientError = message;
            var calculator = client.InstanciateProxy<ICalculator>();

            // 1 / 0 throws inside the server's callee; the server reports the exception text, the
            // client gets an Exception error and 0, and the later 6 / 2 = 3 shows the connection
            // survives.
            Assert.Equal(0, calculator.Divide(1, 0));
            Assert.Contains("Attempted to divide by zero.", error);
            Assert.Contains("received an error \"Exception\" from remote peer", clientError);
            Assert.Equal(3, calculator.Divide(6, 2));
        }

        [Fact]
        public async Task ForeignPeerFailsTheHandshake()
        {
            var server = TcpServer(allowMultipleClients: true);
            server.RegisterCallee(new Greeter());
            var failed = new TaskCompletionSource<string>();
            server.OnError += (s, message) => failed.TrySetResult(message);

            // This is the socket class rather than the PeerTest helper, and it sends an HTTP
            // request line instead of a handshake; allowMultipleClients keeps the server accepting
            // so a real client can connect afterwards.
            using (var foreign = new TcpClient("127.0.0.1", server.Port))
            {
                foreign.GetStream().Write(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n\r\n"));
                Assert.Equal("Handshake failed", await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            Assert.Equal("Hello Ada", TcpClient(server).InstanciateProxy<IGreeter>().Greet("Ada"));
        }
    }
}
