/*
 * Positional records carry a validated AI repository catalog: the catalog nests one metadata
 * record for the stable snapshot and one for the beta snapshot, plus artifact releases and
 * execution profiles keyed by identity. It also holds a validation record, so consumers can read
 * both the data and how it was checked.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>
/// Concrete channel-aware metadata for repository V2 consumption.
/// </summary>
public sealed record AiRepositorySnapshotMetadata(
    AiRepositoryChannel Channel,
    long SnapshotRevision,
    string Sha256,
    long SizeBytes,
    DateTimeOffset GeneratedAt);

/// <summary>
/// Immutable validated internal catalog used by selection/execution/install planning.
/// </summary>
public sealed record NormalizedAiCatalog(
    string RepositoryId,
    long CatalogRevision,
    string CatalogHash,
    DateTimeOffset GeneratedAt,
    AiRepositoryMode Mode,
    AiRepositorySnapshotMetadata StableSnapshot,
    AiRepositorySnapshotMetadata BetaSnapshot,
    IReadOnlyDictionary<AiArtifactReleaseIdentity, AiArtifactRelease> ArtifactReleases,
    IReadOnlyDictionary<AiExecutionProfileIdentity, AiExecutionProfile> ExecutionProfiles,
    AiLifecycle Lifecycle,
    AiInstallRecommendationPolicy InstallRecommendationPolicy,
    AiRepositorySourceValidationMetadata SourceValidation);

/// <summary>
/// Separate flags record schema and signature checks for the catalog and its snapshots, plus the
/// semantic check, along with the signing key identifier and validation time. FromLastKnownGood and
/// IsStale mark data that may not reflect the latest source.
/// </summary>
public sealed record AiRepositorySourceValidationMetadata(
    bool CatalogSchemaValid,
    bool CatalogSignatureValid,
    bool SnapshotSchemasValid,
    bool SnapshotSignaturesValid,
    bool SemanticValidationPassed,
    string SigningKeyId,
    DateTimeOffset ValidatedAtUtc,
    bool FromLastKnownGood,
    bool IsStale);
