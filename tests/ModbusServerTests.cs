/*
 * Drives the simulator over loopback sockets as an external driver would. Each test starts a
 * ModbusTCPIPViewModel on its own port through TestDriver, sends raw request frames and compares
 * the exact response bytes. It then stops the PLC in a finally block so the port is free again.
 * Exchange blocks until it has the given byte count, so a wrong expected length ends in the
 * 5-second read timeout.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Melvonor.Modbus.Simulator.Tests.TestDriver;

namespace Melvonor.Modbus.Simulator.Tests
{
    public class ModbusServerTests
    {
        [Fact]
        public async Task ModbusTcp_ReadsAndWritesTheViewModelsMemory()
        {
            var plc = await StartPlcAsync(15020, ModbusProtocolType.ModbusTcp);
            try
            {
                plc.Registers[1].Value = 0x1234;
                plc.Registers[2].Value = 0xABCD;
                plc.Coils[0].Value = true;
                plc.Coils[9].Value = true;

                // Two registers from address 1 give a PDU of function, byte count 4 and four data
                // bytes, 6 in all, so the length field is 6 + 1 = 7 and the frame is 13 bytes.
                using (var client = Connect(plc.Port))
                {
                    // Transaction id and unit id are echoed.
                    Assert.Equal(new byte[] { 0, 7, 0, 0, 0, 7, 3, 0x03, 4, 0x12, 0x34, 0xAB, 0xCD },
                        Exchange(client, new byte[] { 0, 7, 0, 0, 0, 6, 3, 0x03, 0, 1, 0, 2 }, 13));
                    // Ten coils need (10 + 7) / 8 = 2 data bytes: coil 0 is bit 0 of the first
                    // byte (0x01) and coil 9 is bit 1 of the second (0x02).
                    Assert.Equal(new byte[] { 0, 8, 0, 0, 0, 5, 1, 0x01, 2, 0x01, 0x02 },
                        Exchange(client, new byte[] { 0, 8, 0, 0, 0, 6, 1, 0x01, 0, 0, 0, 10 }, 11));

                    // A request split over two TCP reads is still read whole.
                    client.GetStream().Write(new byte[] { 0, 9, 0, 0, 0, 6, 1, 0x06 }, 0, 8);
                    Thread.Sleep(50);
                    // After the 7 header bytes the server waits for length - 1 = 5 more, which are
                    // the function code already sent plus these 4. A single register write echoes
                    // its PDU, so the reply equals the request.
                    Assert.Equal(new byte[] { 0, 9, 0, 0, 0, 6, 1, 0x06, 0, 5, 0xBE, 0xEF },
                        Exchange(client, new byte[] { 0, 5, 0xBE, 0xEF }, 12));
                    Assert.Equal(0xBEEF, plc.Registers[5].Value);

                    Assert.Equal(new byte[] { 0, 10, 0, 0, 0, 6, 1, 0x05, 0, 4, 0xFF, 0x00 },
                        Exchange(client, new byte[] { 0, 10, 0, 0, 0, 6, 1, 0x05, 0, 4, 0xFF, 0x00 }, 12));
                    Assert.True(plc.Coils[4].Value);

                    // 02: past the 20 registers; 01: a function the simulator lacks; 03: a coil
                    // value other than FF00/0000.
                    Assert.Equal(new byte[] { 0, 11, 0, 0, 0, 3, 1, 0x83, 0x02 },
                        Exchange(client, new byte[] { 0, 11, 0, 0, 0, 6, 1, 0x03, 0, 19, 0, 2 }, 9));
                    // Function 0x04 is not one of the handled codes, so the reply sets its top
                    // bit, giving 0x84. Each exception PDU is two bytes, hence a length field of 3
                    // and a 9-byte frame.
                    Assert.Equal(new byte[] { 0, 12, 0, 0, 0, 3, 1, 0x84, 0x01 },
                        Exchange(client, new byte[] { 0, 12, 0, 0, 0, 6, 1, 0x04, 0, 0, 0, 1 }, 9));
                    Assert.Equal(new byte[] { 0, 13, 0, 0, 0, 3, 1, 0x85, 0x03 },
                        Exchange(client, new byte[] { 0, 13, 0, 0, 0, 6, 1, 0x05, 0, 0, 0x12, 0x34 }, 9));
                    Assert.True(plc.Coils[0].Value);
                }
            }
            finally
            {
                await StopPlcAsync(plc);
            }
        }

        [Fact]
        public async Task ModbusRtu_AnswersWithCrcAndIgnoresABadCrc()
        {
            var plc = await StartPlcAsync(15030, ModbusProtocolType.ModbusRtu);
            try
            {
                plc.Registers[0].Value = 0x0102;
                plc.Registers[9].Value = 0xABCD;
                // The response holds ten registers: 0x0102, eight zero registers (16 bytes), then
                // 0xABCD, followed by the CRC low byte first. With unit id, function and byte
                // count 20, the frame is 25 bytes.
                var expected = new byte[] { 1, 3, 20, 1, 2 }.Concat(new byte[16]).Concat(new byte[] { 0xAB, 0xCD, 0x59, 0xAB }).ToArray();

                using (var client = Connect(plc.Port))
                {
                    // Function 3 lies in 0x01 to 0x06, so exactly 8 bytes are read. This frame's
                    // CRC differs in its last byte from the next frame's, so GetResponse returns
                    // null and nothing is sent. Poll therefore sees no data within 0.5 s, and the
                    // connection stays open.
                    client.GetStream().Write(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCE }, 0, 8);
                    Assert.False(client.Client.Poll(500000, SelectMode.SelectRead));

                    Assert.Equal(expected, Exchange(client, new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD }, expected.Length));

                    // A request split over two TCP reads is still read whole.
                    client.GetStream().Write(new byte[] { 1, 6, 0 }, 0, 3);
                    Thread.Sleep(50);
                    // Function 6 in the first two bytes makes the server wait for the other 6 of
                    // the fixed 8. The echoed PDU under the same unit id keeps the same CRC.
                    Assert.Equal(new byte[] { 1, 6, 0, 5, 0xBE, 0xEF, 0xA9, 0xE7 },
                        Exchange(client, new byte[] { 5, 0xBE, 0xEF, 0xA9, 0xE7 }, 8));
                    Assert.Equal(0xBEEF, plc.Registers[5].Value);
                }
            }
            finally
            {
                await StopPlcAsync(plc);
            }
        }

        [Fact]
        public async Task Status_FollowsTheDriverAndStopReleasesThePort()
        {
            var plc = await StartPlcAsync(15040, ModbusProtocolType.ModbusTcp);
            var statusChanges = 0;
            // Status changes come from the server's accept and release paths on other threads,
            // hence Interlocked here and Volatile.Read below.
            plc.PropertyChanged += (sender, e) => { if (e.PropertyName == "Status") Interlocked.Increment(ref statusChanges); };
            Assert.Equal(TcpConnectionStatus.Listening, plc.Status);

            using (Connect(plc.Port))
            {
                WaitFor(() => plc.Status == TcpConnectionStatus.Connected);
            }
            // Connected, then Listening again, each relayed as PropertyChanged "Status".
            WaitFor(() => Volatile.Read(ref statusChanges) == 2);
            Assert.Equal(TcpConnectionStatus.Listening, plc.Status);

            // Stopped with a driver connected, the port is free again at once.
            using (Connect(plc.Port))
            {
                WaitFor(() => plc.Status == TcpConnectionStatus.Connected);
                await plc.StopAsync();
            }
            Assert.Equal(TcpConnectionStatus.Disconnected, plc.Status);
            plc.Dispose();
            // Nothing listens on 15040 after the stop, so the connection is refused.
            Assert.Throws<SocketException>(() => Connect(15040).Dispose());

            var restarted = await StartPlcAsync(15040, ModbusProtocolType.ModbusTcp);
            await StopPlcAsync(restarted);

            // Another listener holds 15041, the port the pool gives the next PLC, so that PLC's
            // StartAsync fails when it binds.
            var holder = new TcpListener(IPAddress.Any, 15041);
            holder.Start();
            try
            {
                TcpPortPool.PortNumberBase = 15041;
                var blocked = new ModbusTCPIPViewModel(1, ModbusProtocolType.ModbusTcp);
                await Assert.ThrowsAnyAsync<SocketException>(() => blocked.StartAsync());
                blocked.Dispose();
            }
            finally
            {
                holder.Stop();
            }
        }

        [Fact]
        public async Task PortPool_GivesEachPlcTheNextPortFromTheBase()
        {
            // As ModbusSimulatorViewModel.StartAsync creates them.
            TcpPortPool.PortNumberBase = 15050;
            var plcs = Enumerable.Range(0, 3).Select(i => new ModbusTCPIPViewModel(i + 1, ModbusProtocolType.ModbusTcp)).ToArray();
            // Each constructor takes the next port, so the order of creation fixes 15050, 15051
            // and 15052.
            Assert.Equal(new[] { 15050, 15051, 15052 }, plcs.Select(plc => plc.Port));

            await Task.WhenAll(plcs.Select(plc => plc.StartAsync()));
            foreach (var plc in plcs)
            {
                using (Connect(plc.Port))
                {
                    WaitFor(() => plc.Status == TcpConnectionStatus.Connected);
                }
                await StopPlcAsync(plc);
            }
        }
    }
}
