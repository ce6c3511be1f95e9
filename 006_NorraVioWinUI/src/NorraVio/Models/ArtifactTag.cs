/*
 * Links one artifact to one tag through their string ids.
 */
namespace NorraVio.Models;

public sealed class ArtifactTag : IEntity
{
    public string Id { get; set; } = "";
    public string ArtifactId { get; set; } = "";
    public string TagId { get; set; } = "";
}
