namespace TellaNex.Licensing;

/// <summary>
/// Only Active and OfflineGrace allow paid features; every other status keeps the tools locked.
/// </summary>
public enum EntitlementStatus
{
    ActivationRequired,
    Active,
    OfflineGrace,
    ActionRequired,
    Expired,
    Deactivated,
    Error,
}
