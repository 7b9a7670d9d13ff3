/*
 * Supplies shared test fixtures: two small contracts with plain implementations, a hand-written
 * IGreeter proxy that hands each call to an IProxyCallbackHandler, a serializer that counts
 * serializations, and a PeerTest base class. Tests open servers and clients through PeerTest,
 * which records each peer so that Dispose, run by xUnit after each test, closes them all.
 */
using Daldevel.Rpc.Proxy;
using Daldevel.Rpc.Rpc;
using Daldevel.Rpc.Serialization;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Daldevel.Rpc.Tests
{
    public interface ICalculator
    {
        int Divide(int a, int b);
        void Clear();
        int Total { get; set; }
        void Append(string suffix, ref string text);
    }

    public interface IGreeter
    {
        string Greet(string name);
    }

    public class Calculator : ICalculator
    {
        public int Total { get; set; }

        /// <summary>
        /// Integer division, so b = 0 throws DivideByZeroException; ErrorTests relies on that to
        /// make a callee fail.
        /// </summary>
        public int Divide(int a, int b) => a / b;

        public void Clear() => Total = 0;

        public void Append(string suffix, ref string text) => text += suffix;
    }

    public class Greeter : IGreeter
    {
        public string Greet(string name) => "Hello " + name;
    }

    public class GreeterProxy : IGreeter
    {
        private readonly IProxyCallbackHandler handler;

        public GreeterProxy(IProxyCallbackHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// The handler's result is cast to string, so a null result comes back as null;
        /// GetCurrentMethod passes this Greet method's metadata along with the interface and method
        /// names.
        /// </summary>
        public string Greet(string name) => (string)handler.HandleProxyCallback(nameof(IGreeter), nameof(Greet), new object[] { name }, MethodBase.GetCurrentMethod());
    }

    public class CountingSerializer : MsgPackArgumentSerializer, IArgumentSerializer
    {
        public int Calls;

        /// <summary>
        /// Calls goes up on each call made through the interface, then the public base method does
        /// the work; the unqualified name binds to that base method, not back to this explicit
        /// implementation.
        /// </summary>
        byte[] IArgumentSerializer.SerializeCallIn(MethodInfo methodInfo, object[] parameters) { Calls++; return SerializeCallIn(methodInfo, parameters); }
        byte[] IArgumentSerializer.SerializeCallOut(MethodInfo methodInfo, object returnValue, object[] parameters) { Calls++; return SerializeCallOut(methodInfo, returnValue, parameters); }
    }

    // Closes every peer that a test opened
    public abstract class PeerTest : IDisposable
    {
        private readonly List<Peer> peers = new List<Peer>();

        protected T Open<T>(T peer) where T : Peer
        {
            peers.Add(peer);
            return peer;
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port, and clients connect using server.Port.
        /// </summary>
        protected Server TcpServer(bool allowMultipleClients = false) => Open(new Server(new TcpServerSettings(IPAddress.Loopback, 0), allowMultipleClients));

        protected Client TcpClient(Server server) => Open(new Client(new TcpClientSettings(IPAddress.Loopback.ToString(), server.Port)));

        public void Dispose() => peers.ForEach(peer => peer.Close());
    }
}
