/*
 * Defines the description of a standard AI asset: its identity, module and asset kinds, setup
 * requirements, search folders, file name patterns and download package. It also provides a
 * catalog service that passes lookups through to the static StandardAiAssetCatalog.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class StandardAiAssetDefinition
{
    public StandardAiAssetId Id { get; init; }
    public string AssetId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public AiModuleKind ModuleKind { get; init; }
    public AiAssetKind AssetKind { get; init; }
    public string Capability { get; init; } = "";
    /// <summary>
    /// This property has no storage of its own. Reading or setting it reads or sets
    /// RequiredForRecommendedSetup, so the two values are always the same.
    /// </summary>
    public bool RequiredForCapability { get => RequiredForRecommendedSetup; init => RequiredForRecommendedSetup = value; }
    public bool OptionalButRecommended { get; init; }
    public bool RequiredForRecommendedSetup { get; init; }
    public bool DownloadSupported { get; init; }
    public string RecommendedRelativeFolder { get; init; } = "";
    /// <summary>
    /// The extra folder lists start empty rather than null, so callers can enumerate them without a
    /// null check.
    /// </summary>
    public string[] LegacyRelativeFolders { get; init; } = [];
    public string[] FileNamePatterns { get; init; } = [];
    public string DownloadPackageId { get; init; } = "";
    public string LicenseNotice { get; init; } = "";
}
public sealed class StandardAiAssetCatalogService : IStandardAiAssetCatalogService
{
    public IReadOnlyList<StandardAiAssetDefinition> GetDefinitions() => StandardAiAssetCatalog.GetDefinitions();

    public StandardAiAssetDefinition GetDefinition(StandardAiAssetId id) => StandardAiAssetCatalog.GetDefinition(id);
}
