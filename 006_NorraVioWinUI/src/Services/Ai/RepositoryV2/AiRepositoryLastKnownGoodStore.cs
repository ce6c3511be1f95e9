/*
 * Keeps the last known good repository download on disk as one folder per revision, with a small
 * pointer file that marks which folder is active. CommitAsync writes every file into a hidden
 * staging folder, renames it into place, then swaps the pointer through a temporary file, so a
 * reader never sees a partly written bundle or pointer. ReadActiveMetadataAsync follows the
 * pointer to that folder's metadata. LoadAsync reads the bundle files back and checks them against
 * the catalog hash. Missing, unreadable or malformed state reads as null.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Describes one stored bundle; BundleDirectory must equal the folder name, which
/// ReadActiveMetadataAsync checks.
/// </summary>
public sealed record AiRepositoryLkgMetadata(
    string RepositoryId,
    long CatalogRevision,
    string CatalogHash,
    long StableSnapshotRevision,
    long? BetaSnapshotRevision,
    Models.Ai.RepositoryV2.AiRepositoryMode Mode,
    string BundleDirectory,
    DateTimeOffset CommittedAtUtc);

/// <summary>
/// Raw file contents of a bundle; the beta pair is null unless the mode carries beta.
/// </summary>
public sealed record AiRepositoryCandidateBytes(
    byte[]? Catalog,
    byte[]? CatalogSignature,
    byte[]? Stable,
    byte[]? StableSignature,
    byte[]? Beta,
    byte[]? BetaSignature);

public sealed record AiRepositoryLkgBundle(
    AiRepositoryLkgMetadata Metadata,
    AiRepositoryCandidateBytes Bytes);

public sealed class AiRepositoryLastKnownGoodStore : IAiRepositoryLastKnownGoodStore
{
    private readonly string _root;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, so metadata
    /// and pointer files round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Rooting the path once keeps BundlePath's prefix check consistent however the caller spelled
    /// the directory.
    /// </summary>
    public AiRepositoryLastKnownGoodStore(string rootDirectory) =>
        _root = Path.GetFullPath(rootDirectory);

    private sealed record ActivePointer(string BundleDirectory);

    public async Task<AiRepositoryLkgMetadata?> ReadActiveMetadataAsync(CancellationToken cancellationToken)
    {
        try
        {
            var activePath = Path.Combine(_root, "lkg", "active.json");
            if (!File.Exists(activePath)) return null;
            var pointer = JsonSerializer.Deserialize<ActivePointer>(await File.ReadAllBytesAsync(activePath, cancellationToken).ConfigureAwait(false), JsonOptions);
            // The name must be one plain folder name with no separators or "..", so the pointer
            // cannot reach outside the revisions folder.
            if (pointer is null || string.IsNullOrWhiteSpace(pointer.BundleDirectory) ||
                pointer.BundleDirectory.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                pointer.BundleDirectory.Contains("..", StringComparison.Ordinal))
                return null;
            var metadataPath = Path.Combine(_root, "lkg", "revisions", pointer.BundleDirectory, "metadata.json");
            if (!File.Exists(metadataPath)) return null;
            var metadata = JsonSerializer.Deserialize<AiRepositoryLkgMetadata>(await File.ReadAllBytesAsync(metadataPath, cancellationToken).ConfigureAwait(false), JsonOptions);
            // A metadata file whose own BundleDirectory disagrees with the pointer is treated as
            // absent.
            return metadata is not null && metadata.BundleDirectory == pointer.BundleDirectory ? metadata : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    public async Task<AiRepositoryLkgBundle?> LoadAsync(CancellationToken cancellationToken)
    {
        var metadata = await ReadActiveMetadataAsync(cancellationToken).ConfigureAwait(false);
        if (metadata is null) return null;
        try
        {
            // BundlePath throws IOException for an unsafe name, and the catch below turns that
            // into null.
            var directory = BundlePath(metadata.BundleDirectory);
            var catalog = await Required(directory, "catalog.json", cancellationToken).ConfigureAwait(false);
            var catalogSignature = await Required(directory, "catalog.sig", cancellationToken).ConfigureAwait(false);
            var stable = await Required(directory, "stable.json", cancellationToken).ConfigureAwait(false);
            var stableSignature = await Required(directory, "stable.sig", cancellationToken).ConfigureAwait(false);
            byte[]? beta = null;
            byte[]? betaSignature = null;
            // Beta files are required only for StablePlusBeta; in other modes they are not read
            // even if present.
            if (metadata.Mode == Models.Ai.RepositoryV2.AiRepositoryMode.StablePlusBeta)
            {
                beta = await Required(directory, "beta.json", cancellationToken).ConfigureAwait(false);
                betaSignature = await Required(directory, "beta.sig", cancellationToken).ConfigureAwait(false);
            }
            // The hash is compared ordinally, so its letter case must match what Sha256Hex
            // produces, or the bundle is rejected.
            if (!string.Equals(AiRepositoryPathSafety.Sha256Hex(catalog), metadata.CatalogHash, StringComparison.Ordinal)) return null;
            return new AiRepositoryLkgBundle(metadata, new AiRepositoryCandidateBytes(catalog, catalogSignature, stable, stableSignature, beta, betaSignature));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public async Task CommitAsync(AiRepositoryLkgMetadata metadata, AiRepositoryCandidateBytes bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.Combine(_root, "lkg", "revisions"));
        // For example, revision 42 with hash "abcdef0123456789…" in Stable mode gives
        // "R000042-abcdef012345-stable"; any other mode ends in "-beta". A hash shorter than 12
        // characters throws here.
        var bundleName = $"R{metadata.CatalogRevision:000000}-{metadata.CatalogHash[..12]}-{(metadata.Mode == Models.Ai.RepositoryV2.AiRepositoryMode.Stable ? "stable" : "beta")}";
        var finalDirectory = BundlePath(bundleName);
        // An existing folder with the same name is reused as is, and the passed bytes are ignored;
        // only the pointer is rewritten.
        if (!Directory.Exists(finalDirectory))
        {
            // The leading dot and GUID keep the staging name unique and distinct from committed
            // bundle names.
            var staging = BundlePath($".{bundleName}.{Guid.NewGuid():N}.staging");
            Directory.CreateDirectory(staging);
            try
            {
                // A null required array makes the write throw, and the catch removes the staging
                // folder.
                await Write(staging, "catalog.json", bytes.Catalog!, cancellationToken).ConfigureAwait(false);
                await Write(staging, "catalog.sig", bytes.CatalogSignature!, cancellationToken).ConfigureAwait(false);
                await Write(staging, "stable.json", bytes.Stable!, cancellationToken).ConfigureAwait(false);
                await Write(staging, "stable.sig", bytes.StableSignature!, cancellationToken).ConfigureAwait(false);
                // A StablePlusBeta commit needs both beta arrays here, since LoadAsync requires
                // both beta files.
                if (bytes.Beta is not null && bytes.BetaSignature is not null)
                {
                    await Write(staging, "beta.json", bytes.Beta, cancellationToken).ConfigureAwait(false);
                    await Write(staging, "beta.sig", bytes.BetaSignature, cancellationToken).ConfigureAwait(false);
                }
                var committed = metadata with { BundleDirectory = bundleName };
                await Write(staging, "metadata.json", JsonSerializer.SerializeToUtf8Bytes(committed, JsonOptions), cancellationToken).ConfigureAwait(false);
                // The bundle appears under its final name only after metadata.json is written, so
                // a half-written bundle is never there to be found.
                Directory.Move(staging, finalDirectory);
            }
            catch
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
                throw;
            }
        }
        Directory.CreateDirectory(Path.Combine(_root, "lkg"));
        var active = Path.Combine(_root, "lkg", "active.json");
        var temporary = active + $".{Guid.NewGuid():N}.tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(new ActivePointer(bundleName), JsonOptions), cancellationToken).ConfigureAwait(false);
        // Replacing the pointer by a move means readers see either the old pointer or the new one,
        // never a partial file.
        File.Move(temporary, active, overwrite: true);
    }

    private string BundlePath(string name)
    {
        var path = Path.GetFullPath(Path.Combine(_root, "lkg", "revisions", name));
        // The trailing separator stops a sibling such as "revisions2" from passing the prefix
        // check.
        var parent = Path.GetFullPath(Path.Combine(_root, "lkg", "revisions")) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe LKG bundle path.");
        return path;
    }

    private static async Task<byte[]> Required(string directory, string name, CancellationToken cancellationToken)
    {
        var path = Path.Combine(directory, name);
        // Throws IOException rather than returning null so that LoadAsync's single catch covers an
        // incomplete bundle.
        if (!File.Exists(path)) throw new IOException("Incomplete LKG bundle.");
        return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
    }

    private static async Task Write(string directory, string name, byte[] bytes, CancellationToken cancellationToken) =>
        await File.WriteAllBytesAsync(Path.Combine(directory, name), bytes, cancellationToken).ConfigureAwait(false);
}
