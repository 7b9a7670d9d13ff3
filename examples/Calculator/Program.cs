/*
 * Runs one call end to end. A loopback TCP server on port 0, so the system picks a free port,
 * exposes a Calculator. A client connects to that port, calls Add through an ICalculator proxy and
 * prints 5, then both sides close.
 */
using Daldevel.Rpc.Rpc;
using System;
using System.Net;

namespace Calculator
{
    public interface ICalculator
    {
        int Add(int a, int b);
    }

    public class Calculator : ICalculator
    {
        public int Add(int a, int b) => a + b;
    }

    public static class Program
    {
        public static void Main()
        {
            var server = new Server(new TcpServerSettings(IPAddress.Loopback, 0));
            server.RegisterCallee(new Calculator());

            var client = new Client(new TcpClientSettings(IPAddress.Loopback.ToString(), server.Port));
            var calculator = client.InstanciateProxy<ICalculator>();
            Console.WriteLine($"2 + 3 = {calculator.Add(2, 3)}");

            client.Close();
            server.Close();
        }
    }
}
