using System.Net;
using System.Net.Sockets;
using TellaNex.LicenseServer;

namespace TellaNex.Licensing.Tests;

public sealed class LicensingClientTests
{
    private static LicensingClient Client(HttpMessageHandler handler) =>
        new("https://license-api.example", "fieldlink-configurator", "1.0.0", handler);

    private static HttpResponseMessage FirewallPage() =>
        FakeHandler.Reply(HttpStatusCode.Forbidden, "<html>403 - Forbidden</html>", "text/html");

    [Fact]
    public async Task FirewallHtml403MakesActivationTakeTheOtherRouteOnce()
    {
        var handler = new FakeHandler(FirewallPage(), FakeHandler.Ok("token"));
        using (var client = Client(handler))
        {
            var result = await client.ActivateAsync("af-key", "a@example.com");
            Assert.Equal("token", result.ActivationToken);
        }
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal("?action=activate", handler.Requests[0].RequestUri!.Query);
        Assert.True(handler.Requests[0].Headers.Contains("X-TellaNex-Operation"));
        Assert.Equal("/api/v1/check-license.php", handler.Requests[1].RequestUri!.PathAndQuery);
        Assert.False(handler.Requests[1].Headers.Contains("X-TellaNex-Operation"));

        // A firewall page on the other route too is no answer from the API.
        var blocked = new FakeHandler(FirewallPage(), FirewallPage());
        using var blockedClient = Client(blocked);
        var exception = await Assert.ThrowsAsync<LicenseApiException>(() => blockedClient.ActivateAsync("af-key", "a@example.com"));
        Assert.True(exception.IsTransportFailure);
        Assert.Equal(2, blocked.Requests.Count);
    }

    [Fact]
    public async Task JsonRefusalCarriesTheServersMessageAndStatusWithoutRetry()
    {
        var handler = new FakeHandler(FakeHandler.Reply(HttpStatusCode.Conflict, "{\"success\":false,\"message\":\"Activation limit reached.\"}"));
        using var client = Client(handler);
        var exception = await Assert.ThrowsAsync<LicenseApiException>(() => client.ActivateAsync("af-key", "a@example.com"));
        Assert.False(exception.IsTransportFailure);
        Assert.Equal(409, exception.StatusCode);
        Assert.Equal("Activation limit reached.", exception.Message);
        Assert.Single(handler.Requests);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NoAnswerIsATransportFailure(bool timeout)
    {
        // HttpClient reports its own timeout as a TaskCanceledException around a TimeoutException.
        Exception failure = timeout
            ? new TaskCanceledException("Timed out.", new TimeoutException())
            : new HttpRequestException("Connection refused.");
        using var client = Client(new FakeHandler(failure));
        var exception = await Assert.ThrowsAsync<LicenseApiException>(() => client.CheckAsync("token"));
        Assert.True(exception.IsTransportFailure);
        Assert.Null(exception.StatusCode);
    }

    [Fact]
    public async Task LicenseServerStandInRefusalArrivesAsApiRefusalOverLoopback()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new RefusingLicenseServer(IPAddress.Loopback, port);
        using var client = new LicensingClient($"http://127.0.0.1:{port}", "fieldlink-configurator", "1.0.0");

        var exception = await Assert.ThrowsAsync<LicenseApiException>(
            () => client.ActivateAsync("AF-0000-0000-0000-0000-0000-0000", "a@example.com").WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(exception.IsTransportFailure);
        Assert.Equal(403, exception.StatusCode);
        Assert.Equal(RefusingLicenseServer.RefusalMessage, exception.Message);
    }
}
