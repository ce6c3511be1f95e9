/*
 * Parses a version-1 repository index JSON document into an immutable list of releases, each
 * holding a package id and version, archive size and SHA-256, and three URLs resolved against the
 * index location. Parse walks the root object, rejects unknown properties, requires schemaVersion
 * 1, and maps every "releases" element through Release, which validates fields and resolves URLs
 * with AiRepositoryV1Contract.ResolveRelative. The helpers report problems by throwing, and Parse
 * turns those exceptions into failure results: malformed JSON becomes InvalidJson and any other
 * mismatch becomes SchemaInvalid. The acquisition record pairs a parsed index with a catalog, or
 * carries a failure message.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public sealed record AiRepositoryIndexV1Release
(
    string PackageId,
    string PackageVersion,
    Uri ManifestUri,
    Uri SignatureUri,
    Uri ArchiveUri,
    long ArchiveSizeBytes,
    string ArchiveSha256
);

public sealed record AiRepositoryIndexV1
(
    DateTimeOffset GeneratedAt,
    IReadOnlyList<AiRepositoryIndexV1Release> Releases
);

public static class AiRepositoryV1Contract
{
    public const string IndexUrl =
        "https://downloads.modelrepo.example/models/v2/index.json";

    public static Uri IndexUri { get; } = new(IndexUrl, UriKind.Absolute);

    /// <summary>
    /// Input is rejected before resolution if it is blank, absolute, contains a backslash, or has a
    /// "." or ".." segment; the resolved result must then pass a second check.
    /// </summary>
    public static Uri ResolveRelative(Uri indexUri, string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || Uri.TryCreate(value, UriKind.Absolute, out _)
            || value.Contains('\\')
            || value.Split('/').Any(part => part is "." or ".."))
        {
            throw new InvalidDataException(
                "A repository index URL is not a safe relative URL.");
        }

        var resolved = new Uri(indexUri, value);
        // Keeps the index path up to and including its last slash, so an index at
        // "/models/v2/index.json" gives the base "/models/v2/", and "pkg/a.json" resolves to
        // "/models/v2/pkg/a.json", which passes.
        var basePath = indexUri.AbsolutePath[
            ..(indexUri.AbsolutePath.LastIndexOf('/') + 1)];

        // These checks look at the resolved URI rather than the input text: it must be HTTPS, on
        // the index host ignoring case, and under the base directory.
        if (resolved.Scheme != Uri.UriSchemeHttps
            || !string.Equals(resolved.Host, indexUri.Host,
                   StringComparison.OrdinalIgnoreCase)
            || !resolved.AbsolutePath.StartsWith(
                   basePath, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "A repository index URL resolves outside the official repository.");
        }

        return resolved;
    }
}

public sealed class AiRepositoryIndexV1Parser : IAiRepositoryIndexV1Parser
{
    /// <summary>
    /// Property names are matched case-sensitively by the default string comparer; any other name
    /// fails the object in Only.
    /// </summary>
    private static readonly HashSet<string> RootProperties =
    [
        "schemaVersion", "generatedAt", "releases"
    ];

    private static readonly HashSet<string> ReleaseProperties =
    [
        "packageId", "packageVersion", "manifestUrl", "signatureUrl",
        "archiveUrl", "archiveSizeBytes", "archiveSha256"
    ];

    public AiPackageManifestV1Result<AiRepositoryIndexV1> Parse(
        ReadOnlyMemory<byte> bytes, Uri? indexUri = null)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail("The repository index must be an object.");
            // Runs before the version check, so an extra root property is reported as a schema
            // mismatch even when schemaVersion is not 1.
            Only(root, RootProperties);
            if (Int(root, "schemaVersion") != 1)
                return Fail("Only repository index schemaVersion 1 is supported.");

            // A missing, blank or unparseable timestamp throws, and the exception filter below
            // reports it as a schema error.
            var generatedAt = DateTimeOffset.Parse(
                String(root, "generatedAt"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
            var baseUri = indexUri ?? AiRepositoryV1Contract.IndexUri;
            // A missing or non-array "releases" makes this throw, and the exception is reported
            // as a schema error.
            var releases = Required(root, "releases").EnumerateArray()
                .Select(item => Release(item, baseUri)).ToArray();

            // Duplicates are compared ignoring case, so "1.0.0-RC" and "1.0.0-rc" of the same
            // package count as one version; packageId cannot contain "|", so the joined key is
            // unambiguous.
            if (releases
                .GroupBy(item => $"{item.PackageId}|{item.PackageVersion}",
                    StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() > 1))
            {
                return Fail("The repository index contains duplicate package versions.");
            }

            return AiPackageManifestV1Result<AiRepositoryIndexV1>.Ok(
                new AiRepositoryIndexV1(generatedAt, releases));
        }
        catch (JsonException)
        {
            return AiPackageManifestV1Result<AiRepositoryIndexV1>.Fail(
                AiPackageManifestV1Error.InvalidJson,
                "The repository index is not valid JSON.");
        }
        catch (Exception exception) when (exception is InvalidDataException or
            FormatException or OverflowException or InvalidOperationException)
        {
            return Fail("The repository index does not match schemaVersion 1.");
        }
    }

    /// <summary>
    /// Reads all scalar fields first, so a missing one throws before any pattern runs. The id must
    /// be 3 to 120 lowercase alphanumeric segments joined by single hyphens, e.g. "tiny-model-2".
    /// The version is semver-shaped without leading zeros, e.g. "1.10.0-beta.1+build.5". The hash
    /// is 64 lowercase hex characters, and the size is at least 1.
    /// </summary>
    private static AiRepositoryIndexV1Release Release(
        JsonElement item, Uri indexUri)
    {
        Only(item, ReleaseProperties);
        var packageId = String(item, "packageId");
        var packageVersion = String(item, "packageVersion");
        var sha256 = String(item, "archiveSha256");
        var size = Int64(item, "archiveSizeBytes");
        if (!Regex.IsMatch(packageId, "^[a-z0-9]+(?:-[a-z0-9]+)*$") ||
            packageId.Length is < 3 or > 120 ||
            !Regex.IsMatch(packageVersion,
                @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$") ||
            !Regex.IsMatch(sha256, "^[0-9a-f]{64}$") ||
            size < 1)
        {
            throw new InvalidDataException();
        }

        return new AiRepositoryIndexV1Release(packageId, packageVersion,
            AiRepositoryV1Contract.ResolveRelative(indexUri,
                String(item, "manifestUrl")),
            AiRepositoryV1Contract.ResolveRelative(indexUri,
                String(item, "signatureUrl")),
            AiRepositoryV1Contract.ResolveRelative(indexUri,
                String(item, "archiveUrl")), size, sha256);
    }

    private static void Only(JsonElement objectValue,
        HashSet<string> names)
    {
        foreach (var property in objectValue.EnumerateObject())
        {
            if (!names.Contains(property.Name)) throw new InvalidDataException();
        }
    }

    private static JsonElement Required(JsonElement objectValue, string name)
    {
        if (!objectValue.TryGetProperty(name, out var value))
            throw new InvalidDataException();
        return value;
    }

    private static string String(JsonElement objectValue, string name)
    {
        var value = Required(objectValue, name);
        // Whitespace-only strings are rejected along with empty ones, so every returned value has
        // visible text.
        if (value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException();
        return value.GetString()!;
    }

    private static int Int(JsonElement objectValue, string name)
    {
        // TryGetInt32 returns false for fractions or out-of-range numbers and throws on
        // non-numbers; both end as schema errors.
        if (!Required(objectValue, name).TryGetInt32(out var value))
            throw new InvalidDataException();
        return value;
    }

    private static long Int64(JsonElement objectValue, string name)
    {
        if (!Required(objectValue, name).TryGetInt64(out var value))
            throw new InvalidDataException();
        return value;
    }

    private static AiPackageManifestV1Result<AiRepositoryIndexV1> Fail(
        string message) =>
        AiPackageManifestV1Result<AiRepositoryIndexV1>.Fail(
            AiPackageManifestV1Error.SchemaInvalid, message);
}

public sealed record AiRepositoryIndexV1Acquisition(
    AiRepositoryIndexV1? Index,
    AiPackageManifestV1Catalog? Catalog,
    string? Failure)
{
    /// <summary>
    /// True only when both parts are present and no failure message was set.
    /// </summary>
    public bool Success => Index is not null && Catalog is not null && Failure is null;
}
