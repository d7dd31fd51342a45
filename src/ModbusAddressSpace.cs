using System.Collections.Generic;
using System.Linq;

namespace Melvonor.Modbus.Simulator
{
    /// <summary>
    /// One coil or register of a simulated PLC; Id is its Modbus address, 0-based as on the wire.
    /// </summary>
    public class ModbusValue<U> : PropertyNotificationObject where U : struct
    {
        private U m_value;

        public ModbusValue(int id)
        {
            Id = id;
        }

        public int Id { get; private set; }
        public U Value { get { return m_value; } set { SetProperty(ref m_value, value); } }
    }

    public sealed class ModbusCoilValue : ModbusValue<bool>
    {
        public ModbusCoilValue(int id) : base(id) { }
    }

    public sealed class ModbusRegisterValue : ModbusValue<ushort>
    {
        public ModbusRegisterValue(int id) : base(id) { }
    }

    /// <summary>
    /// The memory of one PLC. The view model lists and the protocol share these value objects, so
    /// what a driver writes shows in the list and what Tick sets is what a driver reads next.
    /// </summary>
    public sealed class ModbusAddressSpace
    {
        public ModbusAddressSpace(byte coilCount, byte registerCount)
        {
            Coils = Enumerable.Range(0, coilCount).Select(i => new ModbusCoilValue(i)).ToArray();
            Registers = Enumerable.Range(0, registerCount).Select(i => new ModbusRegisterValue(i)).ToArray();
        }

        public IList<ModbusCoilValue> Coils { get; private set; }
        public IList<ModbusRegisterValue> Registers { get; private set; }
    }
}
