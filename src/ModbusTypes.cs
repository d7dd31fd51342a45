/*
 * Enums that pick a PLC's connection and framing, and list the states a TCP connection reports.
 */
namespace Melvonor.Modbus.Simulator
{
    public enum ModbusConnectionType
    {
        TcpIpConnection
    }

    public enum ModbusProtocolType
    {
        ModbusRtu,
        ModbusTcp
    }

    public enum TcpConnectionStatus
    {
        Disconnected,
        Listening,
        Connected
    }
}
