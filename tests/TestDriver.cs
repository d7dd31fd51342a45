using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Melvonor.Modbus.Simulator;
using Xunit;

// TcpPortPool is static, so the tests that create PLCs run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvonor.Modbus.Simulator.Tests
{
    /// <summary>
    /// A driver's side of the tests: PLCs made as ModbusSimulatorViewModel makes them, and raw
    /// request frames over a TcpClient on 127.0.0.1.
    /// </summary>
    internal static class TestDriver
    {
        public static async Task<ModbusTCPIPViewModel> StartPlcAsync(int port, ModbusProtocolType protocolType, int number = 1)
        {
            TcpPortPool.PortNumberBase = port;
            var plc = new ModbusTCPIPViewModel(number, protocolType);
            await plc.StartAsync();
            return plc;
        }

        public static async Task StopPlcAsync(ModbusTCPIPViewModel plc)
        {
            await plc.StopAsync();
            plc.Dispose();
        }

        public static TcpClient Connect(int port)
        {
            var client = new TcpClient("127.0.0.1", port);
            client.GetStream().ReadTimeout = 5000;
            return client;
        }

        /// <summary>
        /// Sends the request and reads a response of responseLength bytes.
        /// </summary>
        public static byte[] Exchange(TcpClient client, byte[] request, int responseLength)
        {
            NetworkStream stream = client.GetStream();
            stream.Write(request, 0, request.Length);

            var response = new byte[responseLength];
            for (int offset = 0; offset < responseLength; )
            {
                int read = stream.Read(response, offset, responseLength - offset);
                if (read == 0) throw new InvalidOperationException("The server closed the connection.");
                offset += read;
            }
            return response;
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000) throw new TimeoutException();
                Thread.Sleep(10);
            }
        }
    }
}
