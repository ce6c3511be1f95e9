/*
 * The content and metadata of one output document: title and subtitle, the subject, class,
 * sequence and lesson it belongs to, its audience and AI provenance, and the ordered sections to
 * render. Flags and a count record what was filtered out or included. Each new package gets an Id
 * of 32 hex digits from a GUID, and a creation time in UTC.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed class DocumentOutputPackage
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to Teacher, whereas DocumentPrintOptions.Audience starts empty.
    /// </summary>
    public string Audience { get; set; } = "Teacher";
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? GradeLevel { get; set; }
    public string? SchoolYear { get; set; }
    public string? ClassroomName { get; set; }
    public string? SequenceName { get; set; }
    public string? LessonName { get; set; }
    public string? LearningObjective { get; set; }
    /// <summary>
    /// Set in UTC, so it has to be converted before it is shown as local time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public AiContentProvenance? Provenance { get; set; }
    public string DocumentAudienceDebug { get; set; } = string.Empty;
    public int TeacherOnlySectionsFiltered { get; set; }
    public bool SolutionsIncluded { get; set; }
    public bool DidacticRemarksIncluded { get; set; }
    public bool FocusIncluded { get; set; }
    public bool StudentPrivacyAuthorizationVerified { get; set; }
    public List<DocumentOutputSection> Sections { get; set; } = new();
}
