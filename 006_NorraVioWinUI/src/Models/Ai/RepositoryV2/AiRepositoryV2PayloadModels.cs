/*
 * Immutable records and enums describe version-two AI repository data. A signed descriptor refers
 * to a payload by etag and digest. The payload manifests and bundles list channel snapshots, base
 * runtimes, components, model assets and compatibility rules. Delta indexes describe chunked
 * updates between sequences, and an install recommendation policy carries scoring weights. A
 * second group models backup and restore of managed targets, where each target's action yields its
 * write and remove flags and a merge plan can be enumerated as its target list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

public enum AiSnapshotState { Loading, Fallback, Validating, Valid, NoEligibleProfiles, SchemaUnsupported, TrustFailed, TransportFailed, DeltaUnavailable }
public enum AiFallbackReason { None, LkgValid, Baseline, SchemaUnsupported, TrustFailed, TransportFailed, IntegrityFailed }

/// <summary>
/// Starts in the Loading state with no fallback reason, and ErrorCode and SupportPayload stay null
/// unless an initializer sets them.
/// </summary>
public sealed record AiRepositoryBootstrapDiagnostics
{
    public AiSnapshotState SnapshotState { get; init; } = AiSnapshotState.Loading;
    public AiFallbackReason FallbackReason { get; init; } = AiFallbackReason.None;
    public string? ErrorCode { get; init; }
    public string? SupportPayload { get; init; }
}

public sealed record AiPublicKeyMetadata(string KeyId,string Algorithm,string PublicKeyBase64,DateTimeOffset NotBefore,DateTimeOffset NotAfter,string Status);
public sealed record AiPublicKeyHistory(IReadOnlyList<AiPublicKeyMetadata> Keys);
/// <summary>
/// Every string property defaults to an empty string, so a descriptor built without one holds ""
/// rather than null. Sequence and the timestamps keep their type defaults: 0 and
/// DateTimeOffset.MinValue.
/// </summary>
public sealed record AiSignedDescriptor
{
    public string SchemaVersion { get; init; } = "";
    public string Repository { get; init; } = "";
    public string Channel { get; init; } = "";
    public long Sequence { get; init; }
    public DateTimeOffset GeneratedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public string PayloadEtag { get; init; } = "";
    public string PayloadDigest { get; init; } = "";
    public string MinimumClient { get; init; } = "";
    public string MinimumSetupHelperProtocol { get; init; } = "";
    public string MinimumRepositorySchema { get; init; } = "";
    public string MaximumRepositorySchema { get; init; } = "";
    public string SigningKeyId { get; init; } = "";
    public string Signature { get; init; } = "";
}
/// <summary>
/// Pairs a file's expected size and digest with the delta operations listed for it.
/// </summary>
public sealed record AiPayloadFile(string Path,long ByteSize,string Digest,IReadOnlyList<AiDeltaOperation> DeltaOperations);
/// <summary>
/// One step of a chunked update: ChunkIndex numbers the chunk, and Offset and Length give its byte
/// range, with a digest for that step.
/// </summary>
public sealed record AiDeltaOperation(string Type,int ChunkIndex,long Offset,long Length,string Digest);
/// <summary>
/// Lists per-file deltas tagged with a baseline and a target sequence, plus a separate
/// IntegrityDigest string.
/// </summary>
public sealed record AiDeltaIndex(string SchemaVersion,long BaselineSequence,long TargetSequence,IReadOnlyList<AiPayloadFile> Files,string IntegrityDigest);
/// <summary>
/// Name and Summary are optional and default to null when omitted.
/// </summary>
public sealed record AiRepositoryInfo(string RepositoryId,string Visibility,string SupportUrl,string PrivacyUrl, string? Name=null,string? Summary=null);
public sealed record AiCatalogComponent(string ComponentId,string DisplayName,string ProjectUrl,string LicenseName,string LicenseUrl,string Notes);
/// <summary>
/// Groups repository info, key history, channel snapshots and the runtime, component, catalog,
/// model and rule lists under one sequence and generation time.
/// </summary>
public sealed record AiPayloadManifest(string SchemaVersion,long Sequence,DateTimeOffset GeneratedAt,AiRepositoryInfo Repository,AiPublicKeyHistory KeyHistory,IReadOnlyList<AiChannelSnapshotV2> Channels,IReadOnlyList<AiBaseRuntime> BaseRuntimes,IReadOnlyList<AiBaseRuntimeSet> BaseRuntimeSets,IReadOnlyList<AiComponent> Components,IReadOnlyList<AiCatalogComponent> Catalog,IReadOnlyList<AiModelAsset> ModelAssets,IReadOnlyList<AiHardwareCompatibilityRule> HardwareRules,IReadOnlyList<AiCompatibilityRule> CompatibilityRules);
/// <summary>
/// Bundles a manifest with execution profiles, artifact releases and the recommendation policy as
/// separate members.
/// </summary>
public sealed record AiPayloadBundle(AiPayloadManifest Manifest,IReadOnlyList<AiExecutionProfile> ExecutionProfiles,IReadOnlyList<AiArtifactRelease> ArtifactReleases,AiInstallRecommendationPolicy InstallRecommendationPolicy);


/// <summary>
/// Eleven decimal weights, one per named scoring factor. No range or sum is enforced here.
/// </summary>
public sealed record AiRecommendationWeights(decimal Quality,decimal Throughput,decimal MemoryEfficiency,decimal LoadCost,decimal Context,decimal HardwareHeadroom,decimal ExistingComponentReuse,decimal IncrementalDownloadCost,decimal IncrementalDiskCost,decimal RoleCoverage,decimal RedundancyPenalty);
/// <summary>
/// A per-profile score change, tagged with a reason code.
/// </summary>
public sealed record AiProfileAdjustment(AiExecutionProfileIdentity Profile,decimal ScoreAdjustment,string ReasonCode);

public sealed record AiInstallRecommendationPolicy(
 string PolicyId,
 string PolicyVersion,
 IReadOnlyList<AiRecommendationGroup> Groups,
 AiRecommendationWeights Weights,
 IReadOnlyList<AiProfileAdjustment> ProfileAdjustments);

/// <summary>
/// Lifecycle defaults to null! when omitted, so the value can be null despite its non-nullable
/// type.
/// </summary>
public sealed record AiBaseRuntime(string BaseRuntimeId,string SchemaVersion,string RuntimeEngine,string RuntimeVersion,string Platform,string Architecture,string FileName,long ByteSize,string Digest,string SignatureScope,string VersionSignature,string InstallationApi,string ReleaseIntegrity,DateTimeOffset NotBefore,DateTimeOffset NotAfter,IReadOnlyList<AiDeltaOperation> DeltaOperations, AiLifecycle Lifecycle=null!);
/// <summary>
/// Components holds identifier strings, and Lifecycle defaults to null! when omitted.
/// </summary>
public sealed record AiBaseRuntimeSet(string BaseRuntimeSetId,string Role,IReadOnlyList<string> Components,string SignatureScope,string Signature,string ReleaseIntegrity, AiLifecycle Lifecycle=null!);
/// <summary>
/// Dependencies may be null. Lifecycle defaults to null! and CatalogComponentId to "" when omitted.
/// </summary>
public sealed record AiComponent(string ComponentId,string SchemaVersion,string Kind,string Version,string Platform,string Architecture,string FileName,long ByteSize,string Digest,string PayloadDigest,long PayloadSize,IReadOnlyList<string>? Dependencies,IReadOnlyList<AiDeltaOperation> DeltaOperations, AiLifecycle Lifecycle=null!, string CatalogComponentId="");
public sealed record AiModelAsset(string Id,string Name,decimal SizeGb,AiLifecycle Lifecycle);
/// <summary>
/// Thresholds are whole gigabytes for RAM and free storage, and Compatible and Message give the
/// outcome for the subject.
/// </summary>
public sealed record AiHardwareCompatibilityRule(string Id,string Subject,string SubjectId,int MinimumRamGb,int MinimumFreeStorageGb,bool Compatible,string Message);
/// <summary>
/// A rule of a given Kind from SourceId to TargetId, with Allowed as its verdict.
/// </summary>
public sealed record AiCompatibilityRule(string Id,string Kind,string SourceId,string TargetId,bool Allowed,string Message);

public sealed record AiRepositoryCredentialOptions(string? RepositoryLocator);
/// <summary>
/// As a value type, default(AiRepositoryAccessResult) has IsSuccess false and a null Message
/// despite its non-nullable declaration.
/// </summary>
public readonly record struct AiRepositoryAccessResult(
    bool IsSuccess,
    string? ErrorCode,
    string? ExceptionType,
    string Message)
{
    /// <summary>
    /// The one canned outcome: success with no error code or exception type and the message
    /// "Success".
    /// </summary>
    public static AiRepositoryAccessResult Success() => new(true, null, null, "Success");
}
/// <summary>
/// ScopeDirectory is nullable alongside the error fields.
/// </summary>
public sealed record AiRuntimeSwitchRehearsalResult(
    bool IsSuccess,
    string? ScopeDirectory,
    string? ErrorCode,
    string? ExceptionType,
    string Message);
public enum AiBackupTargetOwnership { BackupOwned, RestoreOwned }
public enum AiBackupTransactionState { Staging, ManifestStaged, Promoted, Cleaned, Failed }
public enum AiBackupTargetKind { ExistingFile, MissingFile, ExistingDirectory, MissingDirectory, Config, RuntimeVersion, ExternalHealth }
public enum AiBackupTargetAction { Unchanged, Add, Replace, Remove }
public enum AiExternalRuntimeHealthClassification { LoopbackHealthy, NoHealthyManagedRuntime }

/// <summary>
/// Describes one file, directory, config or health target with its backup location, evidence
/// digests and runtime details, and the action chosen for it.
/// </summary>
public sealed record AiBackupManagedTarget(
    AiBackupTargetOwnership Ownership,
    AiBackupTargetKind Kind,
    string ScopeId,
    string AbsolutePath,
    string RelativePath,
    string? BackupFileName,
    long? ByteSize,
    string? Digest,
    bool NonEmpty,
    string? ManifestDigest,
    string? ConfigFingerprint,
    string? Engine,
    string? Version,
    string Platform,
    string Architecture,
    DateTimeOffset? GeneratedAt,
    AiBackupTargetAction Action,
    string ReasonCode
)
{
    /// <summary>
    /// True only for Add and Replace. Unchanged and Remove write nothing.
    /// </summary>
    public bool ShouldWrite => Action is AiBackupTargetAction.Add or AiBackupTargetAction.Replace;
    /// <summary>
    /// True for every action except Unchanged, so Add and Replace report true here as well as
    /// Remove.
    /// </summary>
    public bool ShouldRemove => Action is AiBackupTargetAction.Add or AiBackupTargetAction.Replace or AiBackupTargetAction.Remove;
    public string Path => AbsolutePath;
    public string RelativeBackupPath => RelativePath;
    /// <summary>
    /// Takes the last segment of RelativePath, so "runtime/bin/app.dll" gives "app.dll".
    /// </summary>
    public string PayloadFileName => System.IO.Path.GetFileName(RelativePath);
    /// <summary>
    /// Prefers ManifestDigest, then Digest, else "". With ManifestDigest null and Digest "abc", the
    /// result is "abc".
    /// </summary>
    public string SavedDigest => ManifestDigest ?? Digest ?? "";
    /// <summary>
    /// Uses Digest alone and ignores ManifestDigest, so it can differ from SavedDigest.
    /// </summary>
    public string EvidenceDigest => Digest ?? "";
}

/// <summary>
/// Carries the targets together with the external health classification and a readiness flag and
/// reason.
/// </summary>
public sealed record AiBackupMergePlan(
    IReadOnlyList<AiBackupManagedTarget> Targets,
    AiExternalRuntimeHealthClassification ExternalHealth,
    bool ReadyForFutureWrites,
    string ReasonCode
) : System.Collections.Generic.IEnumerable<AiBackupManagedTarget>
{
    /// <summary>
    /// Both enumerators forward to Targets, so foreach or LINQ over the plan visits the targets in
    /// list order.
    /// </summary>
    System.Collections.Generic.IEnumerator<AiBackupManagedTarget> System.Collections.Generic.IEnumerable<AiBackupManagedTarget>.GetEnumerator() => Targets.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Targets.GetEnumerator();
}

/// <summary>
/// Ties a selected channel to its repository and to two SHA-256 strings, one for the trust anchor
/// and one for the signed descriptor.
/// </summary>
public sealed record AiRepositoryChannelSelection(
    Guid ChannelId,
    string RepositoryId,
    AiRepositoryChannel Channel,
    string TrustAnchorSha256,
    string SignedDescriptorSha256);

/// <summary>
/// Only the installation id and root are required. The backup group, engine and version default to
/// null.
/// </summary>
public sealed record AiPreparedManagedBackend(
    Guid InstallationId,
    string InstallationRoot,
    Guid? BackupGroupId = null,
    string? Engine = null,
    string? Version = null);

/// <summary>
/// Unlike AiPreparedManagedBackend, every member is required and non-nullable, and
/// ManagedBackendVersion is added.
/// </summary>
public sealed record AiManagedBackendContext(
    Guid InstallationId,
    string InstallationRoot,
    Guid BackupGroupId,
    string Engine,
    string Version,
    string ManagedBackendVersion);

/// <summary>
/// VerifiedLicenseDirectory may be null.
/// </summary>
public sealed record AiComponentAssembly(
    AiManagedBackendContext Context,
    AiCatalogComponent Component,
    string PayloadPath,
    string? VerifiedLicenseDirectory);

public sealed record AiArtifactReadinessReport(
    bool IsReady,
    string? ErrorCode,
    string Message);

/// <summary>
/// Profile ids are split into active, deprecated and retired lists, and two dictionaries map string
/// keys to display names and translation keys.
/// </summary>
public sealed record AiGeneratedSupportRecord(
    string RepositoryId,
    string? ReleaseId,
    IReadOnlyList<string> ActiveProfileIds,
    IReadOnlyList<string> DeprecatedProfileIds,
    IReadOnlyList<string> RetiredProfileIds,
    IReadOnlyDictionary<string, string> ProfileDisplayNames,
    IReadOnlyDictionary<string, string> ReasonTranslationKeys);
/// <summary>
/// A channel's releases, profiles and recommendation policy, stamped with a snapshot revision,
/// generation time and lifecycle.
/// </summary>
public sealed record AiChannelSnapshotV2(
    string RepositoryId,
    AiRepositoryChannel Channel,
    long SnapshotRevision,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<AiArtifactRelease> ArtifactReleases,
    IReadOnlyList<AiExecutionProfile> ExecutionProfiles,
    AiInstallRecommendationPolicy InstallRecommendationPolicy,
    AiLifecycle Lifecycle);
/// <summary>
/// Compared with AiPayloadManifest, it adds DescriptorDigest and ExpiresAt and has no GeneratedAt.
/// </summary>
public sealed record AiAuthenticatedPayloadManifest(string SchemaVersion,string DescriptorDigest,long Sequence,DateTimeOffset ExpiresAt,AiRepositoryInfo Repository,AiPublicKeyHistory KeyHistory,IReadOnlyList<AiChannelSnapshotV2> ChannelSnapshots,IReadOnlyList<AiBaseRuntime> BaseRuntimes,IReadOnlyList<AiBaseRuntimeSet> BaseRuntimeSets,IReadOnlyList<AiComponent> Components,IReadOnlyList<AiCatalogComponent> Catalog,IReadOnlyList<AiModelAsset> ModelAssets,IReadOnlyList<AiHardwareCompatibilityRule> HardwareRules,IReadOnlyList<AiCompatibilityRule> CompatibilityRules);
/// <summary>
/// Holds the manifest plus its own top-level lists of the same categories. Nothing here ties those
/// lists to the manifest's.
/// </summary>
public sealed record AiAuthenticatedBaselinePayload(AiAuthenticatedPayloadManifest Manifest,IReadOnlyList<AiChannelSnapshotV2> ChannelSnapshots,IReadOnlyList<AiBaseRuntime> BaseRuntimes,IReadOnlyList<AiBaseRuntimeSet> BaseRuntimeSets,IReadOnlyList<AiComponent> Components,IReadOnlyList<AiCatalogComponent> Catalog,IReadOnlyList<AiModelAsset> ModelAssets,IReadOnlyList<AiHardwareCompatibilityRule> HardwareRules,IReadOnlyList<AiCompatibilityRule> CompatibilityRules);
