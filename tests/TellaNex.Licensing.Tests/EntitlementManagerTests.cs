/*
 * Tests that drive EntitlementManager with a fixed clock, a file-backed store in a per-test
 * folder, and a FakeHandler that either throws a network error or sends a set status and JSON
 * body. They cover how far offline grace reaches, when validation must go online, which server
 * replies erase the stored license, and what deactivation clears. Request counts and the stored
 * state show the side effects.
 */
using System.Net;

namespace TellaNex.Licensing.Tests;

public sealed class EntitlementManagerTests : IDisposable
{
    /// <summary>
    /// A fixed instant lets each test place its clock relative to the last validation it saves.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 8, 13, 12, 0, 0, TimeSpan.Zero);
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "licensing-tests-" + Guid.NewGuid().ToString("N"));
    private readonly WindowsLicenseStateStore _store;

    public EntitlementManagerTests() => _store = new("fieldlink-configurator", Path.Combine(_directory, "license.dat"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    /// <summary>
    /// offlineDays, 7 unless given, is the local limit on grace. The clock delegate supplies the
    /// current time.
    /// </summary>
    private EntitlementManager Manager(HttpMessageHandler handler, Func<DateTimeOffset> clock, int offlineDays = 7) =>
        new(new LicensingClient("https://license-api.example", "fieldlink-configurator", "1.0.0", handler), _store, offlineDays, clock);

    /// <summary>
    /// Every request throws HttpRequestException, as when the network is down.
    /// </summary>
    private static FakeHandler Offline() => new(new HttpRequestException("Network down."));

    /// <summary>
    /// Grace is clamped to 0 to 7 days. With 30 server days and 10 local days, exactly 7 × 24 hours
    /// is still grace and one hour more is not. A negative server value becomes 0, and no time
    /// elapsed still counts as grace.
    /// </summary>
    [Theory]
    [InlineData(30, 10, 7 * 24, EntitlementStatus.OfflineGrace)]
    [InlineData(30, 10, 7 * 24 + 1, EntitlementStatus.ActionRequired)]
    [InlineData(-3, 7, 0, EntitlementStatus.OfflineGrace)]
    public async Task OfflineGraceIsClampedToZeroToSevenDays(int serverGraceDays, int offlineDays, int hoursLater, EntitlementStatus expected)
    {
        _store.Save(new LicenseState("token", Now, serverGraceDays, "Product"));
        var result = await Manager(Offline(), () => Now.AddHours(hoursLater), offlineDays).ValidateAsync(true);
        Assert.Equal(expected, result.Status);
        // A network failure never clears the stored state.
        Assert.NotNull(_store.Load());
    }

    [Theory]
    [InlineData(-1, null, EntitlementStatus.ActionRequired)]
    [InlineData(1, 30, EntitlementStatus.Expired)]
    public async Task ClockSetBackOrLocalExpiryGoesOnlineAndRefusesGrace(int hoursLater, int? expiresAfterMinutes, EntitlementStatus expected)
    {
        // The first case sets the clock an hour before the last validation. The second stores an
        // expiry 30 minutes after it, with an hour gone. Both force one online request, and with
        // the network down no grace is granted.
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
    public async Task OnlyUnauthorizedOrForbiddenClearsTheStore(int status, string message, EntitlementStatus expected, bool cleared)
    {
        _store.Save(new LicenseState("token", Now, 7, "Product"));
        var handler = new FakeHandler(FakeHandler.Reply((HttpStatusCode)status, $"{{\"success\":false,\"message\":\"{message}\"}}"));
        var result = await Manager(handler, () => Now.AddDays(1)).ValidateAsync(true);
        Assert.Equal(expected, result.Status);
        // 401 and 403 erase the stored state. 500 keeps it, and LastValidatedUtc stays at the
        // saved time.
        Assert.Equal(cleared, _store.Load() is null);
        Assert.Equal(cleared ? null : Now, result.LastValidatedUtc);
    }

    [Fact]
    public async Task SuccessfulDeactivationClearsLocalState()
    {
        _store.Save(new LicenseState("token", Now, 7, "Product"));
        // A successful reply to the single deactivation request empties the store.
        var handler = new FakeHandler(FakeHandler.Reply(HttpStatusCode.OK, "{\"success\":true,\"message\":\"Released.\"}"));
        Assert.Equal(EntitlementStatus.Deactivated, (await Manager(handler, () => Now).DeactivateAsync()).Status);
        Assert.Single(handler.Requests);
        Assert.Null(_store.Load());
    }
}
