/*
 * Shapes for a model manifest: display and capability data, the runtime family it needs with an
 * optional minimum version, hardware requirements, and its artifacts.
 */
using System.Collections.Generic;
using SoldeRen.Repository.Contracts.Artifacts;

namespace SoldeRen.Repository.Contracts.Models;

public sealed class ModelManifestV1
{
    public int SchemaVersion { get; init; }
    public required string PackageId { get; init; }
    public required string DisplayName { get; init; }
    public required IReadOnlyList<string> Capabilities { get; init; }
    public required string RuntimeFamily { get; init; }
    public string? MinimumRuntimeVersion { get; init; }
    public required ModelRequirementsV1 Requirements { get; init; }
    public required IReadOnlyList<ArtifactV1> Artifacts { get; init; }
}

public sealed class ModelRequirementsV1
{
    /// <summary>
    /// Both byte thresholds are optional; a null leaves the threshold unset and is omitted from
    /// written JSON.
    /// </summary>
    public long? MinSystemRamBytes { get; init; }
    public long? MinDedicatedVramBytes { get; init; }
}
