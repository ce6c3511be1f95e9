/*
 * Builds a manifest entry once, at construction, for each definition the standard asset catalog
 * returns, and serves them as a list or by standard asset id. Each entry is marked as a built-in
 * recommendation. Its download-enabled, implemented and manifest-package flags are false whatever
 * the definition says.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Built-in manifest derived from the standard asset catalog. This version ships no approved
/// download packages, so every entry is a local-only recommendation with downloads disabled.
/// </summary>
public sealed class AiAssetManifestService : IAiAssetManifestService
{
    private readonly IReadOnlyList<AiAssetManifestEntry> _entries;

    public AiAssetManifestService(IStandardAiAssetCatalogService catalog)
    {
        // ToList runs the catalog query once, so later catalog changes are not reflected.
        _entries = catalog.GetDefinitions().Select(CreateEntry).ToList();
    }

    public IReadOnlyList<AiAssetManifestEntry> GetManifestEntries() => _entries;

    /// <summary>
    /// Linear search returning the first entry with that id; an id with no entry throws
    /// KeyNotFoundException instead of returning null.
    /// </summary>
    public AiAssetManifestEntry GetManifestEntry(StandardAiAssetId assetId) =>
        _entries.FirstOrDefault(entry => entry.StandardAssetId == assetId)
        ?? throw new KeyNotFoundException($"No manifest entry exists for {assetId}.");

    /// <summary>
    /// File name patterns are joined with semicolons, e.g. "*.gguf" and "*.bin" become
    /// "*.gguf;*.bin". DownloadSupported is copied from the definition while DownloadEnabled stays
    /// false.
    /// </summary>
    private static AiAssetManifestEntry CreateEntry(StandardAiAssetDefinition definition) => new()
    {
        AssetId = definition.AssetId,
        StandardAssetId = definition.Id,
        ModuleKind = definition.ModuleKind,
        AssetKind = definition.AssetKind,
        DisplayName = definition.DisplayName,
        RecommendedRelativeFolder = definition.RecommendedRelativeFolder,
        FileNamePattern = string.Join(";", definition.FileNamePatterns),
        Description = definition.Capability,
        LicenseSummary = definition.LicenseNotice,
        SourceLabel = "Built-in recommendation",
        DownloadPackageId = definition.DownloadPackageId,
        TargetRelativePath = definition.RecommendedRelativeFolder,
        ManifestValidationStatus = "BuiltIn",
        RequiredForRecommendedSetup = definition.RequiredForRecommendedSetup,
        Availability = AiAssetAvailability.BuiltInStaticRecommendation,
        DownloadSupported = definition.DownloadSupported,
        DownloadEnabled = false,
        DownloadImplemented = false,
        InstallImplemented = false,
        ManifestPackagePresent = false,
        ManifestPackageValid = false
    };
}
