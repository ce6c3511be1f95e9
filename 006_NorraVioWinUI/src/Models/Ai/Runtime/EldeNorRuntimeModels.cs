/*
 * Data-only types for local AI modules, downloadable assets and runtimes. They cover catalog and
 * manifest entries, per-asset local state, install plans with progress and results, hardware and
 * GPU summaries, verification and download records, and workload and pipeline status. No class has
 * methods. The only logic is default initializers and a few alias properties that read and write
 * another property's storage. Manifest, asset-state and install types use init-only setters, so
 * their values are fixed once the object initializer finishes; the summary and record types stay
 * mutable.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai.Runtime;

/// <summary>
/// Mutable catalog row for one module kind. Two of its properties are second names over the same
/// stored values, so a write through either name is seen through both.
/// </summary>
public sealed class AiModuleCatalogEntry
{
    public AiModuleKind Kind { get; set; }
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Has no storage of its own: reading returns Description and writing overwrites it, so setting
    /// ShortPurpose to "x" and then reading Description yields "x".
    /// </summary>
    public string ShortPurpose
    {
        get => Description;
        set => Description = value;
    }
    public string ExpectedRelativeFolder { get; set; } = "";
    public string RecommendedHardwareSummary { get; set; } = "";
    public string EstimatedDownloadSizeText { get; set; } = "";
    public bool IsImplementedInThisVersion { get; set; }
    /// <summary>
    /// Alias of IsImplementedInThisVersion with no separate field, so the two can never disagree.
    /// </summary>
    public bool IsAvailableInThisVersion { get => IsImplementedInThisVersion; set => IsImplementedInThisVersion = value; }
    /// <summary>
    /// Independent of the implemented flag, so an entry can report itself as available while
    /// reporting downloads as unavailable.
    /// </summary>
    public bool DownloadsAvailableInThisVersion { get; set; }
}

/// <summary>
/// Immutable description of one asset. Unless the initializer overrides them, the scalar defaults
/// describe a single-file x64 Windows package with an unknown backend at manifest version 1.
/// </summary>
public sealed class AiAssetManifestEntry
{
    public int ManifestVersion { get; init; } = 1;
    public string AssetId { get; init; } = "";
    /// <summary>
    /// Nullable, so an entry can carry only the string AssetId without any StandardAiAssetId value.
    /// </summary>
    public StandardAiAssetId? StandardAssetId { get; init; }
    public AiModuleKind ModuleKind { get; init; }
    public AiAssetKind AssetKind { get; init; }
    public string DisplayName { get; init; } = "";
    public string RecommendedRelativeFolder { get; init; } = "";
    public string FileNamePattern { get; init; } = "";
    public string Description { get; init; } = "";
    public string RecommendedUse { get; init; } = "";
    public string HardwareGuidance { get; init; } = "";
    public string LicenseSummary { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string DownloadPackageId { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string Sha256 { get; init; } = "";
    /// <summary>
    /// Null means the size is not known; 0 is a distinct, known size.
    /// </summary>
    public long? ApproximateSizeBytes { get; init; }
    public string TargetRelativePath { get; init; } = "";
    public string OperatingSystem { get; init; } = "Windows";
    public string Architecture { get; init; } = "x64";
    public string Backend { get; init; } = "Unknown";
    public string Version { get; init; } = "";
    public string PackageFormat { get; init; } = "SingleFile";
    /// <summary>
    /// Starts as the shared empty array rather than null, so callers can enumerate it without a
    /// null check unless an initializer assigns null; Dependencies follows the same rule.
    /// </summary>
    public IReadOnlyList<string> RequiredCompanionFiles { get; init; } = Array.Empty<string>();
    public string MinimumAppVersion { get; init; } = "";
    public string HardwareRequirements { get; init; } = "";
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();
    public string ManifestValidationStatus { get; init; } = "";
    public string ManifestValidationReason { get; init; } = "";
    /// <summary>
    /// The download, install, supported and enabled flags are separate booleans with no coupling in
    /// this type, and each stays false unless set.
    /// </summary>
    public bool DownloadImplemented { get; init; }
    public bool InstallImplemented { get; init; }
    public bool RequiredForRecommendedSetup { get; init; }
    public AiAssetAvailability Availability { get; init; }
    public bool DownloadSupported { get; init; }
    public bool DownloadEnabled { get; init; }
    public bool ManifestPackagePresent { get; init; }
    public bool ManifestPackageValid { get; init; }
}

/// <summary>
/// Immutable snapshot of one asset's local situation: identity, path details, file counts with
/// matching summary text, and the actions that may be offered.
/// </summary>
public sealed class AiAssetState
{
    public string AssetId { get; init; } = "";
    public StandardAiAssetId? StandardAssetId { get; init; }
    public AiModuleKind ModuleKind { get; init; }
    public AiAssetKind AssetKind { get; init; }
    public AiAssetLocalState LocalState { get; init; }
    /// <summary>
    /// Explicitly defaults to Unknown, so an initializer that omits this property leaves it
    /// Unknown.
    /// </summary>
    public StandardAiAssetInstallState StandardInstallState { get; init; } = StandardAiAssetInstallState.Unknown;
    public bool ConfiguredPathExists { get; init; }
    public bool Exists { get; init; }
    public bool DownloadAvailable { get; init; }
    public bool ChecksumVerified { get; init; }
    public string DisplayName { get; init; } = "";
    public string ExpectedFolderDisplay { get; init; } = "";
    public string ExpectedFolderPath { get; init; } = "";
    public string ConfiguredPath { get; init; } = "";
    public string ConfiguredFileName { get; init; } = "";
    public string RecommendedCandidatePath { get; init; } = "";
    public string RecommendedCandidateFileName { get; init; } = "";
    public string DetectedFileSummary { get; init; } = "";
    public string ConfiguredFileSummary { get; init; } = "";
    public string MissingConfiguredFileSummary { get; init; } = "";
    public string ExternalConfiguredFileSummary { get; init; } = "";
    /// <summary>
    /// Each count sits beside a summary string of the same name, and the type does not tie them
    /// together, so whoever builds the snapshot must keep each count and its summary consistent.
    /// </summary>
    public int DetectedFileCount { get; init; }
    public int ConfiguredFileCount { get; init; }
    public int MissingConfiguredFileCount { get; init; }
    public int ExternalConfiguredFileCount { get; init; }
    public string RecommendedAction { get; init; } = "";
    public string DiagnosticsSummary { get; init; } = "";
    public bool CanOpenFolder { get; init; }
    public bool CanOpenSettings { get; init; }
    public bool CanRunSetupAssistant { get; init; }
    public bool CanDownload { get; init; }
    public bool CanInstall { get; init; }
    public bool ManifestPackagePresent { get; init; }
    public bool ManifestPackageValid { get; init; }
    public string PathSource { get; init; } = "";
    public string ExpectedRelativeFolder { get; init; } = "";
    public string FileNamePattern { get; init; } = "";
    public string LicenseSummary { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public string SizeText { get; init; } = "";
    public string DownloadPackageId { get; init; } = "";
    public string InstallUnavailableReason { get; init; } = "";
    public string TargetRelativePath { get; init; } = "";
    public string ManifestValidationStatus { get; init; } = "";
}

/// <summary>
/// Immutable description of one planned install: where the file comes from, where it goes, the
/// expected hash, and the state of any file already at the target.
/// </summary>
public sealed class StandardAssetInstallPlan
{
    public string AssetId { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string TargetPath { get; init; } = "";
    public string TargetRelativePath { get; init; } = "";
    public string ExpectedSha256 { get; init; } = "";
    /// <summary>
    /// Null when the size is unknown.
    /// </summary>
    public long? SizeBytes { get; init; }
    public string LicenseNotice { get; init; } = "";
    public string SourceLabel { get; init; } = "";
    public bool CanInstall { get; init; }
    public string DisabledReason { get; init; } = "";
    /// <summary>
    /// ExistingHashMatches and ExistingSha256 are not tied to TargetExists in this type; unless
    /// set, they keep their defaults of false and empty.
    /// </summary>
    public bool TargetExists { get; init; }
    public bool ExistingHashMatches { get; init; }
    public string ExistingSha256 { get; init; } = "";
}

/// <summary>
/// Immutable progress report. TotalBytes and Percent are nullable, so a report can carry received
/// bytes while the total and the percentage stay unknown.
/// </summary>
public sealed class StandardAssetInstallProgress
{
    public string Phase { get; init; } = "";
    public string Message { get; init; } = "";
    public long BytesReceived { get; init; }
    public long? TotalBytes { get; init; }
    public double? Percent { get; init; }
}

/// <summary>
/// Immutable outcome of an install attempt; on a default instance Success is false and every text
/// field is empty.
/// </summary>
public sealed class StandardAssetInstallResult
{
    public bool Success { get; init; }
    public string AssetId { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string TargetPath { get; init; } = "";
    public string FinalSha256 { get; init; } = "";
    public string ErrorMessage { get; init; } = "";
    public string FailureCategory { get; init; } = "";
}

/// <summary>
/// Immutable state of one standard asset, keyed by a StandardAiAssetId rather than a string id,
/// with flags for where its path came from and which actions may be offered.
/// </summary>
public sealed class StandardAiAssetState
{
    public StandardAiAssetId Id { get; init; }
    public string DisplayName { get; init; } = "";
    public string Capability { get; init; } = "";
    public string ExpectedRelativeFolder { get; init; } = "";
    public string ExpectedFolderPath { get; init; } = "";
    public string ConfiguredPath { get; init; } = "";
    public string ConfiguredFileName { get; init; } = "";
    public string RecommendedCandidatePath { get; init; } = "";
    public string RecommendedCandidateFileName { get; init; } = "";
    /// <summary>
    /// Unlike AiAssetState.StandardInstallState, this has no explicit default, so it takes the
    /// enum's zero value when an initializer omits it.
    /// </summary>
    public StandardAiAssetInstallState State { get; init; }
    public string UserMessage { get; init; } = "";
    public bool ConfiguredPathExists { get; init; }
    public NorraVio.Models.LocalPathSource PathSource { get; init; }
    public bool IsInheritedFromStandardFolder { get; init; }
    public bool IsManualOverride { get; init; }
    public int CandidateCount { get; init; }
    public bool CanUseStandard { get; init; }
    public bool CanSelectManually { get; init; }
    public bool CanInstall { get; init; }
    public bool CanOpenFolder { get; init; }
}

/// <summary>
/// CatalogEntry starts as a fresh empty entry, so it is non-null unless null is assigned.
/// </summary>
public sealed class AiModuleStatusSummary
{
    public AiModuleCatalogEntry CatalogEntry { get; set; } = new();
    public AiModuleInstallState InstallState { get; set; }
    public bool ActionEnabled { get; set; }
    public string StatusText { get; set; } = "";
    public string ModelDetails { get; set; } = "";
    public string ActionText { get; set; } = "";
}

/// <summary>
/// Mutable per-module scan outcome: display text, folder details, and flags for the actions a view
/// may enable.
/// </summary>
public sealed class AiModuleScanResult
{
    public AiModuleKind Kind { get; set; }
    public string DisplayName { get; set; } = "";
    public string ShortPurpose { get; set; } = "";
    public AiModuleStatus Status { get; set; }
    public string StatusText { get; set; } = "";
    public string StatusGroup { get; set; } = "";
    public string ExpectedFolderDisplay { get; set; } = "";
    public string ExpectedFolderPath { get; set; } = "";
    public bool ExpectedFolderExists { get; set; }
    public string ConfiguredSummary { get; set; } = "";
    public string DetectedSummary { get; set; } = "";
    public string VerificationSummary { get; set; } = "";
    public string RecommendedNextStep { get; set; } = "";
    public string DiagnosticsSummary { get; set; } = "";
    public bool CanOpenSettings { get; set; }
    public bool CanVerify { get; set; }
    public bool CanOpenFolder { get; set; }
    public bool CanShowDiagnostics { get; set; }
    public bool IsPlanned { get; set; }
}

/// <summary>
/// Mutable hardware snapshot. Gpus, Recommendation and CapabilityProfile each start as new empty
/// objects, so a summary built without them still exposes non-null members.
/// </summary>
public sealed class LocalHardwareSummary
{
    public string OperatingSystem { get; set; } = "";
    public string Architecture { get; set; } = "";
    public string CpuSummary { get; set; } = "";
    /// <summary>
    /// Whole mebibytes, so 16 GiB of RAM is stored as 16384.
    /// </summary>
    public long TotalRamMiB { get; set; }
    public bool CudaAvailable { get; set; }
    public bool VulkanAvailable { get; set; }
    public bool LlamaCppExecutableConfigured { get; set; }
    public string EldeNorProviderDisplay { get; set; } = "";
    public string CurrentLlamaDeviceSelectionDisplay { get; set; } = "";
    public string CurrentLlamaDeviceSelectionId { get; set; } = "";
    /// <summary>
    /// Typed as IReadOnlyList but backed by a List by default; the setter can replace it with any
    /// read-only list.
    /// </summary>
    public IReadOnlyList<LocalGpuSummary> Gpus { get; set; } = new List<LocalGpuSummary>();
    public bool HasIntegratedGpu { get; set; }
    public bool HasDiscreteGpu { get; set; }
    public string RecommendedLlamaDeviceId { get; set; } = "";
    public string RecommendedLlamaDeviceName { get; set; } = "";
    public string HardwareWarning { get; set; } = "";
    public LocalHardwareRecommendation Recommendation { get; set; } = new();
    public NorraVio.WinUI.Services.Ai.Runtime.LocalHardwareCapabilityProfile CapabilityProfile { get; set; } = new();
    public string DiagnosticsSummary { get; set; } = "";
}

/// <summary>
/// DetectedByConfiguredRuntime starts true, so a GPU summary created without setting it counts as
/// detected.
/// </summary>
public sealed class LocalGpuSummary
{
    public string SelectionId { get; set; } = "";
    public bool DetectedByConfiguredRuntime { get; set; } = true;
    public string DeviceId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string BackendKind { get; set; } = "";
    public string DeviceClass { get; set; } = "";
    /// <summary>
    /// Total and free memory are in MiB; MemorySummary is separate text and is not derived from
    /// them here.
    /// </summary>
    public long TotalMemoryMiB { get; set; }
    public long FreeMemoryMiB { get; set; }
    public string MemorySummary { get; set; } = "";
    public bool IsLikelyBestForLlama { get; set; }
    public string RecommendationReason { get; set; } = "";
}

/// <summary>
/// HasRecommendation is its own flag, so an empty RecommendedDeviceId does not by itself mean there
/// is no recommendation in this type.
/// </summary>
public sealed class LocalHardwareRecommendation
{
    public bool HasRecommendation { get; set; }
    public string RecommendedDeviceId { get; set; } = "";
    public string RecommendedDeviceName { get; set; } = "";
    public string RecommendedBackendKind { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Warning { get; set; } = "";
    public string CurrentSelectionDisplay { get; set; } = "";
    public bool CanApplyToLlamaCppSettings { get; set; }
    public bool IsDifferentFromCurrentSelection { get; set; }
}

/// <summary>
/// Mutable machine identity made of OS details, hashed CPU and GPU summaries and the install kind,
/// all held as strings.
/// </summary>
public sealed class LocalRuntimeMachineIdentity
{
    public string MachineKey { get; set; } = "";
    public string OsFamily { get; set; } = "";
    public string OsVersionMajorMinor { get; set; } = "";
    public string CpuSummaryHash { get; set; } = "";
    public string GpuSummaryHash { get; set; } = "";
    public string AppInstallKind { get; set; } = "";
}

/// <summary>
/// Mutable record of one runtime verification run. Paths appear only as hashes next to file names
/// and fingerprints, together with the verified settings, the outcome and usage counters.
/// </summary>
public sealed class LocalRuntimeVerificationRecord
{
    /// <summary>
    /// As a const, its value is copied into compiled callers, and changing it changes the version
    /// that new records start with.
    /// </summary>
    public const int CurrentVerificationSchemaVersion = 2;

    public string Id { get; set; } = "";
    public string MachineKey { get; set; } = "";
    /// <summary>
    /// A new record starts at CurrentVerificationSchemaVersion (2); any value assigned later, such
    /// as when a stored record is loaded, replaces it.
    /// </summary>
    public int VerificationSchemaVersion { get; set; } = CurrentVerificationSchemaVersion;
    public string RuntimeKind { get; set; } = "";
    public string TaskModality { get; set; } = "";
    public string BackendKind { get; set; } = "";
    public string ConfigurationFingerprint { get; set; } = "";
    public string ExecutablePathHash { get; set; } = "";
    public string ExecutableFileName { get; set; } = "";
    public string ExecutableFileFingerprint { get; set; } = "";
    public string ModelPathHash { get; set; } = "";
    public string ModelFileName { get; set; } = "";
    public string ModelFileFingerprint { get; set; } = "";
    public string ProjectorPathHash { get; set; } = "";
    public string ProjectorFileName { get; set; } = "";
    public string ProjectorFileFingerprint { get; set; } = "";
    public string SettingsFingerprint { get; set; } = "";
    public string VerifiedRequestShape { get; set; } = "";
    public string VerifiedVariantId { get; set; } = "";
    public string VerifiedDeviceMode { get; set; } = "";
    public string VerifiedFlagsKey { get; set; } = "";
    public bool Success { get; set; }
    public string FailureCategory { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string RuntimeBuildVersion { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public string ModelProfileLabel { get; set; } = "";
    public string Language { get; set; } = "";
    public string GpuMode { get; set; } = "";
    public string AudioBackend { get; set; } = "";
    public bool TranslateToEnglish { get; set; }
    public int Threads { get; set; }
    public string VerificationState { get; set; } = "";
    public string QualityResult { get; set; } = "";
    public string ProbeVersion { get; set; } = "";
    public string RuntimeIdentitySummary { get; set; } = "";
    public long DurationMs { get; set; }
    /// <summary>
    /// Neither timestamp has an initializer, so both hold DateTimeOffset's default value until set.
    /// </summary>
    public DateTimeOffset VerifiedAtUtc { get; set; }
    public DateTimeOffset LastUsedAtUtc { get; set; }
    /// <summary>
    /// A plain counter; this type has no increment logic.
    /// </summary>
    public int SuccessfulUseCount { get; set; }
}

/// <summary>
/// Mutable record of one download: source, final and temporary paths, progress, checksum status,
/// errors and a resume tag.
/// </summary>
public sealed class AiDownloadOperationRecord
{
    public string AssetId { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string SourceUri { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string TemporaryPath { get; set; } = "";
    public AiDownloadOperationState State { get; set; }
    /// <summary>
    /// A null total means the size is unknown, while DownloadedBytes always has a value, starting
    /// at 0.
    /// </summary>
    public long? TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    /// <summary>
    /// Starts as "NotChecked" rather than empty.
    /// </summary>
    public string ChecksumStatus { get; set; } = "NotChecked";
    public string ErrorCategory { get; set; } = "";
    public string Error { get; set; } = "";
    /// <summary>
    /// Each timestamp reads DateTimeOffset.UtcNow in its own initializer at construction, so the
    /// two can differ by a few ticks; values assigned afterwards replace them.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string ResumeETag { get; set; } = "";
}

/// <summary>
/// Mutable status of the active and previous workload; StatusSource starts at DefaultTextRuntime
/// rather than the enum's zero value.
/// </summary>
public sealed class EldeNorWorkloadStatus
{
    public EldeNorWorkloadKind ActiveKind { get; set; }
    public EldeNorWorkloadKind PreviousKind { get; set; }
    public StatusSourceKind StatusSource { get; set; } = StatusSourceKind.DefaultTextRuntime;
    public string Phase { get; set; } = "";
    public string Message { get; set; } = "";
    public EldeNorWorkloadKind LastRelevantWorkloadKind { get; set; }
    public DateTimeOffset LastWorkloadCompletedAtUtc { get; set; }
    public bool RuntimeUnloadedBeforeWorkload { get; set; }
    public string WorkloadSwitchReason { get; set; } = "";
}

/// <summary>
/// PipelineKind and PipelineMode have no storage and forward to Kind and Mode, so both names in
/// each pair always read the same value.
/// </summary>
public sealed class AiPipelineStatusSummary
{
    public AiPipelineKind Kind { get; set; }
    public AiPipelineKind PipelineKind
    {
        get => Kind;
        set => Kind = value;
    }
    public AiPipelineMode Mode { get; set; }
    public AiPipelineMode PipelineMode
    {
        get => Mode;
        set => Mode = value;
    }
    public AiPipelineInstallState InstallState { get; set; }
    public AiPipelineVerificationState VerificationState { get; set; }
    public bool PrimaryActionEnabled { get; set; }
    public bool IsPlannedPlaceholder { get; set; }
    public bool SummaryBuiltFromPreferences { get; set; }
    public string DisplayName { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string TechnicalSummary { get; set; } = "";
    public string PrimaryActionText { get; set; } = "";
    public string RuntimeKind { get; set; } = "";
    public string ConcreteProviderDisplayName { get; set; } = "";
    public string ProviderSource { get; set; } = "";
    public string FallbackReason { get; set; } = "";
    public string ModelDisplayName { get; set; } = "";
    public string DeviceSummary { get; set; } = "";
    public string VerificationSource { get; set; } = "";
    public string StaleReason { get; set; } = "";
    public string Message { get; set; } = "";
}
