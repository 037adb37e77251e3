using System.Net;
using System.Text;

namespace TellaNex.Licensing.Tests;

public sealed class EntitlementManagerTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 8, 13, 12, 0, 0, TimeSpan.Zero);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "licensing-tests-" + Guid.NewGuid().ToString("N"));
    private readonly WindowsLicenseStateStore _store;

    public EntitlementManagerTests() => _store = new("fieldlink-configurator", Path.Combine(_directory, "license.dat"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    private EntitlementManager Manager(HttpMessageHandler handler, Func<DateTimeOffset> clock, int offlineDays = 7) =>
        new(new LicensingClient("https://license-api.example", "fieldlink-configurator", "1.0.0", handler), _store, offlineDays, clock);

    private static FakeHandler Offline() => new(new HttpRequestException("Network down."));

    [Fact]
    public async Task ValidationInside24HoursUsesStoredStateAndForcedCheckStoresReplacementToken()
    {
        var now = Now;
        var handler = new FakeHandler(FakeHandler.Ok("first-token"), FakeHandler.Ok("replacement-token"));
        var manager = Manager(handler, () => now);
        Assert.True((await manager.ActivateAsync("af-key", "a@example.com")).CanUsePaidFeatures);

        now = Now.AddHours(23);
        Assert.Equal(EntitlementStatus.Active, (await manager.ValidateAsync()).Status);
        Assert.Single(handler.Requests);

        Assert.Equal(EntitlementStatus.Active, (await manager.ValidateAsync(true)).Status);
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal("replacement-token", _store.Load()?.ActivationToken);
        Assert.Equal(Now.AddHours(23), _store.Load()?.LastValidatedUtc);
    }

    [Theory]
    [InlineData(30, 10, 7 * 24, EntitlementStatus.OfflineGrace)]
    [InlineData(30, 10, 7 * 24 + 1, EntitlementStatus.ActionRequired)]
    [InlineData(-3, 7, 1, EntitlementStatus.ActionRequired)]
    public async Task OfflineGraceIsClampedToZeroToSevenDays(int serverGraceDays, int offlineDays, int hoursLater, EntitlementStatus expected)
    {
        _store.Save(new LicenseState("token", Now, serverGraceDays, "Product"));
        var result = await Manager(Offline(), () => Now.AddHours(hoursLater), offlineDays).ValidateAsync(true);
        Assert.Equal(expected, result.Status);
        Assert.NotNull(_store.Load());
    }

    [Theory]
    [InlineData(-1, null, EntitlementStatus.ActionRequired)]
    [InlineData(1, 30, EntitlementStatus.Expired)]
    public async Task ClockSetBackOrLocalExpiryGoesOnlineAndRefusesGrace(int hoursLater, int? expiresAfterMinutes, EntitlementStatus expected)
    {
        _store.Save(new LicenseState("token", Now, 7, "Product", expiresAfterMinutes is { } m ? Now.AddMinutes(m) : null));
        var handler = Offline();
        var result = await Manager(handler, () => Now.AddHours(hoursLater)).ValidateAsync();
        Assert.Single(handler.Requests);
        Assert.Equal(expected, result.Status);
        Assert.False(result.CanUsePaidFeatures);
        Assert.NotNull(_store.Load());
    }

    [Theory]
    [InlineData(401, "Unknown activation.", EntitlementStatus.ActionRequired, true)]
    [InlineData(403, "License expired.", EntitlementStatus.Expired, true)]
    [InlineData(500, "Database unavailable.", EntitlementStatus.ActionRequired, false)]
    [InlineData(null, null, EntitlementStatus.OfflineGrace, false)]
    public async Task OnlyUnauthorizedOrForbiddenClearsTheStore(int? status, string? message, EntitlementStatus expected, bool cleared)
    {
        _store.Save(new LicenseState("token", Now, 7, "Product"));
        var handler = status is { } code
            ? new FakeHandler(FakeHandler.Reply((HttpStatusCode)code, $"{{\"success\":false,\"message\":\"{message}\"}}"))
            : Offline();
        var result = await Manager(handler, () => Now.AddDays(1)).ValidateAsync(true);
        Assert.Equal(expected, result.Status);
        Assert.Equal(cleared, _store.Load() is null);
        Assert.Equal(cleared ? null : Now, result.LastValidatedUtc);
    }

    [Fact]
    public async Task FailedDeactivationKeepsLocalStateAndSuccessfulOneClearsIt()
    {
        _store.Save(new LicenseState("token", Now, 7, "Product"));
        await Assert.ThrowsAsync<LicenseApiException>(() => Manager(Offline(), () => Now).DeactivateAsync());
        Assert.Equal("token", _store.Load()?.ActivationToken);

        var handler = new FakeHandler(FakeHandler.Reply(HttpStatusCode.OK, "{\"success\":true,\"message\":\"Released.\"}"));
        Assert.Equal(EntitlementStatus.Deactivated, (await Manager(handler, () => Now).DeactivateAsync()).Status);
        Assert.Single(handler.Requests);
        Assert.Null(_store.Load());
    }

    [Fact]
    public void StoreRoundTripsStateWithNoPlainTokenInTheFile()
    {
        var state = new LicenseState("plain-token-value", Now, 5, "Product", Now.AddDays(14), true, 1, 2, 3);
        _store.Save(state);
        var text = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_directory, "license.dat")));
        Assert.DoesNotContain("plain-token-value", text);
        Assert.DoesNotContain("Product", text);
        Assert.Equal(state, _store.Load());
        _store.Clear();
        Assert.Null(_store.Load());
    }
}
