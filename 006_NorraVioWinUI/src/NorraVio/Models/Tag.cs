/*
 * A named tag with an optional localized name and type; ArtifactTag rows refer to it by TagId.
 */
namespace NorraVio.Models;

public sealed class Tag : IEntity
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? LocalizedName { get; set; }
    public string? TagType { get; set; }
    public DateTime CreatedAt { get; set; }
}
