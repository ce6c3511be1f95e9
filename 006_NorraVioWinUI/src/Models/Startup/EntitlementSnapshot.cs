/*
 * Holds one immutable view of an entitlement: provider, edition, status, feature set, device
 * binding, validity and refresh timestamps, repository access and signature outcome. Values are
 * set only through init accessors, so a changed snapshot is a new copy made with a
 * with-expression. HasFeature checks a feature against FeatureSet, and AllowsNormalLocalUse
 * derives usability from status, edition and provider. The Free factory builds a ready-made Active
 * free-edition snapshot.
 */
using System.Text.Json.Serialization;
using NorraVio.Security.Entitlements;

namespace NorraVio.WinUI.Models.Startup;

public sealed record EntitlementSnapshot
{
    public DateOnly? BetaValidThrough { get; init; }
    public required string Provider { get; init; }
    public string? EntitlementFamily { get; init; }
    public string? CampaignOrProgramId { get; init; }
    public string? IssuerKeyFingerprint { get; init; }
    public bool AllowMultipleDevices { get; init; }
    /// <summary>
    /// Compared case-sensitively (Ordinal), unlike the other two string sets, which ignore case;
    /// each starts as an empty set when the initialiser leaves it unset.
    /// </summary>
    public IReadOnlySet<string> ActiveSubjectModules { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> PrerequisiteBaseEntitlements { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public EntitlementEdition Edition { get; init; }
    public EntitlementStatus Status { get; init; }
    public IReadOnlySet<string> FeatureSet { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string? DeviceBinding { get; init; }
    public DateTimeOffset? IssuedAt { get; init; }
    public DateTimeOffset? ValidFrom { get; init; }
    public DateTimeOffset? ValidUntil { get; init; }
    public DateTimeOffset? OfflineGraceUntil { get; init; }
    public DateTimeOffset? LastSuccessfulRefresh { get; init; }
    public DateTimeOffset? NextRefreshAfter { get; init; }
    public bool PerpetualUse { get; init; }
    public DateTimeOffset? RepositoryUpdatesUntil { get; init; }
    public RepositoryPortfolioClass RepositoryPortfolio { get; init; }
    public string? SafeSubjectIdentity { get; init; }
    public string? EntitlementId { get; init; }
    /// <summary>
    /// Defaults to 1 when the initialiser leaves it unset.
    /// </summary>
    public ushort OfflineEntitlementContainerVersion { get; init; } = 1;
    public bool RepositoryProofAvailable { get; init; }
    public bool IsSignatureValid { get; init; }
    public string? SafeFailureCategory { get; init; }

    /// <summary>
    /// Excluded from JSON because it is derived from Status, Edition and Provider. Active or
    /// ActiveOfflineGrace always allows use; a Free edition also allows it, except when Provider is
    /// exactly "PublicBeta", compared case-sensitively.
    /// </summary>
    [JsonIgnore]
    public bool AllowsNormalLocalUse =>
        Status is EntitlementStatus.Active or EntitlementStatus.ActiveOfflineGrace ||
        (Edition == EntitlementEdition.Free && Provider != "PublicBeta");

    /// <summary>
    /// A "*" entry grants every feature; otherwise this is exact membership under the set's own
    /// comparer, so with Free() HasFeature("ai.local.manual") is true.
    /// </summary>
    public bool HasFeature(string feature) =>
        FeatureSet.Contains("*") ||
        FeatureSet.Contains(feature);

    /// <summary>
    /// Status is Active, so AllowsNormalLocalUse is true even when provider is "PublicBeta"; each
    /// call builds a new feature set.
    /// </summary>
    public static EntitlementSnapshot Free(string provider = "Free") => new()
    {
        Provider = provider,
        Edition = EntitlementEdition.Free,
        Status = EntitlementStatus.Active,
        FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TeachingData.Local",
            "TeachingData.Export",
            "StudentVault.Export",
            "Ai.Local.Manual"
        },
        IsSignatureValid = true,
        PerpetualUse = true,
        RepositoryPortfolio = RepositoryPortfolioClass.Free
    };
}
