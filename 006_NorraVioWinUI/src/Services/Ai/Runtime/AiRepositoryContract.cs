/*
 * Fixes the identity, schema version, catalog address and local cache location of the V2 model
 * repository, and checks URIs against them. Relative paths first pass a text screen. They are then
 * resolved against the base URI, and the result is rejected unless it keeps HTTPS, the base host
 * and the base path prefix.
 */
using System;
using System.IO;
using System.Linq;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public static class AiRepositoryContract
{
    public const AiRepositoryGeneration Generation = AiRepositoryGeneration.V2;
    public const int SchemaVersion = 2;
    public const string RepositoryId = "norravio-model-repository";

    // HTTPS only. Absolute URIs are never accepted as repository paths.
    public const string BaseUrl = "https://downloads.model-repository.example/models/v2/";
    public const string CatalogUrl = BaseUrl + "catalog.json";

    public const string CacheRelativePath = "AiRepository/v2";
    public const string ResetMarkerName = "aiRepositoryV2ResetCompleted";

    public static Uri BaseUri { get; } = new(BaseUrl, UriKind.Absolute);
    public static Uri CatalogUri { get; } = new(CatalogUrl, UriKind.Absolute);

    /// <summary>
    /// Null gives false. The whole absolute URI must equal the catalog address, ignoring case, so
    /// an added query or fragment does not match.
    /// </summary>
    public static bool IsOfficialCatalogUri(Uri uri) =>
        uri is not null
        && uri.IsAbsoluteUri
        && string.Equals(uri.AbsoluteUri, CatalogUrl, StringComparison.OrdinalIgnoreCase);

    public static Uri ResolveRepositoryRelativePath(string relativePath)
    {
        // Rejects blank input and anything that parses as an absolute URI. It also rejects
        // backslashes and any "." or ".." segment, so "a/../b" fails before it is resolved.
        if (string.IsNullOrWhiteSpace(relativePath)
            || Uri.TryCreate(relativePath, UriKind.Absolute, out _)
            || relativePath.Contains('\\', StringComparison.Ordinal)
            || relativePath.Split('/').Any(segment => segment is "." or ".."))
        {
            throw new InvalidDataException(
                "Repository path must be a safe relative V2 path.");
        }

        // The base ends in "/", so "pkg/model.bin" resolves to the base path followed by
        // "pkg/model.bin". The checks below reject any result that lands outside that prefix.
        var resolved = new Uri(BaseUri, relativePath);
        // The path prefix is compared ordinally and case-sensitively, while the scheme and host
        // are compared ignoring case.
        if (!string.Equals(resolved.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(resolved.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase)
            || !resolved.AbsolutePath.StartsWith(BaseUri.AbsolutePath, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Repository path resolved outside the trusted V2 repository.");
        }

        return resolved;
    }
}

public sealed class AiRepositoryV2IntegrationRequiredException : InvalidOperationException
{
    public AiRepositoryV2IntegrationRequiredException()
        : base("The V2 catalog and snapshot validation pipeline is required " + "before remote package operations can continue.")
    {
    }
}
