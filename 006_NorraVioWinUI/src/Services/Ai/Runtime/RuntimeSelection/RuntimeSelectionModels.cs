/*
 * Types for comparing a runtime selector with the current selection. They include a store that
 * appends and reads shadow evidence. Enums describe device-mapping confidence, package coverage,
 * cutover readiness, which input changed between pieces of evidence, the stage at which selection
 * failed, the selection mode, and the shadow comparison category.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// AppendAsync adds a single evidence entry; ReadAsync returns the stored entries as a read-only
/// list.
/// </summary>
public interface IRuntimeSelectionShadowEvidenceStore
{
    Task AppendAsync(RuntimeSelectionShadowEvidence evidence, CancellationToken ct = default);

    Task<IReadOnlyList<RuntimeSelectionShadowEvidence>> ReadAsync(CancellationToken ct = default);
}

/// <summary>
/// Confidence that a runtime device maps to a hardware device, from Exact down to Unmatched.
/// </summary>
public enum RuntimeDeviceMappingConfidence
{
    Exact,
    High,
    Probable,
    Ambiguous,
    Unmatched
}

/// <summary>
/// Coverage of a runtime package, combining mapping, installation and publication status with the
/// cases where evidence is missing.
/// </summary>
public enum RuntimePackageCoverageStatus
{
    MappedAndAvailable,
    MappedButNotInstalled,
    MappedButNotCurrentlyPublished,
    MappedInstalledAndPublished,
    MappedInstalledRemoteAbsent,
    AmbiguousMapping,
    MetadataInsufficient,
    UnsupportedByCurrentRepository,
    RepositoryEvidenceUnavailable,
    MissingMapping
}

/// <summary>
/// Ready is the zero value, so an unset readiness reads as Ready.
/// </summary>
public enum RuntimeSelectionCutoverReadiness
{
    Ready,
    ReadyWithWarnings,
    NotReady,
    InsufficientEvidence
}

/// <summary>
/// Names the input that changed since earlier evidence; Initial and UnchangedInputs mean no change
/// was identified.
/// </summary>
public enum RuntimeSelectionEvidenceTransition
{
    Initial,
    UnchangedInputs,
    PolicyChanged,
    DriverChanged,
    RuntimePackageChanged,
    RuntimeVerificationChanged,
    HardwareChanged,
    RepositoryAvailabilityChanged,
    WorkloadChanged,
    ManualSelectionChanged,
    UnknownInputChange
}

/// <summary>
/// The step at which runtime selection failed.
/// </summary>
public enum RuntimeSelectionFailureStage
{
    PolicyLoad,
    HardwareProbe,
    CapabilityMatch,
    RuntimeDeviceDetection,
    DeviceIdentityEnrichment,
    DeviceReconciliation,
    PackageEvidence,
    Resolver,
    ExistingDecisionNormalization,
    ShadowComparison,
    EvidenceFingerprinting,
    EvidencePersistence,
    ReadinessEvaluation,
    PackageInspect,
    CommandLine
}

/// <summary>
/// Disabled is the zero value and is therefore the default mode.
/// </summary>
public enum RuntimeSelectionMode
{
    Disabled,
    Shadow,
    Authoritative
}

/// <summary>
/// ExactMatch is the zero value, so an unset category reads as an exact match.
/// </summary>
public enum ShadowComparisonCategory
{
    ExactMatch,
    EquivalentMatch,
    NewSelectorSuggestsUpgrade,
    NewSelectorUsesSaferFallback,
    BackendConflict,
    DeviceConflict,
    NewSelectorNoCurrentSelection,
    NewSelectorPolicyUnavailable,
    NewSelectorError,
    DeviceMappingAmbiguous,
    ManualSelectionActive,
    ValidationRejected,
    Error,
    SafetyRecoveryDominant,
    RuntimeFamilyConflict
}
