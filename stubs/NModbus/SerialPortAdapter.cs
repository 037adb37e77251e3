// Stand-in for NModbus.Serial (NuGet serves none): an open System.IO.Ports.SerialPort as the RTU master's stream.
using System.IO.Ports;
using NModbus.IO;

namespace NModbus.Serial;

/// <summary>An open serial port as a stream resource. A read past ReadTimeout throws TimeoutException.</summary>
public sealed class SerialPortAdapter(SerialPort port) : IStreamResource
{
    public int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }

    public void DiscardInBuffer() => port.DiscardInBuffer();

    public int Read(byte[] buffer, int offset, int count) => port.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count) => port.Write(buffer, offset, count);

    public void Dispose() => port.Dispose();
}
