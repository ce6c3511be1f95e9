using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Describes the effective licence for a user: source, edition, status, features, and device and
/// repository update rights.
/// </summary>
public sealed record EffectiveEntitlement
{
    /// <summary>
    /// Persistent local BETA expiration. It applies only to the installation.
    /// </summary>
    public DateOnly? BetaValidThrough { get; init; }

    public required EntitlementAccessPath Source { get; init; }
    public required EntitlementEdition Edition { get; init; }
    public required EntitlementStatus Status { get; init; }

    /// <summary>
    /// Feature names match without regard to case; the default is an empty set.
    /// </summary>
    public IReadOnlySet<string> FeatureSet { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool LocalUseAllowed { get; init; }
    public bool PerpetualUse { get; init; }
    public bool RepositoryAccessEligible { get; init; }
    public RepositoryPortfolioClass RepositoryPortfolio { get; init; }
    public bool RepositoryUpdatesEntitled { get; init; }

    /// <summary>
    /// Null means the entitlement adds no repository expiration. Local BETA
    /// expiration is deliberately represented on <see cref="BetaValidThrough"/>.
    /// </summary>
    public DateTimeOffset? RepositoryUpdatesUntil { get; init; }

    /// <summary>
    /// DeviceBound and AllowMultipleDevices are independent flags, and the record itself does not
    /// check whether they agree.
    /// </summary>
    public bool DeviceBound { get; init; }
    public bool AllowMultipleDevices { get; init; }
    public string? SafeSubjectIdentity { get; init; }
    public string? EntitlementId { get; init; }
    public bool RepositoryProofAvailable { get; init; }
    public ushort OfflineEntitlementContainerVersion { get; init; }
    public string? EntitlementFamily { get; init; }
    public string? SafeDiagnosticState { get; init; }
}
