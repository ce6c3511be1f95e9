/*
 * A curriculum profile for one subject, which country, region, school type and grade level can
 * narrow. It holds a title, a version label, the source type and reference, and free content text
 * or JSON metadata. SubjectId, Title and SourceType start empty, and every other field may be
 * null.
 */
namespace NorraVio.Models;

public sealed class CurriculumProfile : EntityBase
{
    public string SubjectId { get; set; } = string.Empty;
    public string? CountryCode { get; set; }
    public string? RegionCode { get; set; }
    public string? SchoolType { get; set; }
    public string? GradeLevel { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? VersionLabel { get; set; }
    public string SourceType { get; set; } = string.Empty;
    public string? SourceReference { get; set; }
    public string? ContentText { get; set; }
    public string? MetadataJson { get; set; }
}
