/*
 * Drives LicensingClient through FakeHandler to pin how failures reach callers as
 * LicenseApiException. An HTML 403 leads to exactly one more request and then a transport failure.
 * A JSON refusal keeps the server's status and message and is not retried. A timeout gives a
 * transport failure with no status.
 */
using System.Net;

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
        // A firewall page on the other route too is no answer from the API.
        var blocked = new FakeHandler(FirewallPage(), FirewallPage());
        using var blockedClient = Client(blocked);
        var exception = await Assert.ThrowsAsync<LicenseApiException>(() => blockedClient.ActivateAsync("af-key", "a@example.com"));
        Assert.True(exception.IsTransportFailure);
        // Two requests means one retry after the first firewall page and none after the second.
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
        // One request shows a JSON error body is taken as the API's answer, not as a blocked
        // route.
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task NoAnswerIsATransportFailure()
    {
        // HttpClient reports its own timeout as a TaskCanceledException around a TimeoutException.
        using var client = Client(new FakeHandler(new TaskCanceledException("Timed out.", new TimeoutException())));
        var exception = await Assert.ThrowsAsync<LicenseApiException>(() => client.CheckAsync("token"));
        Assert.True(exception.IsTransportFailure);
        // There is no status because no response ever arrived.
        Assert.Null(exception.StatusCode);
    }
}
