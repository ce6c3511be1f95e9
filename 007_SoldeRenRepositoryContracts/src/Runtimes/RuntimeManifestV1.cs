/*
 * Describes one runtime package build: family and version, target platform, architecture and
 * backend, named entry points, a primary artifact, and optional supporting artifacts.
 */
using System.Collections.Generic;
using SoldeRen.Repository.Contracts.Artifacts;

namespace SoldeRen.Repository.Contracts.Runtimes;

public sealed class RuntimeManifestV1
{
    public int SchemaVersion { get; init; }
    public required string PackageId { get; init; }
    public required string DisplayName { get; init; }
    public required string RuntimeFamily { get; init; }
    public required string RuntimeVersion { get; init; }
    public required string Platform { get; init; }
    public required string Architecture { get; init; }
    public required string Backend { get; init; }
    public required IReadOnlyDictionary<string, string> EntryPoints { get; init; }
    public required ArtifactV1 Artifact { get; init; }
    /// <summary>
    /// Not among the detector's required runtime members, and left out of written JSON when null.
    /// </summary>
    public IReadOnlyList<ArtifactV1>? SupportingArtifacts { get; init; }
}
