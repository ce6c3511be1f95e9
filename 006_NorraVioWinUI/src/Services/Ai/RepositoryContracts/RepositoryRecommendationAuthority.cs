/*
 * Picks the model and runtime the application recommends from an installation catalog.
 * SelectCoreTextModel keeps active or stable entries whose manifest maps a capability to creating
 * and editing text and has a model-role artifact. Among these it prefers entries whose highest
 * role reads Primary, then the lowest portfolio rank, and returns null when none qualify.
 * SelectRuntime passes the catalog's runtimes and that model to the automatic selector.
 */
using System.Runtime.InteropServices;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Runtimes;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public static class RepositoryRecommendationAuthority
{
    /// <summary>
    /// The application chooses from the catalog's active models that can create and edit text
    /// and carry a model artifact.
    /// </summary>
    public static ModelManifestV1? SelectCoreTextModel(ContractsInstallationCatalog catalog) =>
        catalog.Models
            .Where(x => Active(x.CatalogEntry.LifecycleStatus) &&
                x.Manifest.Capabilities.Any(capability =>
                    RepositoryCapabilityAbilityMapper.TryMap(capability, out var ability) &&
                    ability == TaiAbility.CreateAndEditText) &&
                x.Manifest.Artifacts.Any(artifact => artifact.Role.Equals(
                    "model",
                    StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => string.Equals(
                x.CatalogEntry.HighestRole.ToString(),
                "Primary",
                StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.CatalogEntry.PortfolioRank)
            .Select(x => x.Manifest)
            .FirstOrDefault();

    /// <summary>
    /// When no architecture is given, the operating system's architecture is used.
    /// </summary>
    public static RepositoryAutomaticRuntimeSelection SelectRuntime(
        ContractsInstallationCatalog catalog,
        ModelManifestV1 model,
        IReadOnlyList<string> rankedFamilies,
        Architecture? architecture = null) =>
        RepositoryAutomaticRuntimeSelector.Select(
            catalog.Runtimes,
            model,
            architecture ?? RuntimeInformation.OSArchitecture,
            rankedFamilies);

    /// <summary>
    /// Lifecycle is judged by its ToString text and matches only these exact spellings, so "ACTIVE"
    /// does not count.
    /// </summary>
    private static bool Active(object lifecycle)
    {
        var value = lifecycle.ToString();
        return value is "Active" or "active" or "Stable" or "stable";
    }
}
