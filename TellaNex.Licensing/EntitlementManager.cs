/*
 * Turns licensing server replies and a locally stored LicenseState into an EntitlementResult that
 * says whether paid features may be used. ActivateAsync saves the server's token and fields.
 * ValidateAsync loads that state and skips the network while the last check is under 24 hours old;
 * otherwise it calls CheckAsync and rewrites the state. On transport failures it falls back to the
 * cached state with a capped offline grace. The store is shared state: 401/403 replies and
 * DeactivateAsync clear it, so the next validation reports ActivationRequired.
 */
namespace TellaNex.Licensing;

/// <summary>
/// The trial counters default to -1, which is what results built without trial data carry, such as
/// ActivationRequired or Deactivated.
/// </summary>
public sealed record EntitlementResult(
    EntitlementStatus Status,
    string Message,
    DateTimeOffset? LastValidatedUtc = null,
    DateTimeOffset? OfflineUntilUtc = null,
    string? ProductName = null,
    DateTimeOffset? ExpiresAt = null,
    bool IsTrial = false,
    int TrialCardProgramsRemaining = -1,
    int TrialAddressChangesRemaining = -1,
    int TrialPointWritesRemaining = -1)
{
    /// <summary>
    /// Only Active and OfflineGrace allow paid features; Expired, ActionRequired,
    /// ActivationRequired and Deactivated do not.
    /// </summary>
    public bool CanUsePaidFeatures => Status is EntitlementStatus.Active or EntitlementStatus.OfflineGrace;
}
public sealed class EntitlementManager
{
    /// <summary>
    /// A stored validation younger than this is trusted without a server call.
    /// </summary>
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromHours(24);
    private readonly LicensingClient _client;
    private readonly WindowsLicenseStateStore _store;
    private readonly int _maximumOfflineDays;
    private readonly Func<DateTimeOffset> _utcNow;

    public EntitlementManager(
        LicensingClient client,
        WindowsLicenseStateStore store,
        int maximumOfflineDays = 7,
        Func<DateTimeOffset>? nowProvider = null)
    {
        _client = client;
        _store = store;
        // The caller can only shorten the offline window: 30 becomes 7, and -3 becomes 0.
        _maximumOfflineDays = Math.Clamp(maximumOfflineDays, 0, 7);
        _utcNow = nowProvider ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<EntitlementResult> ActivateAsync(string key, string email, CancellationToken token = default)
    {
        var result = await _client.ActivateAsync(key, email, token).ConfigureAwait(false);
        // Saving a state with no token would leave ValidateAsync nothing to check, so activation
        // fails instead of storing it.
        if (string.IsNullOrWhiteSpace(result.ActivationToken))
        {
            throw new LicenseApiException("Activation succeeded without an activation token.", false);
        }

        // The save time becomes LastValidatedUtc, so a ValidateAsync within 24 hours returns
        // Active from the cache.
        var now = _utcNow();
        _store.Save(
            new LicenseState(
                result.ActivationToken,
                now,
                result.GracePeriodDays,
                ProductName: result.ProductName,
                ExpiresAt: result.ExpiresAt,
                IsTrial: result.IsTrial,
                TrialCardProgramsRemaining: result.TrialCardProgramsRemaining,
                TrialAddressChangesRemaining: result.TrialAddressChangesRemaining,
                TrialPointWritesRemaining: result.TrialPointWritesRemaining));

        return FromApiResult(result, now);
    }
    public Task<EntitlementResult> ValidateAsync(CancellationToken token = default)
        => ValidateAsync(false, token);

    /// <summary>
    /// Validates the current activation. Unauthorized or forbidden responses
    /// clear stored credentials; transient network/server failures never do.
    /// </summary>
    public async Task<EntitlementResult> ValidateAsync(
        bool force,
        CancellationToken token = default)
    {
        var state = _store.Load();
        if (state is null || string.IsNullOrWhiteSpace(state.ActivationToken))
        {
            return new EntitlementResult(
                EntitlementStatus.ActivationRequired,
                "Activate a license to continue.");
        }

        var now = _utcNow();
        // A stored time later than now means the clock moved back, so the cache is not trusted and
        // the server is asked.
        var futureTimestamp = now < state.LastValidatedUtc;
        var locallyExpired = state.ExpiresAt is { } localExpiry && now >= localExpiry;
        // Example: validated at 10:00, now 09:00 the next day, so 23 hours have passed; not forced
        // and not expired, so Active is returned with no network call.
        if (!force && !futureTimestamp && !locallyExpired && now - state.LastValidatedUtc < ValidationInterval)
        {
            return FromState(state, EntitlementStatus.Active, "License is active.");
        }

        try
        {
            var result = await _client.CheckAsync(state.ActivationToken, token).ConfigureAwait(false);
            // The server may issue a new token; a blank one keeps the stored token.
            var replacementToken = string.IsNullOrWhiteSpace(result.ActivationToken)
                ? state.ActivationToken
                : result.ActivationToken;
            // The clock is read again after the await so the saved time reflects when the reply
            // arrived.
            now = _utcNow();
            _store.Save(
                state with
                {
                    ActivationToken = replacementToken,
                    LastValidatedUtc = now,
                    GracePeriodDays = result.GracePeriodDays,
                    ProductName = result.ProductName,
                    ExpiresAt = result.ExpiresAt,
                    IsTrial = result.IsTrial,
                    TrialCardProgramsRemaining = result.TrialCardProgramsRemaining,
                    TrialAddressChangesRemaining = result.TrialAddressChangesRemaining,
                    TrialPointWritesRemaining = result.TrialPointWritesRemaining,
                });
            return FromApiResult(result, now);
        }
        catch (LicenseApiException exception) when (exception.IsTransportFailure)
        {
            // Preserve cached state for temporary connectivity or server outages.
            now = _utcNow();
            // While offline, a clock behind the last validation gives no grace at all.
            if (now < state.LastValidatedUtc)
            {
                return FromState(
                    state,
                    EntitlementStatus.ActionRequired,
                    "The system clock changed. Connect to validate the license.");
            }
            if (state.ExpiresAt is { } expiresAt && now >= expiresAt)
            {
                return FromState(
                    state,
                    EntitlementStatus.Expired,
                    "The license has expired. Connect to renew or contact support.");
            }

            // Example: GracePeriodDays 14 with the maximum at 7 gives 7 days; -2 gives 0, making
            // offlineUntil equal LastValidatedUtc.
            var grace = Math.Min(Math.Max(0, state.GracePeriodDays), _maximumOfflineDays);
            var offlineUntil = state.LastValidatedUtc.AddDays(grace);
            // The boundary is inclusive: at exactly offlineUntil, grace still applies.
            return now <= offlineUntil
                ? FromState(
                    state,
                    EntitlementStatus.OfflineGrace,
                    "Offline license grace is active.",
                    offlineUntil)
                : FromState(
                    state,
                    EntitlementStatus.ActionRequired,
                    "Connect to validate the license.",
                    offlineUntil);
        }
        catch (LicenseApiException exception)
        {
            // 401 and 403 drop the stored credentials, and the result then carries no
            // LastValidatedUtc. Expired is reported only when the message mentions expiry; every
            // other non-transport error reports ActionRequired and keeps the stored state.
            var exactExpiredLicense = exception.StatusCode is 401 or 403;
            if (exactExpiredLicense)
            {
                _store.Clear();
            }
            return new EntitlementResult(
                exactExpiredLicense && exception.Message.Contains("expir", StringComparison.OrdinalIgnoreCase)
                    ? EntitlementStatus.Expired
                    : EntitlementStatus.ActionRequired,
                exception.Message,
                exactExpiredLicense ? null : state.LastValidatedUtc,
                ProductName: state.ProductName,
                ExpiresAt: state.ExpiresAt);
        }
    }

    public async Task<EntitlementResult> DeactivateAsync(CancellationToken token = default)
    {
        var state = _store.Load();
        // Only a missing state short-circuits; a stored state is always sent to the server first.
        if (state is null)
        {
            return new EntitlementResult(EntitlementStatus.Deactivated, "This device is already deactivated.");
        }

        // Clear runs after the server call returns, so if DeactivateAsync throws, the local state
        // is kept.
        await _client.DeactivateAsync(state.ActivationToken, token).ConfigureAwait(false);
        _store.Clear();
        return new EntitlementResult(EntitlementStatus.Deactivated, "License deactivated on this device.");
    }

    /// <summary>
    /// Server replies always map to Active with OfflineUntil left null.
    /// </summary>
    private static EntitlementResult FromApiResult(
        LicenseApiResult result,
        DateTimeOffset validatedUtc) => new(
            EntitlementStatus.Active,
            result.Message,
            validatedUtc,
            ProductName: result.ProductName,
            ExpiresAt: result.ExpiresAt,
            IsTrial: result.IsTrial,
            TrialCardProgramsRemaining: result.TrialCardProgramsRemaining,
            TrialAddressChangesRemaining: result.TrialAddressChangesRemaining,
            TrialPointWritesRemaining: result.TrialPointWritesRemaining);

    /// <summary>
    /// Copies the cached fields so offline and cached results show the same product, expiry and
    /// trial counters as the last successful check.
    /// </summary>
    private static EntitlementResult FromState(
        LicenseState state,
        EntitlementStatus status,
        string message,
        DateTimeOffset? offlineUntil = null) => new(
            status,
            message,
            state.LastValidatedUtc,
            offlineUntil,
            state.ProductName,
            state.ExpiresAt,
            state.IsTrial,
            state.TrialCardProgramsRemaining,
            state.TrialAddressChangesRemaining,
            state.TrialPointWritesRemaining);
}
