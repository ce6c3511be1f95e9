/*
 * Builds one install row per ability that catalog models can provide, joining each model manifest
 * with the local artifact inventory. Capabilities are first mapped to abilities per model, then
 * grouped by ability. Each group reports whether any of its models is fully present locally and
 * how many bytes its missing models occupy. Rows come back sorted by ability.
 */
using SoldeRen.Repository.Contracts.Models;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public static class AiCapabilityInstallProjection
{
    public static IReadOnlyList<AiCapabilityInstallRow> Project(
        ContractsInstallationCatalog catalog,
        IReadOnlyList<RepositoryArtifactInventoryItem> inventory)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(inventory);
        var modelRows = catalog.Models
            .SelectMany(item =>
            {
                // A set, so a model whose capabilities map twice to one ability still yields a
                // single pair for it.
                var supported = new HashSet<TaiAbility>();
                var unsupported = new List<string>();
                foreach (var capability in item.Manifest.Capabilities)
                {
                    if (RepositoryCapabilityAbilityMapper.TryMap(capability, out var ability))
                        supported.Add(ability);
                    else
                        unsupported.Add(capability);
                }

                // Capabilities that fail to map add nothing, so a model with no mappable
                // capability drops out of every row.
                return supported.Select(ability => (Ability: ability, Model: item.Manifest));
            })
            .ToArray();
        return modelRows
            .GroupBy(x => x.Ability)
            .Select(group =>
            {
                // DistinctBy keeps the first manifest seen for each package id.
                var models = group
                    .Select(x => x.Model)
                    .DistinctBy(x => x.PackageId)
                    .ToArray();
                // A model counts as installed only if every artifact hash matches an intact
                // "model" receipt for the same package id, compared case-insensitively; a model
                // with no artifacts counts as installed, since All on an empty list is true.
                var installed = models.Any(model => model.Artifacts.All(artifact => inventory.Any(item =>
                    item.IsIntact &&
                    item.Receipt.PackageType == "model" &&
                    item.Receipt.PackageId == model.PackageId &&
                    string.Equals(item.Receipt.ExpectedSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase))));
                var (capability, display) = RepositoryCapabilityAbilityMapper.Display(group.Key);
                // Sums the artifact sizes of models failing the installed test above; with models
                // of 100 and 50 bytes where only the first is installed, the total is 50, so an
                // installed row can still show a nonzero size.
                var totalSize = models.Where(model => !model.Artifacts.All(artifact => inventory.Any(item =>
                    item.IsIntact &&
                    item.Receipt.PackageType == "model" &&
                    item.Receipt.PackageId == model.PackageId &&
                    string.Equals(item.Receipt.ExpectedSha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase))))
                    .SelectMany(model => model.Artifacts)
                    .Sum(artifact => artifact.SizeBytes);
                var unsupported = models
                    .SelectMany(model => model.Capabilities)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                return new AiCapabilityInstallRow(group.Key, capability, display, models, installed, totalSize, unsupported);
            })
            .OrderBy(row => row.Ability)
            .ToArray();
    }
}
