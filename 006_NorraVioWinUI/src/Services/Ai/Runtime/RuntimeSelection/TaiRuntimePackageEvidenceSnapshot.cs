/*
 * Immutable records that carry runtime package evidence, installed artifacts, artifact mapping
 * diagnostics and a repository summary into runtime selection; they hold data only and check
 * nothing.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Record equality compares these lists with their default equality, which is by reference for
/// ordinary lists.
/// </summary>
public sealed record TaiRuntimePackageEvidenceSnapshot(
    IReadOnlyList<TaiRuntimePackageEvidence> Evidence,
    IReadOnlyList<AiInstalledArtifact> Installed,
    RuntimeSelectionRepositoryEvidenceDiagnostic RepositoryEvidence,
    IReadOnlyList<TaiRuntimeArtifactMappingDiagnostic> ArtifactMappings);

/// <summary>
/// Nothing ties the counts together, so stable plus beta need not equal RuntimeArtifactCount.
/// </summary>
public sealed record RuntimeSelectionRepositoryEvidenceDiagnostic(
    bool AcquireSucceeded,
    string RepositoryMode,
    bool CatalogPresent,
    string Source,
    int ArtifactCount,
    int RuntimeArtifactCount,
    int StableRuntimeArtifactCount,
    int BetaRuntimeArtifactCount,
    int InstalledReceiptCount,
    int InstalledRuntimeReceiptCount,
    bool LegacyConfiguredRuntimePresent,
    bool LegacyConfiguredRuntimePackageMapped,
    string FailureCode,
    string FailureMessage,
    IReadOnlyList<string> Warnings);
