/*
 * Exercises working connections between a TCP server and a client: calls in both directions,
 * several callees behind one server, the multi-client and single-client modes, and disconnection
 * from either end. The disconnection tests await events through a TaskCompletionSource bounded by
 * a five-second WaitAsync, which throws TimeoutException if the event never comes.
 */
using Daldevel.Rpc.Rpc;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Daldevel.Rpc.Tests
{
    public class PeerTests : PeerTest
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ServerCallsBackTheClientsCallee(bool serverProxyFirst)
        {
            var server = TcpServer();
            server.RegisterCallee(new Calculator());
            // With serverProxyFirst true the server proxy exists before any client connects; ??=
            // creates it only in the other case, after the client registered Greeter, so both
            // orders must route the callback.
            var greeter = serverProxyFirst ? server.InstanciateProxy<IGreeter>() : null;
            var client = TcpClient(server);
            client.RegisterCallee(new Greeter());
            greeter ??= server.InstanciateProxy<IGreeter>();

            Assert.Equal("Hello Bob", greeter.Greet("Bob"));
            Assert.Equal(3, client.InstanciateProxy<ICalculator>().Divide(9, 3));
        }

        [Fact]
        public void TwoCalleesOnOneServerAnswerThroughTwoProxies()
        {
            var server = TcpServer();
            server.RegisterCallee(new Calculator());
            server.RegisterCallee(new Greeter());
            var client = TcpClient(server);

            Assert.Equal("Hello Ada", client.InstanciateProxy<IGreeter>().Greet("Ada"));
            Assert.Equal(2, client.InstanciateProxy<ICalculator>().Divide(8, 4));
        }

        [Fact]
        public void SimplexServerServesSeveralClients()
        {
            var server = TcpServer(allowMultipleClients: true);
            server.RegisterCallee(new Calculator());
            var first = TcpClient(server).InstanciateProxy<ICalculator>();
            var second = TcpClient(server).InstanciateProxy<ICalculator>();

            Assert.Equal(5, first.Divide(10, 2));
            Assert.Equal(7, second.Divide(21, 3));
            // In this mode several clients are served, and creating a proxy on the server throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => server.InstanciateProxy<IGreeter>());
        }

        [Fact]
        public void DuplexServerStopsAcceptingAfterItsFirstClient()
        {
            var server = TcpServer();
            var port = server.Port;
            TcpClient(server);

            // Without allowMultipleClients the server takes only one client, so a second
            // connection to the same port must fail; this client is built directly and is not
            // recorded for Dispose.
            Assert.ThrowsAny<Exception>(() => new Client(new TcpClientSettings("127.0.0.1", port)));
        }

        [Fact]
        public async Task ClientCloseDisconnectsFromTheServer()
        {
            var server = TcpServer();
            var disconnected = new TaskCompletionSource<bool>();
            server.OnDisconnection += s => disconnected.TrySetResult(true);

            TcpClient(server).Close();
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task ServerCloseEndsTheClientsConnection()
        {
            var server = TcpServer();
            server.RegisterCallee(new Greeter());
            var client = TcpClient(server);
            var greeter = client.InstanciateProxy<IGreeter>();
            var disconnected = new TaskCompletionSource<bool>();
            client.OnDisconnection += c => disconnected.TrySetResult(true);
            string error = null;
            client.OnError += (c, message) => error = message;

            server.Close();
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // After the server has closed, the call returns null and the client's OnError message
            // names the Greet method.
            Assert.Null(greeter.Greet("Ada"));
            Assert.Contains("Greet", error);
        }
    }
}
