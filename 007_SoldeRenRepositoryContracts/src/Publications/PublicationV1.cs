/*
 * A publication record with four required members. The detector recognises it only when no other
 * member is present, and createdAt stays an unparsed string.
 */
using System.Text.Json.Serialization;

namespace SoldeRen.Repository.Contracts.Publications;

public sealed class PublicationV1
{
    [JsonPropertyName("publicationId")]
    public required string PublicationId { get; init; }

    [JsonPropertyName("productId")]
    public required string ProductId { get; init; }

    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonPropertyName("createdAt")]
    public required string CreatedAt { get; init; }
}
