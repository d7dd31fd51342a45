/*
 * Models one simulated Modbus TCP/IP device. The constructor builds an address space sized by the
 * static coil and register counts, a protocol over it from SimulatorFactory, and a connection on
 * IPAddress.Any, then joins them in a Modbus object. StartAsync starts that object and only then
 * exposes the address space's coils and registers; Coils and Registers stay null before that. Each
 * Tick fills all values with random data at most once per Interval. Connection status changes come
 * out as Status property notifications.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Melvonor.Modbus.Simulator
{
    public sealed class ModbusTCPIPViewModel : PropertyNotificationObject, IDisposable
    {
        private static readonly Random s_rnd = new Random();
        /// <summary>
        /// Shared by all instances. The constructor reads them once, so a change affects only view
        /// models created afterwards.
        /// </summary>
        private static byte s_coilNumber = DefaultCoilNumberCount;
        private static byte s_registerNumber = DefaultRegisterNumberCount;

        public const byte DefaultRegisterNumberCount = 20;
        public const byte DefaultCoilNumberCount = 30;
        public const double MinimumInterval = 100; // in ms

        private const double DefaultInterval = 2000; // in ms
        private const byte UnitIdDefault = 1;

        private Modbus m_modbus;
        private TcpIpConnection m_connection;
        private DateTime m_lastTick = DateTime.Now;

        private byte m_unitId = UnitIdDefault;
        private double m_interval = DefaultInterval;
        private bool m_randomize;
        private ObservableCollection<ModbusRegisterValue> m_registers;
        private ObservableCollection<ModbusCoilValue> m_coils;

        private ModbusAddressSpace m_addressSpace;

        public ModbusTCPIPViewModel(int plcNumber, ModbusProtocolType protocolType)
        {
            Number = plcNumber;

            m_addressSpace = new ModbusAddressSpace(s_coilNumber, s_registerNumber);
            IModbusProtocol protocol = SimulatorFactory.GetProtocolFromType(protocolType, m_addressSpace);

            m_connection = new TcpIpConnection(IPAddress.Any);
            m_connection.StatusChanged += m_connection_StatusChanged;

            m_modbus = new Modbus(m_connection, protocol);
        }

        void m_connection_StatusChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("Status");
        }

        public int Number { get; private set; }
        public int Port { get { return m_connection.Port; } }
        public TcpConnectionStatus Status { get { return m_connection.Status; } }

        public byte UnitId { get { return m_unitId; } set { SetProperty(ref m_unitId, value); } }
        public double Interval { get { return m_interval; } set { SetProperty(ref m_interval, value); } }
        public bool Randomize { get { return m_randomize; } set { SetProperty(ref m_randomize, value); } }

        public ObservableCollection<ModbusCoilValue> Coils { get { return m_coils; } }

        public ObservableCollection<ModbusRegisterValue> Registers { get { return m_registers; } }

        public static int CoilNumber
        {
            get
            {
                return s_coilNumber;
            }
            set
            {
                // Clamps to 0..255: 300 stores 255, -5 stores 0, and 20 stores 20.
                if (value > byte.MaxValue)
                {
                    s_coilNumber = byte.MaxValue;
                    return;
                }

                if (value < byte.MinValue)
                {
                    s_coilNumber = byte.MinValue;
                    return;
                }

                s_coilNumber = (byte)value;
            }
        }

        public static int RegisterNumber
        {
            get
            {
                return s_registerNumber;
            }
            set
            {
                if (value > byte.MaxValue)
                {
                    s_registerNumber = byte.MaxValue;
                    return;
                }

                if (value < byte.MinValue)
                {
                    s_registerNumber = byte.MinValue;
                    return;
                }

                s_registerNumber = (byte)value;
            }
        }

        async public Task StartAsync()
        {
            // Because of ConfigureAwait(false), CreateRegisters may run on a thread-pool thread
            // instead of the calling thread.
            await m_modbus.StartAsync(CancellationToken.None).ConfigureAwait(false);
            CreateRegisters();
        }

        public Task StopAsync()
        {
            return m_modbus.StopAsync(CancellationToken.None);
        }

        public void Tick()
        {
            // Intervals under 100 ms turn random filling off instead of being raised to the
            // minimum.
            if (Interval < MinimumInterval) return;

            var current = DateTime.Now;
            // With an Interval of 2000 and the last fill at t=0, a call at t=1500 ms returns, and
            // a call at t=2000 ms fills and moves the mark to that time.
            if (m_lastTick.AddMilliseconds(Interval) > current) return;
            m_lastTick = current;

            foreach (var item in Registers)
            {
                item.Value = (ushort)s_rnd.Next(ushort.MinValue, ushort.MaxValue);
            }

            foreach (var item in Coils)
            {
                // Even or odd gives true or false with about equal odds.
                item.Value = (s_rnd.Next() % 2) == 0;
            }
        }

        private void CreateRegisters()
        {
            m_coils = new ObservableCollection<ModbusCoilValue>(m_addressSpace.Coils);
            m_registers = new ObservableCollection<ModbusRegisterValue>(m_addressSpace.Registers);
        }

        public void Dispose()
        {
            // The connection is nulled after disposal, so a second Dispose call does nothing.
            if (m_connection != null)
            {
                m_connection.Dispose();
                m_connection = null;
            }
        }
    }
}
