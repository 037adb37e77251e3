namespace TellaNex.Licensing;

/// <summary>
/// LastValidatedUtc and GracePeriodDays are kept together so the saved license can be judged
/// without a server call.
/// </summary>
public sealed record LicenseState(
    string ActivationToken,
    DateTimeOffset LastValidatedUtc,
    int GracePeriodDays,
    string? ProductName,
    DateTimeOffset? ExpiresAt = null,
    bool IsTrial = false,
    int TrialCardProgramsRemaining = -1,
    int TrialAddressChangesRemaining = -1,
    int TrialPointWritesRemaining = -1);
