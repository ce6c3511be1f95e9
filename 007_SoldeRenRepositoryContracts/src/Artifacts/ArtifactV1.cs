namespace SoldeRen.Repository.Contracts.Artifacts;

/// <summary>
/// One downloadable file of a model or runtime package, pinned by size and SHA-256.
/// </summary>
public sealed class ArtifactV1
{
    public required string Role { get; init; }

    public required string FileName { get; init; }

    public long SizeBytes { get; init; }

    public required string Sha256 { get; init; }

    public ArtifactDistributionV1? Distribution { get; init; }

    public PrimarySourceV1? PrimarySource { get; init; }
}
