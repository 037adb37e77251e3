// Stand-in for NModbus (NuGet serves none): a Modbus master over TCP (MBAP header) or RTU (CRC-16 framing),
// function codes 1-6, exception replies raised as SlaveException, read timeouts and retries.
using NModbus.IO;

namespace NModbus;

public sealed class ModbusFactory
{
    /// <summary>A Modbus TCP master: each request carries an MBAP header with its own transaction id.</summary>
    public IModbusMaster CreateIpMaster(IStreamResource streamResource) => new ModbusMaster(new IpTransport(streamResource));

    /// <summary>A Modbus RTU master: unit, PDU and CRC-16 on a serial line.</summary>
    public IModbusMaster CreateRtuMaster(IStreamResource streamResource) => new ModbusMaster(new RtuTransport(streamResource));
}

public interface IModbusMaster : IDisposable
{
    ModbusTransport Transport { get; }
    bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);
    void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
}

/// <summary>The device answered with a Modbus exception reply (function code with bit 7 set).</summary>
public sealed class SlaveException(byte functionCode, byte slaveExceptionCode)
    : Exception($"Modbus exception {slaveExceptionCode} ({Describe(slaveExceptionCode)}) in reply to function {functionCode}.")
{
    public byte SlaveExceptionCode { get; } = slaveExceptionCode;

    private static string Describe(byte code) => code switch
    {
        1 => "illegal function",
        2 => "illegal data address",
        3 => "illegal data value",
        4 => "device failure",
        6 => "device busy",
        _ => "device error"
    };
}

/// <summary>Sends one request PDU and returns the reply PDU. A timeout or a broken frame is retried
/// Retries more times; an exception reply is an answer and is thrown at once.</summary>
public abstract class ModbusTransport
{
    private protected ModbusTransport(IStreamResource streamResource) => StreamResource = streamResource;

    private protected IStreamResource StreamResource { get; }

    /// <summary>Milliseconds to wait for each read from the stream.</summary>
    public int ReadTimeout { get => StreamResource.ReadTimeout; set => StreamResource.ReadTimeout = value; }

    public int Retries { get; set; } = 3;

    internal void Dispose() => StreamResource.Dispose();

    internal byte[] Execute(byte unit, byte[] request)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var reply = Exchange(unit, request);
                if (reply.Length == 2 && reply[0] == (request[0] | 0x80))
                    throw new SlaveException(request[0], reply[1]);
                if (reply.Length < 2 || reply[0] != request[0])
                    throw new IOException($"Reply does not answer function {request[0]}.");
                return reply;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException && attempt < Retries)
            {
                StreamResource.DiscardInBuffer();
            }
        }
    }

    private protected abstract byte[] Exchange(byte unit, byte[] request);

    private protected void ReadExactly(byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            var read = StreamResource.Read(buffer, offset, count);
            if (read == 0) throw new IOException("The connection was closed mid-reply.");
            offset += read;
            count -= read;
        }
    }
}

internal sealed class IpTransport(IStreamResource streamResource) : ModbusTransport(streamResource)
{
    private ushort transactionId;

    private protected override byte[] Exchange(byte unit, byte[] request)
    {
        var id = ++transactionId;
        // MBAP: transaction id, protocol id 0, length of unit id plus PDU, unit id.
        byte[] frame = [(byte)(id >> 8), (byte)id, 0, 0, (byte)((request.Length + 1) >> 8), (byte)(request.Length + 1), unit, .. request];
        StreamResource.Write(frame, 0, frame.Length);
        var header = new byte[7];
        while (true)
        {
            ReadExactly(header, 0, 7);
            var length = (header[4] << 8) | header[5];
            if (header[2] != 0 || header[3] != 0 || length < 2) throw new IOException("Malformed MBAP header in reply.");
            var reply = new byte[length - 1];
            ReadExactly(reply, 0, reply.Length);
            // A late reply to an earlier, timed-out request carries an older id and is dropped.
            if (((header[0] << 8) | header[1]) == id && header[6] == unit) return reply;
        }
    }
}

internal sealed class RtuTransport(IStreamResource streamResource) : ModbusTransport(streamResource)
{
    private protected override byte[] Exchange(byte unit, byte[] request)
    {
        byte[] frame = [unit, .. request, 0, 0];
        var crc = Crc(frame.AsSpan(0, frame.Length - 2));
        (frame[^2], frame[^1]) = ((byte)crc, (byte)(crc >> 8));
        StreamResource.DiscardInBuffer();
        StreamResource.Write(frame, 0, frame.Length);
        // Unit, function and a third byte: the byte count of a read reply, the exception code, or the
        // address high byte of a write echo. What follows (data or the rest of the echo, then CRC) is known from it.
        var head = new byte[3];
        ReadExactly(head, 0, 3);
        var rest = (head[1] & 0x80) != 0 ? 2 : head[1] <= 4 ? head[2] + 2 : 5;
        var reply = new byte[3 + rest];
        head.CopyTo(reply, 0);
        ReadExactly(reply, 3, rest);
        if (Crc(reply.AsSpan(0, reply.Length - 2)) != (reply[^2] | (reply[^1] << 8))) throw new IOException("RTU reply failed its CRC check.");
        if (reply[0] != unit) throw new IOException($"RTU reply came from unit {reply[0]}, not {unit}.");
        return reply[1..^2];
    }

    /// <summary>Modbus CRC-16: polynomial 0xA001 (reflected 0x8005), start 0xFFFF, sent low byte first.</summary>
    private static int Crc(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}

internal sealed class ModbusMaster(ModbusTransport transport) : IModbusMaster
{
    public ModbusTransport Transport => transport;

    public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadBits(slaveAddress, 1, startAddress, numberOfPoints);

    public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadBits(slaveAddress, 2, startAddress, numberOfPoints);

    public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadWords(slaveAddress, 3, startAddress, numberOfPoints);

    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        ReadWords(slaveAddress, 4, startAddress, numberOfPoints);

    /// <summary>Function 5: ON is sent as 0xFF00, OFF as 0x0000.</summary>
    public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
        WriteSingle(slaveAddress, 5, coilAddress, value ? (ushort)0xFF00 : (ushort)0);

    public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
        WriteSingle(slaveAddress, 6, registerAddress, value);

    public void Dispose() => transport.Dispose();

    /// <summary>Bits arrive packed eight to a byte, lowest address in the lowest bit.</summary>
    private bool[] ReadBits(byte unit, byte function, ushort start, ushort count)
    {
        var data = Read(unit, function, start, count, (count + 7) / 8);
        return Enumerable.Range(0, count).Select(i => ((data[i / 8] >> (i % 8)) & 1) == 1).ToArray();
    }

    /// <summary>Registers arrive as big-endian words.</summary>
    private ushort[] ReadWords(byte unit, byte function, ushort start, ushort count)
    {
        var data = Read(unit, function, start, count, count * 2);
        return Enumerable.Range(0, count).Select(i => (ushort)((data[2 * i] << 8) | data[2 * i + 1])).ToArray();
    }

    private byte[] Read(byte unit, byte function, ushort start, ushort count, int byteCount)
    {
        var reply = transport.Execute(unit, Request(function, start, count));
        if (reply.Length != byteCount + 2 || reply[1] != byteCount)
            throw new IOException($"Reply carries {reply.Length - 2} data bytes, expected {byteCount}.");
        return reply[2..];
    }

    /// <summary>A single write is answered by an echo of the request.</summary>
    private void WriteSingle(byte unit, byte function, ushort address, ushort value)
    {
        var request = Request(function, address, value);
        if (!transport.Execute(unit, request).AsSpan().SequenceEqual(request))
            throw new IOException($"Write reply does not echo address {address} and value {value}.");
    }

    private static byte[] Request(byte function, ushort address, ushort value) =>
        [function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value];
}
