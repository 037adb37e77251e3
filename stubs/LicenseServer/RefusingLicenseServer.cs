// Stand-in for the license server: the HTTP listener behind Program.cs, also started in-process by the tests.
using System.Net;
using System.Text;
using System.Text.Json;

namespace TellaNex.LicenseServer;

/// <summary>
/// Answers every request on http://address:port/ with 403 and {"success":false,"message":...}.
/// Only loopback addresses are accepted.
/// </summary>
public sealed class RefusingLicenseServer : IDisposable
{
    public const string RefusalMessage = "This license server stand-in accepts no license.";
    private readonly HttpListener _listener = new();

    public RefusingLicenseServer(IPAddress address, int port)
    {
        if (!IPAddress.IsLoopback(address))
        {
            throw new ArgumentException("The license server stand-in listens on loopback addresses only.", nameof(address));
        }

        _listener.Prefixes.Add($"http://{address}:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { success = false, message = RefusalMessage }));
        while (true)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // The request body is read to its end so the client sees a complete exchange.
                await context.Request.InputStream.CopyToAsync(Stream.Null);
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or IOException)
            {
                // A client that goes away costs only its own exchange; closing the listener ends the loop.
                if (!_listener.IsListening)
                {
                    return;
                }
            }
        }
    }
}
