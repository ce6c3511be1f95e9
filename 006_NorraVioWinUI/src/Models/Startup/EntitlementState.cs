/*
 * Defines entitlement edition, access path, status and repository portfolio class as separate
 * enums, each numbered from zero in declaration order.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum EntitlementEdition
{
    Free,
    Trial,
    Beta,
    Professional,
    LocalPro,
    Cloud,
    Developer,
    Institutional,
}

public enum EntitlementAccessPath
{
    Free,
    ProOffline,
    ProOnline,
    Beta,
    Developer,
    Institutional,
    Unknown,
    /// <summary>
    /// PublicBeta is 7, after Unknown at 6, and is a different value from Beta at 3.
    /// </summary>
    PublicBeta,
}

public enum EntitlementStatus
{
    Active,
    ActiveOfflineGrace,
    NeedsRefresh,
    Expired,
    Revoked,
    Transferred,
    DeviceLimitReached,
    ServerUnavailable,
    Invalid,
    Missing,
    Verifying,
    Inactive,
    Forbidden,
    DeviceNotRegisteredOrRevoked,
    AuthenticationExpired,
    InternalValidation,
    LastSuccessfulSnapshot,
    Beta,
    Trial,
    NotRequired,
    Authorized,
}

public enum RepositoryPortfolioClass
{
    None,
    Free,
    Pro,
    Beta,
    Developer,
    Institutional,
}
