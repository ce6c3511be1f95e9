/*
 * Immutable download URI and delivery format; object initializers must set both.
 */
namespace SoldeRen.Repository.Contracts.Artifacts;

using SoldeRen.Repository.Contracts.Enums;

public sealed class ArtifactDistributionV1
{
    public required string DownloadUri { get; init; }

    public required ArtifactDeliveryFormatV1 DeliveryFormat { get; init; }
}
