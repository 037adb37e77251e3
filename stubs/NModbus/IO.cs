// Stand-in for NModbus (NuGet serves none): the byte-stream side a Modbus master reads and writes frames through.
using System.Net.Sockets;

namespace NModbus.IO;

/// <summary>A byte stream that a Modbus transport writes requests to and reads replies from.</summary>
public interface IStreamResource : IDisposable
{
    int ReadTimeout { get; set; }
    void DiscardInBuffer();
    int Read(byte[] buffer, int offset, int count);
    void Write(byte[] buffer, int offset, int count);
}

/// <summary>A connected TCP client as a stream resource. A read past ReadTimeout throws IOException.</summary>
public sealed class TcpClientAdapter(TcpClient client) : IStreamResource
{
    private readonly NetworkStream stream = client.GetStream();

    public int ReadTimeout { get => stream.ReadTimeout; set => stream.ReadTimeout = value; }

    public void DiscardInBuffer()
    {
        var scratch = new byte[256];
        while (stream.DataAvailable) stream.ReadExactly(scratch, 0, Math.Min(scratch.Length, client.Available));
    }

    public int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);

    public void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);

    public void Dispose() => stream.Dispose();
}
