using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Melvonor.Modbus.Simulator
{
    /// <summary>
    /// The Modbus server of one PLC: accepts drivers on the connection and answers each request
    /// frame through the protocol, until the driver closes.
    /// </summary>
    public sealed class Modbus
    {
        private readonly TcpIpConnection m_connection;
        private readonly IModbusProtocol m_protocol;
        private readonly List<Task> m_serving = new List<Task>();

        public Modbus(TcpIpConnection connection, IModbusProtocol protocol)
        {
            m_connection = connection;
            m_protocol = protocol;
        }

        /// <summary>
        /// Returns once the port is listening; throws when it cannot be bound.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            m_connection.Listen();
            Task accepting = AcceptDriversAsync();
            lock (m_serving) m_serving.Add(accepting);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops listening, closes the drivers' connections and completes when serving has ended.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            m_connection.Close();

            Task[] serving;
            lock (m_serving)
            {
                serving = m_serving.ToArray();
                m_serving.Clear();
            }
            return Task.WhenAll(serving);
        }

        private async Task AcceptDriversAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await m_connection.AcceptAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The connection stopped listening.
                    return;
                }

                Task serving = ServeDriverAsync(client);
                lock (m_serving)
                {
                    m_serving.RemoveAll(t => t.IsCompleted);
                    m_serving.Add(serving);
                }
            }
        }

        private async Task ServeDriverAsync(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] request;
                while ((request = await m_protocol.ReadRequestAsync(stream).ConfigureAwait(false)) != null)
                {
                    byte[] response = m_protocol.GetResponse(request);
                    if (response != null)
                        await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
                }
            }
            catch (IOException)
            {
                // The driver reset the connection, or stop closed it.
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                m_connection.Release(client);
            }
        }
    }
}
