/*
 * Immutable description of an artifact's origin: provider and repository are required, while
 * revision, file, release and asset may stay null.
 */
namespace SoldeRen.Repository.Contracts.Artifacts;

using SoldeRen.Repository.Contracts.Enums;

public sealed class PrimarySourceV1
{
    public required PrimarySourceProviderV1 Provider { get; init; }

    public required string Repository { get; init; }

    public string? Revision { get; init; }

    public string? File { get; init; }

    public string? Release { get; init; }

    public string? Asset { get; init; }
}
