namespace NorraVio.WinUI.Models;

/// <summary>
/// One part of a prepared material, as stored in prepared_material_segments. TextStart and
/// TextLength are offsets into the material's source text and stay null when unknown.
/// </summary>
public sealed class PreparedMaterialSegment
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string MaterialId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public PreparedSegmentRole Role { get; set; } = PreparedSegmentRole.ContentSource;
    public int? TextStart { get; set; }
    public int? TextLength { get; set; }
    public string? TranscriptReference { get; set; }
    public string? OriginalAssetReference { get; set; }
    public string? PageReference { get; set; }
    public string? CropReference { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> TopicTags { get; set; } = new();
    public List<string> ConceptTags { get; set; } = new();
    public string? LearningObjectiveHints { get; set; }
    public PreparedSegmentReviewState ReviewState { get; set; } = PreparedSegmentReviewState.Proposed;
    public bool IsTeacherEdited { get; set; }
    public bool IsPinned { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
