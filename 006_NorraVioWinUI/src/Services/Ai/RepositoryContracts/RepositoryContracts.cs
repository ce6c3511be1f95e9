/*
 * Immutable records describe how a repository artifact is fetched and installed: a failure code
 * with message text, progress counts, per-file and per-artifact size and SHA-256 entries, and a
 * receipt that embeds those entries alongside package and catalog details.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed record RepositoryArtifactAcquisitionFailure(
    RepositoryArtifactAcquisitionError Code,
    string SafeMessage);

/// <summary>
/// TotalBytes is nullable, so progress can report bytes received when no total is known.
/// </summary>
public sealed record RepositoryArtifactAcquisitionProgress(
    string Stage,
    long BytesReceived,
    long? TotalBytes);

public sealed record RepositoryArtifactInstalledFile(
    string RelativePath,
    long SizeBytes,
    string Sha256);

public sealed record RepositoryInstalledArtifact(
    string Role,
    string FileName,
    long SizeBytes,
    string Sha256,
    bool IsPrimary);

/// <summary>
/// Required members must be set in an object initializer; only PackageVersion and SourceUri may be
/// left null.
/// </summary>
public sealed record RepositoryArtifactReceipt
{
    public required string PackageId { get; init; }
    public required string PackageType { get; init; }
    public string? PackageVersion { get; init; }
    public required long CatalogRevision { get; init; }
    public required string ManifestSha256 { get; init; }
    public required DateTimeOffset InstalledAtUtc { get; init; }
    public required string Role { get; init; }
    public required string FileName { get; init; }
    public required string ExpectedSha256 { get; init; }
    public required string ActualSha256 { get; init; }
    public required long ExpectedSizeBytes { get; init; }
    public required long ActualSizeBytes { get; init; }
    public required string DeliveryFormat { get; init; }
    public required string InstallationPath { get; init; }
    public string? SourceUri { get; init; }
    /// <summary>
    /// These lists default to empty arrays, so an initializer that omits them yields empty lists
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> EntryPoints { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RepositoryArtifactInstalledFile> Files { get; init; } = Array.Empty<RepositoryArtifactInstalledFile>();
    public IReadOnlyList<RepositoryInstalledArtifact> Artifacts { get; init; } = Array.Empty<RepositoryInstalledArtifact>();
}
