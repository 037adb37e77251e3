// Stand-in for a CAREL controller's Modbus slave side (supervisory map), for the Modbus tab's tests and manual runs.
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace CarelModbusDevice;

/// <summary>
/// Holds the CAREL supervisory tables of one unit: analog n at holding register n, integer n at
/// n + offset, digital n at coil n. Function 4 reads the same registers and function 2 the same
/// bits. An address it does not hold is answered with exception 02; other unit ids get no answer.
/// Registers start out holding their own address and odd coils start ON.
/// </summary>
public sealed class CarelController : IDisposable
{
    private readonly byte unit;
    private readonly Dictionary<int, ushort> registers = [];
    private readonly Dictionary<int, bool> coils = [];
    private readonly CancellationTokenSource stop = new();
    private TcpListener? listener;
    private SerialPort? port;

    /// <param name="extended">The extended map (5000 A, 5000 I at n + 5001, 2048 D) rather than the
    /// standard one (207 A, 207 I at n + 208, 207 D).</param>
    public CarelController(byte unit, bool extended)
    {
        this.unit = unit;
        var (analog, integer, digital, offset) = extended ? (5000, 5000, 2048, 5001) : (207, 207, 207, 208);
        for (var n = 1; n <= analog; n++) registers[n] = (ushort)n;
        for (var n = offset + 1; n <= offset + integer; n++) registers[n] = (ushort)n;
        for (var n = 1; n <= digital; n++) coils[n] = n % 2 == 1;
    }

    /// <summary>Serves Modbus TCP on the end point (port 0 picks a free one) and returns the bound end point.</summary>
    public IPEndPoint StartTcp(IPEndPoint endPoint)
    {
        listener = new TcpListener(endPoint);
        listener.Start();
        _ = AcceptAsync(listener);
        return (IPEndPoint)listener.LocalEndpoint;
    }

    /// <summary>Serves Modbus RTU (8N1) on a serial device, e.g. one end of a socat pseudo-terminal pair.</summary>
    public void StartRtu(string path, int baudRate)
    {
        port = new SerialPort(path, baudRate, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, ReadTimeout = 20 };
        port.Open();
        new Thread(() => ServeRtu(port)) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        stop.Cancel();
        listener?.Stop();
        port?.Dispose();
    }

    private async Task AcceptAsync(TcpListener tcp)
    {
        try
        {
            while (true) _ = ServeTcpAsync(await tcp.AcceptTcpClientAsync(stop.Token));
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { }
    }

    private async Task ServeTcpAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[7];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, stop.Token);
                var request = new byte[((header[4] << 8) | header[5]) - 1];
                await stream.ReadExactlyAsync(request, stop.Token);
                if (header[6] != unit) continue;
                var reply = Handle(request);
                (header[4], header[5]) = ((byte)((reply.Length + 1) >> 8), (byte)(reply.Length + 1));
                await stream.WriteAsync((byte[])[.. header, .. reply], stop.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
    }

    private void ServeRtu(SerialPort serial)
    {
        var frame = new List<byte>();
        var buffer = new byte[256];
        while (!stop.IsCancellationRequested)
        {
            try
            {
                frame.AddRange(buffer.AsSpan(0, serial.Read(buffer, 0, buffer.Length)));
                continue;
            }
            // A frame ends at a silence: 20 ms, the t3.5 gap stretched for a pseudo-terminal.
            catch (TimeoutException) { }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException) { return; }
            if (frame.Count >= 4 && frame[0] == unit && Crc(frame[..^2]) == (frame[^2] | (frame[^1] << 8)))
            {
                byte[] reply = [unit, .. Handle(frame[1..^2].ToArray()), 0, 0];
                var crc = Crc(reply[..^2]);
                (reply[^2], reply[^1]) = ((byte)crc, (byte)(crc >> 8));
                serial.Write(reply, 0, reply.Length);
            }
            frame.Clear();
        }
    }

    /// <summary>Answers one request PDU (functions 1-6) with a reply PDU or an exception reply.</summary>
    private byte[] Handle(byte[] request)
    {
        var function = request[0];
        if (function is < 1 or > 6) return [(byte)(function | 0x80), 1];
        if (request.Length != 5) return [(byte)(function | 0x80), 3];
        var address = (request[1] << 8) | request[2];
        var value = (request[3] << 8) | request[4];
        lock (registers)
        {
            switch (function)
            {
                case 1 or 2:
                    if (value is < 1 or > 2000) return [(byte)(function | 0x80), 3];
                    if (!Enumerable.Range(address, value).All(coils.ContainsKey)) return [(byte)(function | 0x80), 2];
                    var bits = new byte[(value + 7) / 8];
                    for (var i = 0; i < value; i++)
                        if (coils[address + i]) bits[i / 8] |= (byte)(1 << (i % 8));
                    return [function, (byte)bits.Length, .. bits];
                case 3 or 4:
                    if (value is < 1 or > 125) return [(byte)(function | 0x80), 3];
                    if (!Enumerable.Range(address, value).All(registers.ContainsKey)) return [(byte)(function | 0x80), 2];
                    return [function, (byte)(value * 2), .. Enumerable.Range(address, value)
                        .SelectMany(a => new[] { (byte)(registers[a] >> 8), (byte)registers[a] })];
                case 5:
                    if (value is not (0 or 0xFF00)) return [(byte)(function | 0x80), 3];
                    if (!coils.ContainsKey(address)) return [(byte)(function | 0x80), 2];
                    coils[address] = value != 0;
                    return request;
                default:
                    if (!registers.ContainsKey(address)) return [(byte)(function | 0x80), 2];
                    registers[address] = (ushort)value;
                    return request;
            }
        }
    }

    private static int Crc(IEnumerable<byte> data)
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
