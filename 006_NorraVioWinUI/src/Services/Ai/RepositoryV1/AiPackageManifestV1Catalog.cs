/*
 * Turns repository manifest candidates into a catalog of accepted packages and a list of failures.
 * Each candidate passes a path check, then signature verification over its raw bytes, then parsing
 * by the reader. The first failing step records its failure and skips the remaining steps.
 * Accepted entries that share a package id and version are then all dropped, and the rest are
 * sorted for display.
 */
using System.Text.Json;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public sealed record AiPackageManifestV1CatalogCandidate(
    string ManifestPath,
    byte[] ManifestBytes,
    byte[] Signature,
    string SigningKeyId,
    string SigningAlgorithm);

public sealed record AiPackageManifestV1CatalogEntry(
    AiPackageManifestV1 Manifest,
    string ManifestPath);

public sealed record AiPackageManifestV1Catalog(
    IReadOnlyList<AiPackageManifestV1CatalogEntry> Packages,
    IReadOnlyList<AiPackageManifestV1Failure> Rejected);

public sealed class AiPackageManifestV1CatalogBuilder : IAiPackageManifestV1CatalogBuilder
{
    private IAiPackageManifestV1Reader _reader;
    private IAiPackageManifestV1IntegrityVerifier _integrity;

    public AiPackageManifestV1CatalogBuilder(
        IAiPackageManifestV1Reader reader,
        IAiPackageManifestV1IntegrityVerifier integrity)
    {
        _reader = reader;
        _integrity = integrity;
    }

    public AiPackageManifestV1Catalog Build(IEnumerable<AiPackageManifestV1CatalogCandidate> candidates)
    {
        var valid = new List<AiPackageManifestV1CatalogEntry>();
        var rejected = new List<AiPackageManifestV1Failure>();

        // Order matters: the signature is checked on the raw bytes before parsing, so bytes that
        // fail verification are never passed to the reader.
        foreach (AiPackageManifestV1CatalogCandidate candidate in candidates)
        {
            if (!AiPackageManifestV1Path.IsSafe(candidate.ManifestPath))
            {
                rejected.Add(new AiPackageManifestV1Failure(
                    AiPackageManifestV1Error.UnsafePath,
                    "A repository manifest path is unsafe."));
                continue;
            }
            AiPackageManifestV1Failure? signature = _integrity.VerifyManifestSignature(
                candidate.ManifestBytes,
                candidate.Signature,
                candidate.SigningKeyId,
                candidate.SigningAlgorithm);
            if (signature is not null) { rejected.Add(signature); continue; }
            AiPackageManifestV1Result<AiPackageManifestV1> parsed = _reader.Read(candidate.ManifestBytes);
            if (!parsed.Success) { rejected.Add(parsed.Failure!); continue; }
            valid.Add(new AiPackageManifestV1CatalogEntry(parsed.Value!, candidate.ManifestPath));
        }

        // The key joins id and version with "|" and ignores case, so "Pkg|1.0" and "pkg|1.0"
        // collide. Every entry in a colliding group is removed, none is kept. One failure is added
        // per group. ToArray fixes the groups before RemoveAll changes the list.
        foreach (var duplicate in valid
            .GroupBy(x => x.Manifest.PackageId + "|" + x.Manifest.PackageVersion, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .ToArray())
        {
            valid.RemoveAll(x => string.Equals(
                x.Manifest.PackageId + "|" + x.Manifest.PackageVersion,
                duplicate.Key,
                StringComparison.OrdinalIgnoreCase));
            rejected.Add(new AiPackageManifestV1Failure(
                AiPackageManifestV1Error.SchemaInvalid,
                "The repository contains ambiguous package versions."));
        }

        // Sorts by package type, then display name (ordinal, case-sensitive), then version
        // descending by CompareVersions. Rejected stays in input order, with any duplicate
        // failures after the per-candidate ones.
        return new AiPackageManifestV1Catalog(
            valid
                .OrderBy(x => x.Manifest.PackageType)
                .ThenBy(x => x.Manifest.DisplayName, StringComparer.Ordinal)
                .ThenByDescending(x => x.Manifest.PackageVersion,
                    Comparer<string>.Create(AiPackageManifestV1Policy.CompareVersions))
                .ToArray(),
            rejected);
    }
}
