/*
 * Immutable records carry the inputs for judging runtime selection readiness and the package
 * coverage of each logical runtime family. The snapshot derives three checks from its family
 * statuses, its repository evidence and its installed receipt issues. A factory builds a format-2
 * snapshot that marks every known logical family as unsupported by the current repository.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed record RuntimeSelectionReadinessInput(
    RuntimeSelectionShadowRun? Run,
    RuntimeSelectionPackageCoverageSnapshot? Coverage,
    RuntimeSelectionEvidenceAnalysis? Analysis,
    bool PolicyLoaded,
    bool TestsPassed,
    bool ResolverFailed = false);
public sealed record RuntimePackageFamilyCoverage(
    string LogicalFamily,
    RuntimePackageCoverageStatus Status,
    IReadOnlyList<string> PackageIds,
    IReadOnlyList<string> Channels,
    IReadOnlyList<string> Lifecycles,
    string Architecture,
    IReadOnlyList<string> Backends,
    bool Installable,
    bool CurrentlyInstalled,
    IReadOnlyList<string> InstalledPackageIds,
    RuntimeDeviceMappingConfidence MappingConfidence,
    IReadOnlyList<string> Warnings);

public sealed record RuntimeSelectionPackageCoverageSnapshot(
    int FormatVersion,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<RuntimePackageFamilyCoverage> Families,
    IReadOnlyList<string> InstalledReceiptIssues,
    RuntimeSelectionRepositoryEvidenceDiagnostic? RepositoryEvidence = null,
    IReadOnlyList<TaiRuntimeArtifactMappingDiagnostic>? ArtifactMappings = null)
{
    /// <summary>
    /// A null RepositoryEvidence passes, because null != false is true; only evidence whose
    /// acquisition failed blocks it. An empty Families list also passes All.
    /// </summary>
    public bool HasCompleteLogicalMapping =>
        RepositoryEvidence?.AcquireSucceeded != false &&
        Families.All(x => x.Status is not (RuntimePackageCoverageStatus.MissingMapping or RuntimePackageCoverageStatus.AmbiguousMapping or RuntimePackageCoverageStatus.RepositoryEvidenceUnavailable));

    /// <summary>
    /// Narrower than the mapping check: missing mappings still pass, and only ambiguous ones fail.
    /// </summary>
    public bool RepositoryIntegrityValid =>
        RepositoryEvidence?.AcquireSucceeded != false &&
        Families.All(x => x.Status != RuntimePackageCoverageStatus.AmbiguousMapping);

    public bool InstalledInventoryIntegrityValid =>
        InstalledReceiptIssues.Count == 0;

    /// <summary>
    /// A family name containing "arm64" gets "arm64", any other gets "x64". With only
    /// UnsupportedByCurrentRepository statuses, no receipt issues and null evidence, all three
    /// checks pass.
    /// </summary>
    public static RuntimeSelectionPackageCoverageSnapshot CompleteForCompatibility()
        => new(
            2,
            DateTimeOffset.UtcNow,
            RuntimeSelectionPackageCoverageAuditor.LogicalFamilies.Select(x => new RuntimePackageFamilyCoverage(
                x,
                RuntimePackageCoverageStatus.UnsupportedByCurrentRepository,
                [],
                [],
                [],
                x.Contains("arm64") ? "arm64" : "x64",
                [],
                false,
                false,
                [],
                RuntimeDeviceMappingConfidence.Unmatched,
                [])).ToArray(),
            [],
            null,
            null);
}
