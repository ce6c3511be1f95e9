/*
 * A plain record for one activity reference: Kind and DisplayLabel start as empty strings, the
 * title, page, exercise and id fields stay null until set, and SortOrder gives its place.
 */
namespace NorraVio.Models;

public sealed class ActivityReference
{
    public string Kind { get; set; } = string.Empty;
    public string DisplayLabel { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? SourceTitle { get; set; }
    public string? Page { get; set; }
    public string? Exercise { get; set; }
    public string? WorksheetId { get; set; }
    public string? WorksheetSectionId { get; set; }
    public string? MaterialId { get; set; }
    public int SortOrder { get; set; }
}
