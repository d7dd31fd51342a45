using System;
using System.IO;
using System.Threading.Tasks;

namespace Melvonor.Modbus.Simulator
{
    /// <summary>
    /// The framing of Modbus requests and responses over one driver's stream.
    /// </summary>
    public interface IModbusProtocol
    {
        /// <summary>
        /// Reads one request frame; null once the driver has closed the connection.
        /// </summary>
        Task<byte[]> ReadRequestAsync(Stream stream);

        /// <summary>
        /// The response frame to a request, or null when the request gets no answer.
        /// </summary>
        byte[] GetResponse(byte[] request);
    }

    public static class SimulatorFactory
    {
        public static IModbusProtocol GetProtocolFromType(ModbusProtocolType protocolType, ModbusAddressSpace addressSpace)
        {
            switch (protocolType)
            {
                case ModbusProtocolType.ModbusRtu:
                    return new ModbusRtuProtocol(addressSpace);
                case ModbusProtocolType.ModbusTcp:
                    return new ModbusTcpProtocol(addressSpace);
                default:
                    throw new ArgumentOutOfRangeException(nameof(protocolType));
            }
        }
    }

    /// <summary>
    /// Answers the PDU of a request from the address space; both framings share it.
    /// </summary>
    public abstract class ModbusProtocol : IModbusProtocol
    {
        private const byte ReadCoils = 0x01;
        private const byte ReadHoldingRegisters = 0x03;
        private const byte WriteSingleCoil = 0x05;
        private const byte WriteSingleRegister = 0x06;

        private const byte IllegalFunction = 0x01;
        private const byte IllegalDataAddress = 0x02;
        private const byte IllegalDataValue = 0x03;

        private const int MaxCoilsRead = 2000;
        private const int MaxRegistersRead = 125;
        private const int CoilOn = 0xFF00;

        private readonly ModbusAddressSpace m_addressSpace;

        protected ModbusProtocol(ModbusAddressSpace addressSpace)
        {
            m_addressSpace = addressSpace;
        }

        public abstract Task<byte[]> ReadRequestAsync(Stream stream);

        public abstract byte[] GetResponse(byte[] request);

        /// <summary>
        /// Answers the PDU that starts at offset and runs count bytes (at least the function code).
        /// </summary>
        protected byte[] ProcessPdu(byte[] frame, int offset, int count)
        {
            byte function = frame[offset];
            if (function != ReadCoils && function != ReadHoldingRegisters && function != WriteSingleCoil && function != WriteSingleRegister)
                return ExceptionPdu(function, IllegalFunction);

            // Each of these functions carries an address and a quantity or value.
            if (count < 5) return ExceptionPdu(function, IllegalDataValue);
            int address = ReadUInt16(frame, offset + 1);
            int value = ReadUInt16(frame, offset + 3);

            var coils = m_addressSpace.Coils;
            var registers = m_addressSpace.Registers;
            byte[] response;
            switch (function)
            {
                case ReadCoils:
                    if (value < 1 || value > MaxCoilsRead) return ExceptionPdu(function, IllegalDataValue);
                    if (address + value > coils.Count) return ExceptionPdu(function, IllegalDataAddress);

                    response = new byte[2 + (value + 7) / 8];
                    for (int i = 0; i < value; i++)
                        if (coils[address + i].Value) response[2 + i / 8] |= (byte)(1 << (i % 8));
                    break;

                case ReadHoldingRegisters:
                    if (value < 1 || value > MaxRegistersRead) return ExceptionPdu(function, IllegalDataValue);
                    if (address + value > registers.Count) return ExceptionPdu(function, IllegalDataAddress);

                    response = new byte[2 + value * 2];
                    for (int i = 0; i < value; i++)
                        WriteUInt16(response, 2 + i * 2, registers[address + i].Value);
                    break;

                case WriteSingleCoil:
                    if (value != CoilOn && value != 0) return ExceptionPdu(function, IllegalDataValue);
                    if (address >= coils.Count) return ExceptionPdu(function, IllegalDataAddress);

                    coils[address].Value = value == CoilOn;
                    return EchoPdu(frame, offset);

                default:
                    if (address >= registers.Count) return ExceptionPdu(function, IllegalDataAddress);

                    registers[address].Value = (ushort)value;
                    return EchoPdu(frame, offset);
            }

            // Reads answer with the function code, the byte count and the data.
            response[0] = function;
            response[1] = (byte)(response.Length - 2);
            return response;
        }

        /// <summary>
        /// Reads until count bytes have arrived, however many TCP reads they take; false when the
        /// driver closes first.
        /// </summary>
        protected static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = await stream.ReadAsync(buffer, offset, count).ConfigureAwait(false);
                if (read == 0) return false;
                offset += read;
                count -= read;
            }
            return true;
        }

        protected static int ReadUInt16(byte[] buffer, int offset)
        {
            return (buffer[offset] << 8) | buffer[offset + 1];
        }

        protected static void WriteUInt16(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        private static byte[] ExceptionPdu(byte function, byte code)
        {
            return new[] { (byte)(function | 0x80), code };
        }

        private static byte[] EchoPdu(byte[] frame, int offset)
        {
            var response = new byte[5];
            Buffer.BlockCopy(frame, offset, response, 0, response.Length);
            return response;
        }
    }

    /// <summary>
    /// Modbus TCP: an MBAP header (transaction id, protocol id 0, length, unit id), then the PDU.
    /// </summary>
    public sealed class ModbusTcpProtocol : ModbusProtocol
    {
        private const int HeaderLength = 7;

        public ModbusTcpProtocol(ModbusAddressSpace addressSpace) : base(addressSpace) { }

        public override async Task<byte[]> ReadRequestAsync(Stream stream)
        {
            var header = new byte[HeaderLength];
            if (!await ReadExactlyAsync(stream, header, 0, HeaderLength).ConfigureAwait(false)) return null;

            // The length counts the unit id and the PDU; without a function code there is no
            // request to answer, so the connection ends.
            int length = ReadUInt16(header, 4);
            if (length < 2) return null;

            var request = new byte[HeaderLength - 1 + length];
            Buffer.BlockCopy(header, 0, request, 0, HeaderLength);
            if (!await ReadExactlyAsync(stream, request, HeaderLength, length - 1).ConfigureAwait(false)) return null;
            return request;
        }

        public override byte[] GetResponse(byte[] request)
        {
            byte[] pdu = ProcessPdu(request, HeaderLength, request.Length - HeaderLength);

            // Transaction id and unit id are echoed; the protocol id stays 0.
            var response = new byte[HeaderLength + pdu.Length];
            response[0] = request[0];
            response[1] = request[1];
            WriteUInt16(response, 4, pdu.Length + 1);
            response[6] = request[6];
            Buffer.BlockCopy(pdu, 0, response, HeaderLength, pdu.Length);
            return response;
        }
    }

    /// <summary>
    /// Modbus RTU framing over TCP: unit id, PDU, then the CRC-16, low byte first.
    /// </summary>
    public sealed class ModbusRtuProtocol : ModbusProtocol
    {
        private const int MaxFrameLength = 256;
        private const int FixedRequestLength = 8;

        public ModbusRtuProtocol(ModbusAddressSpace addressSpace) : base(addressSpace) { }

        /// <summary>
        /// On a serial line RTU frames end with silence; over TCP the requests of functions 0x01
        /// to 0x06 (unit id, function, address, quantity or value, CRC) are read whole by their
        /// fixed length, and any other request is what the next read brings.
        /// </summary>
        public override async Task<byte[]> ReadRequestAsync(Stream stream)
        {
            var frame = new byte[MaxFrameLength];
            if (!await ReadExactlyAsync(stream, frame, 0, 2).ConfigureAwait(false)) return null;

            int length;
            if (frame[1] >= 0x01 && frame[1] <= 0x06)
            {
                length = FixedRequestLength;
                if (!await ReadExactlyAsync(stream, frame, 2, length - 2).ConfigureAwait(false)) return null;
            }
            else
            {
                int read = await stream.ReadAsync(frame, 2, frame.Length - 2).ConfigureAwait(false);
                if (read == 0) return null;
                length = 2 + read;
            }

            Array.Resize(ref frame, length);
            return frame;
        }

        public override byte[] GetResponse(byte[] request)
        {
            // A frame too short for a function code and a CRC, or whose CRC is wrong, gets no answer.
            if (request.Length < 4) return null;
            int crc = Crc16(request, request.Length - 2);
            if (request[request.Length - 2] != (byte)crc || request[request.Length - 1] != (byte)(crc >> 8)) return null;

            byte[] pdu = ProcessPdu(request, 1, request.Length - 3);

            var response = new byte[pdu.Length + 3];
            response[0] = request[0];
            Buffer.BlockCopy(pdu, 0, response, 1, pdu.Length);
            crc = Crc16(response, response.Length - 2);
            response[response.Length - 2] = (byte)crc;
            response[response.Length - 1] = (byte)(crc >> 8);
            return response;
        }

        /// <summary>
        /// CRC-16 of the first count bytes: polynomial 0xA001 (reflected), starting at 0xFFFF.
        /// </summary>
        private static int Crc16(byte[] buffer, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}
