/*
 * Describes feedback imported from an outside source and how it is matched to students. A
 * FeedbackSource holds its ImportedFeedbackEntry rows. Each entry keeps the imported name parts,
 * the feedback text, a match status, the chosen student id with its confidence, a manual-match
 * flag and the candidate students that were considered.
 */
namespace NorraVio.Models;

public sealed class FeedbackMatchCandidate
{
    public string StudentId { get; set; } = string.Empty;

    public string StudentDisplayName { get; set; } = string.Empty;

    public double Confidence { get; set; }
}

public sealed class ImportedFeedbackEntry
{
    public string Id { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;

    public string ImportedStudentName { get; set; } = string.Empty;

    public string? ImportedFirstName { get; set; }

    public string? ImportedLastName { get; set; }

    public string FeedbackText { get; set; } = string.Empty;

    /// <summary>
    /// New entries start Unmatched, included and with no candidates.
    /// </summary>
    public FeedbackMatchStatus MatchStatus { get; set; } = FeedbackMatchStatus.Unmatched;

    public string? MatchedStudentId { get; set; }

    public double MatchConfidence { get; set; }

    public bool IsManualMatch { get; set; }

    public bool IsIncluded { get; set; } = true;

    public List<FeedbackMatchCandidate> Candidates { get; set; } = new();

    /// <summary>
    /// Nullable, so an entry with no known source row keeps null here.
    /// </summary>
    public int? OriginalRowNumber { get; set; }
}

public sealed class FeedbackSource
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public List<ImportedFeedbackEntry> Entries { get; set; } = new();

    public string? Subject { get; set; }

    public string? TeacherLabel { get; set; }

    public FeedbackSourceKind SourceKind { get; set; }

    public string? OriginalFileName { get; set; }

    public DateTime ImportedAt { get; set; }

    public string? SourceHash { get; set; }
}
