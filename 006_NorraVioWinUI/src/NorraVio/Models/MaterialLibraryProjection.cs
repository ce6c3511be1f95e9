namespace NorraVio.Models;

/// <summary>
/// One row of the material library search: display texts with their fallbacks already applied.
/// </summary>
public sealed class MaterialLibraryProjection
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string SubjectText { get; set; } = string.Empty;
    public string MaterialType { get; set; } = string.Empty;
    public string TargetGroup { get; set; } = string.Empty;
    public string ContentPreview { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
