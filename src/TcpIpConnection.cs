using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Melvonor.Modbus.Simulator
{
    /// <summary>
    /// Hands out consecutive ports: after PortNumberBase is set, the first connection created gets
    /// the base, the next one base + 1, and so on.
    /// </summary>
    public static class TcpPortPool
    {
        private static readonly object s_lock = new object();
        private static int s_portNumberBase = 502;
        private static int s_nextPort = 502;

        public static int PortNumberBase
        {
            get { lock (s_lock) return s_portNumberBase; }
            set { lock (s_lock) { s_portNumberBase = value; s_nextPort = value; } }
        }

        public static int TakeNextPort()
        {
            lock (s_lock) return s_nextPort++;
        }
    }

    /// <summary>
    /// The TCP side of one simulated PLC: listens on its own port and keeps the drivers connected
    /// to it. StatusChanged is raised on the thread that made the change.
    /// </summary>
    public sealed class TcpIpConnection : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly IPAddress m_address;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private TcpListener m_listener;
        private TcpConnectionStatus m_status = TcpConnectionStatus.Disconnected;

        public TcpIpConnection(IPAddress address)
        {
            m_address = address;
            Port = TcpPortPool.TakeNextPort();
        }

        public event EventHandler StatusChanged;

        public int Port { get; private set; }
        public TcpConnectionStatus Status { get { return m_status; } }

        /// <summary>
        /// Throws a SocketException when the port cannot be bound.
        /// </summary>
        public void Listen()
        {
            var listener = new TcpListener(m_address, Port);
            listener.Start();
            lock (m_lock) m_listener = listener;
            UpdateStatus();
        }

        /// <summary>
        /// Waits for the next driver; throws once Close has stopped listening.
        /// </summary>
        public async Task<TcpClient> AcceptAsync()
        {
            TcpListener listener;
            lock (m_lock) listener = m_listener;
            if (listener == null) throw new ObjectDisposedException(nameof(TcpIpConnection));

            TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            lock (m_lock)
            {
                // Closed while this driver was being accepted, so it is not kept.
                if (m_listener == null)
                {
                    client.Close();
                    throw new ObjectDisposedException(nameof(TcpIpConnection));
                }
                m_clients.Add(client);
            }
            UpdateStatus();
            return client;
        }

        /// <summary>
        /// Closes a driver's connection once it is served.
        /// </summary>
        public void Release(TcpClient client)
        {
            lock (m_lock)
            {
                m_clients.Remove(client);
                client.Close();
            }
            UpdateStatus();
        }

        /// <summary>
        /// Stops listening and closes every driver's connection.
        /// </summary>
        public void Close()
        {
            lock (m_lock)
            {
                if (m_listener != null) m_listener.Stop();
                m_listener = null;

                // Under the lock, so Release cannot close a client in between.
                TcpClient[] clients = m_clients.ToArray();
                m_clients.Clear();
                foreach (var client in clients)
                {
                    // Reset instead of a graceful close, so no TIME_WAIT keeps the next start from
                    // binding the port again.
                    client.Client.LingerState = new LingerOption(true, 0);
                    client.Close();
                }
            }
            UpdateStatus();
        }

        public void Dispose()
        {
            Close();
        }

        private void UpdateStatus()
        {
            lock (m_lock)
            {
                var status = m_listener == null ? TcpConnectionStatus.Disconnected
                    : m_clients.Count > 0 ? TcpConnectionStatus.Connected : TcpConnectionStatus.Listening;
                if (status == m_status) return;
                m_status = status;
            }

            var statusChanged = StatusChanged;
            if (statusChanged != null)
                statusChanged(this, EventArgs.Empty);
        }
    }
}
