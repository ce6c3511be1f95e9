/*
 * Pairs every validated model and runtime manifest in a repository snapshot with its catalog entry
 * by package id. Both resulting lists are sorted ordinally by package id.
 */
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record ContractsInstallationCatalog(
    ValidatedRepositorySnapshot Snapshot,
    IReadOnlyList<ContractsInstallableModel> Models,
    IReadOnlyList<ContractsInstallableRuntime> Runtimes)
{
    public static ContractsInstallationCatalog Create(ValidatedRepositorySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ToDictionary throws if the catalog lists one package id twice.
        var models = snapshot.Catalog.Models.ToDictionary(x => x.PackageId, StringComparer.Ordinal);
        var runtimes = snapshot.Catalog.Runtimes.ToDictionary(x => x.PackageId, StringComparer.Ordinal);
        return new ContractsInstallationCatalog(
            snapshot,
            snapshot.ModelManifests.Select(x => new ContractsInstallableModel(x, models[x.PackageId])).OrderBy(x => x.Manifest.PackageId, StringComparer.Ordinal).ToArray(),
            snapshot.RuntimeManifests.Select(x => new ContractsInstallableRuntime(x, runtimes[x.PackageId])).OrderBy(x => x.Manifest.PackageId, StringComparer.Ordinal).ToArray());
    }
}

/// <summary>
/// Keeps a model's manifest together with its catalog entry.
/// </summary>
public sealed record ContractsInstallableModel(ModelManifestV1 Manifest, ModelCatalogEntryV1 CatalogEntry);
public sealed record ContractsInstallableRuntime(RuntimeManifestV1 Manifest, RuntimeCatalogEntryV1 CatalogEntry);
