/*
 * Adapts TaiRuntimePackageCatalogBridge to three selection interfaces: installed inventory,
 * repository availability and package metadata. Each adapter checks for cancellation, asks the
 * bridge for a package of the given family, and maps a null answer to an absent result.
 */
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed class TaiRuntimeInventoryAdapter : IRuntimeInventory
{
    private readonly TaiRuntimePackageCatalogBridge _packages;
    public TaiRuntimeInventoryAdapter(TaiRuntimePackageCatalogBridge packages) => _packages = packages;
    public async ValueTask<RuntimeInventoryState> GetStateAsync(string family, string deviceId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var evidence = await _packages.SelectInstalledAsync(family, ct).ConfigureAwait(false);
        // The runtime counts as installed whenever the bridge returns evidence, and the evidence
        // supplies its version; otherwise it is not installed and the version is null.
        return new(evidence is not null, evidence?.PackageVersion);
    }
}

public sealed class TaiPackageAvailabilityAdapter : IPackageAvailabilityProvider
{
    private readonly TaiRuntimePackageCatalogBridge _packages;
    public TaiPackageAvailabilityAdapter(TaiRuntimePackageCatalogBridge packages) => _packages = packages;
    public async ValueTask<PackageAvailability> GetAvailabilityAsync(string family, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Availability looks at the repository selection, not the installed one.
        var evidence = await _packages.SelectRepositoryAsync(family, ct).ConfigureAwait(false);
        return new(evidence is not null, evidence?.PackageVersion);
    }
}

public sealed class TaiRuntimePackageMetadataAdapter : IRuntimePackageMetadataProvider
{
    private readonly TaiRuntimePackageCatalogBridge _packages;
    public TaiRuntimePackageMetadataAdapter(TaiRuntimePackageCatalogBridge packages) => _packages = packages;
    public async ValueTask<RuntimePackageDescriptor?> GetDescriptorAsync(string family, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var evidence = await _packages.SelectRepositoryAsync(family, ct).ConfigureAwait(false);
        // A missing repository entry yields no descriptor. Otherwise the descriptor carries a
        // single architecture and the id "packageId:packageVersion", and its metadata stores a
        // null backend as an empty string and Installed as True or False.
        return evidence is null ? null : new(family, evidence.PackageVersion, new[] { evidence.Architecture }, evidence.MinimumDriverVersion, null, null, $"{evidence.PackageId}:{evidence.PackageVersion}", new Dictionary<string, string>
        {
            ["packageId"] = evidence.PackageId,
            ["backend"] = evidence.Backend ?? string.Empty,
            ["lifecycle"] = evidence.Lifecycle,
            ["installed"] = evidence.Installed.ToString()
        });
    }
}
