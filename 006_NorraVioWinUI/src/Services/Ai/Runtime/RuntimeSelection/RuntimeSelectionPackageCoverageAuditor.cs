namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>
/// Reports, for every logical llama.cpp runtime family the selector can choose, whether the
/// signed repository publishes a package for it and whether one is installed here. A family no
/// package maps to is UnsupportedByCurrentRepository; one artifact mapping to several families is
/// AmbiguousMapping, because the selector could not tell which family it installs.
/// </summary>
public sealed class RuntimeSelectionPackageCoverageAuditor
{
    public static readonly IReadOnlyList<string> LogicalFamilies =
    [
        TaiRuntimeFamily.Cpu,
        TaiRuntimeFamily.Vulkan,
        TaiRuntimeFamily.Cuda12,
        TaiRuntimeFamily.Cuda13,
        TaiRuntimeFamily.Sycl,
        TaiRuntimeFamily.Rocm,
        TaiRuntimeFamily.ArmCpu,
        TaiRuntimeFamily.ArmAdreno
    ];

    private readonly TaiRuntimePackageCatalogBridge _packageBridge;

    public RuntimeSelectionPackageCoverageAuditor(TaiRuntimePackageCatalogBridge packageBridge)
    {
        _packageBridge = packageBridge;
    }

    public async Task<RuntimeSelectionPackageCoverageSnapshot> AuditAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await _packageBridge.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        var families = LogicalFamilies.Select(family => Audit(family, snapshot)).ToArray();
        var receiptIssues = snapshot.Installed
            .Where(artifact => !artifact.IsReusable)
            .Select(artifact => $"{artifact.Receipt.PackageId}: {artifact.Integrity}{(artifact.Issues.Count == 0 ? string.Empty : " (" + string.Join("; ", artifact.Issues) + ")")}")
            .ToArray();
        return new RuntimeSelectionPackageCoverageSnapshot(2, DateTimeOffset.UtcNow, families, receiptIssues, snapshot.RepositoryEvidence, snapshot.ArtifactMappings);
    }

    public static RuntimePackageFamilyCoverage Audit(string family, TaiRuntimePackageEvidenceSnapshot snapshot)
    {
        var evidence = snapshot.Evidence.Where(item => string.Equals(item.RuntimeFamilyId, family, StringComparison.OrdinalIgnoreCase)).ToArray();
        var ambiguous = snapshot.ArtifactMappings.Any(mapping =>
            mapping.MappedLogicalFamilies.Count > 1 &&
            mapping.MappedLogicalFamilies.Contains(family, StringComparer.OrdinalIgnoreCase));
        var installed = evidence.Any(item => item.Installed);
        var published = evidence.Any(item => item.RepositoryAvailable);
        var status = !snapshot.RepositoryEvidence.AcquireSucceeded && !installed
            ? RuntimePackageCoverageStatus.RepositoryEvidenceUnavailable
            : ambiguous
                ? RuntimePackageCoverageStatus.AmbiguousMapping
                : evidence.Length == 0
                    ? RuntimePackageCoverageStatus.UnsupportedByCurrentRepository
                    : installed && published
                        ? RuntimePackageCoverageStatus.MappedInstalledAndPublished
                        : installed
                            ? RuntimePackageCoverageStatus.MappedInstalledRemoteAbsent
                            : published
                                ? RuntimePackageCoverageStatus.MappedButNotInstalled
                                : RuntimePackageCoverageStatus.MappedButNotCurrentlyPublished;
        var warnings = new List<string>();
        if (ambiguous)
        {
            warnings.Add("An artifact maps to several runtime families.");
        }

        return new RuntimePackageFamilyCoverage(
            family,
            status,
            evidence.Select(item => item.PackageId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            evidence.Select(item => item.Channel).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            evidence.Select(item => item.Lifecycle).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            family.Contains("arm64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "x64",
            evidence.Select(item => item.Backend ?? TaiRuntimeFamily.Backend(family)).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            published,
            installed,
            evidence.Where(item => item.Installed).Select(item => item.PackageId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ambiguous ? RuntimeDeviceMappingConfidence.Ambiguous : evidence.Length == 0 ? RuntimeDeviceMappingConfidence.Unmatched : RuntimeDeviceMappingConfidence.Exact,
            warnings);
    }
}
