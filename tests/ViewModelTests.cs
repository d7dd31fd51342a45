/*
 * Checks the view-model side of the simulator through its public members. It asserts that Tick
 * changes memory only from an Interval of 100 and that a driver reads back the same values the
 * lists hold. It asserts that MultiSelectionAggregator passes edits to every selected PLC and
 * shows null where they disagree, and that BulkObservableCollection raises one event per batch.
 * The PLC tests start their PLCs through TestDriver and stop them in finally blocks.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Melvonor.Modbus.Simulator.Tests.TestDriver;

namespace Melvonor.Modbus.Simulator.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public async Task Tick_RandomizesWhatTheDriverReads_OnlyFromAnIntervalOf100()
        {
            var plc = await StartPlcAsync(15060, ModbusProtocolType.ModbusTcp);
            try
            {
                // With an Interval of 99, even after 150 ms, Tick must leave every register at 0
                // and every coil false.
                plc.Interval = 99;
                Thread.Sleep(150);
                plc.Tick();
                Assert.All(plc.Registers, r => Assert.Equal(0, r.Value));
                Assert.All(plc.Coils, c => Assert.False(c.Value));

                // From 100 up, one Tick changes the values, which the driver must then read back.
                plc.Interval = 100;
                plc.Tick();
                using (var client = Connect(plc.Port))
                {
                    // All 20 registers make a PDU of 2 + 40 bytes, so 7 + 42 = 49 in all. The 30
                    // coils need (30 + 7) / 8 = 4 bytes, so 7 + 6 = 13.
                    byte[] registers = Exchange(client, new byte[] { 0, 1, 0, 0, 0, 6, 1, 0x03, 0, 0, 0, 20 }, 49);
                    byte[] coils = Exchange(client, new byte[] { 0, 2, 0, 0, 0, 6, 1, 0x01, 0, 0, 0, 30 }, 13);

                    // Data starts at byte 9, after the 7-byte header, the function and the byte
                    // count. Each register is big-endian, and coil i is bit i % 8 of byte i / 8.
                    Assert.Equal(plc.Registers.Select(r => r.Value), Enumerable.Range(0, 20).Select(i => (ushort)(registers[9 + 2 * i] << 8 | registers[10 + 2 * i])));
                    Assert.Equal(plc.Coils.Select(c => c.Value), Enumerable.Range(0, 30).Select(i => (coils[9 + i / 8] & (1 << (i % 8))) != 0));
                    Assert.Contains(plc.Registers, r => r.Value != 0);
                    Assert.Contains(plc.Coils, c => c.Value);
                }
            }
            finally
            {
                await StopPlcAsync(plc);
            }
        }

        [Fact]
        public async Task Aggregator_WritesEverySelectedPlc()
        {
            var first = await StartPlcAsync(15070, ModbusProtocolType.ModbusTcp);
            var second = await StartPlcAsync(15071, ModbusProtocolType.ModbusTcp, 2);
            try
            {
                var aggregator = new MultiSelectionAggregator();
                aggregator.Initialize();
                // The first array is added to the selection and the second removed, as the later
                // call that drops second shows.
                aggregator.UpdateSelection(new[] { first, second }, new ModbusTCPIPViewModel[0]);

                aggregator.Registers[3].Value = 7;
                aggregator.Coils[2].Value = true;
                aggregator.Interval = 500;
                aggregator.Randomize = true;
                foreach (var plc in new[] { first, second })
                {
                    Assert.Equal(7, plc.Registers[3].Value);
                    Assert.True(plc.Coils[2].Value);
                    Assert.Equal(500, plc.Interval);
                    Assert.True(plc.Randomize);
                }

                // Once the selected PLCs disagree, the aggregator must report null for that
                // register and for Interval.
                second.Registers[3].Value = 8;
                second.Interval = 600;
                Assert.Null(aggregator.Registers[3].Value);
                Assert.Null(aggregator.Interval);

                // After second leaves the selection, writes must reach first only, and second
                // keeps its own 8.
                aggregator.UpdateSelection(new ModbusTCPIPViewModel[0], new[] { second });
                aggregator.Registers[3].Value = 9;
                Assert.Equal(9, first.Registers[3].Value);
                Assert.Equal(8, second.Registers[3].Value);

                // A cleared editor writes null, which leaves the PLCs as they are.
                aggregator.Interval = null;
                Assert.Equal(500, first.Interval);

                // A valid interval tells the view that its errors changed, so an earlier error goes.
                Assert.False(aggregator.HasErrors);
                var errorsChanged = new List<string>();
                aggregator.ErrorsChanged += (sender, e) => errorsChanged.Add(e.PropertyName);
                aggregator.Interval = 700;
                Assert.Contains("Interval", errorsChanged);
            }
            finally
            {
                await StopPlcAsync(first);
                await StopPlcAsync(second);
            }
        }

        [Fact]
        public void BulkObservableCollection_RaisesOneChangePerBatch()
        {
            var collection = new BulkObservableCollection<int>();
            var events = new List<NotifyCollectionChangedEventArgs>();
            collection.CollectionChanged += (sender, e) => events.Add(e);

            // Three items in one AddRange must raise a single Add carrying all three; removing 1
            // and 3 raises one Remove with two items.
            collection.AddRange(new[] { 1, 2, 3 });
            collection.RemoveRange(new[] { 1, 3 });
            // Empty batches must raise no event, so only two events are recorded.
            collection.AddRange(new int[0]);
            collection.RemoveRange(new int[0]);

            Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove }, events.Select(e => e.Action).ToArray());
            Assert.Equal(3, events[0].NewItems.Count);
            Assert.Equal(2, events[1].OldItems.Count);
            Assert.Equal(new[] { 2 }, collection);
        }
    }
}
