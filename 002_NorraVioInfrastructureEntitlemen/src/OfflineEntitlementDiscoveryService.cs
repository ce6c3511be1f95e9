/*
 * Collects files with one family's extension from an ordered list of candidate folders built from
 * the discovery context. Each folder is turned into a full path and visited once, ignoring case.
 * Folders that are invalid, missing or unreadable are skipped. Only the top level is searched, and
 * files are taken in case-insensitive name order. Collection stops at 32 paths with a
 * resource-limit result; an empty list reports not found.
 */
using NorraVio.Security.Entitlements;

namespace NorraVio.Infrastructure.Entitlements;

public sealed record OfflineEntitlementDiscoveryContext
{
    public string? SelectedOfflineMediumRoot { get; init; }
    public string? ValidatedOfflineCatalogDirectory { get; init; }
    public IReadOnlyList<string> MarkedRemovableMediaRoots { get; init; } = [];
    public string? LastExplicitImportFolder { get; init; }
    public string? ConfiguredModelFolder { get; init; }
}

public sealed record OfflineEntitlementDiscoveryResult(
    IReadOnlyList<string> CandidatePaths,
    EntitlementFailureCategory FailureCategory);

public sealed class OfflineEntitlementDiscoveryService
{
    public OfflineEntitlementDiscoveryResult Discover(
        OfflineEntitlementFamily family,
        OfflineEntitlementDiscoveryContext context)
    {
        var classification = ActivationCodeClassifier.GetExtension(family);
        var paths = new List<string>();
        // The set compares case-insensitively, so "D:\Keys" and "d:\keys" count as one folder and
        // its files are not listed twice.
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in OrderedFolders(context))
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            string fullFolder;
            try { fullFolder = Path.GetFullPath(folder); }
            catch (Exception exception) when (
                exception is ArgumentException or NotSupportedException) { continue; }
            if (!seenFolders.Add(fullFolder) || !Directory.Exists(fullFolder)) continue;
            try
            {
                foreach (var file in Directory
                    .EnumerateFiles(fullFolder, "*" + classification, SearchOption.TopDirectoryOnly)
                    .Order(StringComparer.OrdinalIgnoreCase))
                {
                    // The check runs before each add, so hitting the limit returns exactly 32
                    // paths, and it fires only when a 33rd matching file is reached.
                    if (paths.Count == 32)
                        return new(paths, EntitlementFailureCategory.ResourceLimit);
                    paths.Add(file);
                }
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException) { }
        }
        return new(paths, paths.Count == 0 ? EntitlementFailureCategory.NotFound : EntitlementFailureCategory.None);
    }

    /// <summary>
    /// Yields folders in priority order, and most roots are followed by their entitlement
    /// subfolder. Null roots are still yielded; the caller's whitespace check skips them.
    /// </summary>
    private static IEnumerable<string?> OrderedFolders(OfflineEntitlementDiscoveryContext context)
    {
        yield return context.SelectedOfflineMediumRoot;
        if (context.SelectedOfflineMediumRoot is not null)
            yield return Path.Combine(context.SelectedOfflineMediumRoot, "entitlement");

        if (context.ValidatedOfflineCatalogDirectory is not null)
            yield return Path.Combine(Directory.GetParent(context.ValidatedOfflineCatalogDirectory)?.FullName
                                      ?? context.ValidatedOfflineCatalogDirectory, "entitlement");

        foreach (var local in context.MarkedRemovableMediaRoots)
        {
            yield return local;
            yield return Path.Combine(local, "entitlement");
        }

        yield return context.LastExplicitImportFolder;
        yield return context.ConfiguredModelFolder;
        if (context.ConfiguredModelFolder is not null)
            yield return Path.Combine(context.ConfiguredModelFolder, "entitlement");
    }
}
