/*
 * One section of an output package, ordered by SortOrder, with optional points, a source link, an
 * asset path and a render profile. Its visibility flags for students, teachers and documentation
 * all default to true, so a new section counts as visible to every audience until one of them is
 * cleared.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class DocumentOutputSection
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public int? Points { get; set; }
    public string? SourceId { get; set; }
    public string? SourceKind { get; set; }
    public bool StudentVisible { get; set; } = true;
    public bool TeacherVisible { get; set; } = true;
    public bool DocumentationVisible { get; set; } = true;
    public bool PageBreakBefore { get; set; }
    public string? DocumentRenderProfile { get; set; }
    public string? DocumentRenderProfileSource { get; set; }
    public bool DocumentStructuredRendererUsed { get; set; }
    public string? OriginalAssetPath { get; set; }
    public string? SourceAttribution { get; set; }
    public string? SourceRepresentation { get; set; }
}
