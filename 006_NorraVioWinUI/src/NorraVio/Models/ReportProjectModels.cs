/*
 * Defines the shape a report project is stored in. A project holds its settings, its evidence
 * sources and one entry per student. Each student entry keeps its generation status, the generated
 * and teacher-edited texts, error details, length measurements and a list of evidence snapshots. A
 * snapshot records the instructions, notes, length limit, evaluation evidence, combine-feedback
 * items, reference mode and pronoun set as they stood at CapturedAtUtc, along with version strings
 * for the name token, prompt and length contracts. Combine-feedback data groups the imported
 * feedback sources, each carrying its own entries, plus any warnings.
 */
using NorraVio.Models.TextExtraction;

namespace NorraVio.Models;

/// <summary>
/// Report Wizard normalized project schema.
/// </summary>
public sealed class CombineFeedbackProjectData
{
    /// <summary>
    /// Each FeedbackSource holds its own imported entries with their match state, so this list
    /// carries the whole import.
    /// </summary>
    public List<FeedbackSource> Sources { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// One feedback text with the source id and entry id it is recorded against, and an optional
/// subject.
/// </summary>
public sealed class CombineFeedbackEvidenceItem
{
    public string? Subject { get; set; }

    public string SourceId { get; set; } = string.Empty;

    public string EntryId { get; set; } = string.Empty;

    public string FeedbackText { get; set; } = string.Empty;
}

public sealed class ReportLengthConstraint
{
    /// <summary>
    /// Nullable, so a constraint object can exist with no number set.
    /// </summary>
    public int? Value { get; set; }

    public ReportLengthUnit Unit { get; set; }
}

public sealed class ReportEvidenceSourceReference
{
    public ReportEvidenceSourceType SourceType { get; set; }

    public string SourceId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}

public sealed class ReportEvaluationEvidence
{
    public string EvaluationId { get; set; } = string.Empty;

    public string EvaluationTitle { get; set; } = string.Empty;

    public DateTime? EvaluationDate { get; set; }

    public string? RelevantAssessmentSummary { get; set; }

    public string? TeacherObservations { get; set; }
}

public sealed class ReportEvidenceSnapshot
{
    public string StudentId { get; set; } = string.Empty;

    public ReportType ReportType { get; set; }

    public List<ReportEvidenceSourceReference> Sources { get; set; } = new();

    /// <summary>
    /// These defaults apply to new instances only: the prompt contract starts at "2" while the
    /// other two start at "1".
    /// </summary>
    public string StudentNameTokenVersion { get; set; } = "1";

    public string PromptContractVersion { get; set; } = "2";

    public string LengthContractVersion { get; set; } = "1";

    /// <summary>
    /// Stays at default(DateTime) unless assigned.
    /// </summary>
    public DateTime CapturedAtUtc { get; set; }

    public string? TeacherNotesSnapshot { get; set; }

    public ReportEvaluationEvidence? EvaluationEvidence { get; set; }

    public List<CombineFeedbackEvidenceItem> CombineFeedbackItems { get; set; } = new();

    /// <summary>
    /// Kept as a separate list from the items above, so the ids can be recorded even when they do
    /// not line up one-to-one with the items.
    /// </summary>
    public List<string> CombineFeedbackSourceIds { get; set; } = new();

    public string? GlobalInstructionsSnapshot { get; set; }

    public string? IndividualInstructionsSnapshot { get; set; }

    public ReportLengthConstraint? LengthConstraintSnapshot { get; set; }

    public ReportEvidenceAvailability EvidenceAvailability { get; set; }

    public StudentReferenceMode ReferenceModeSnapshot { get; set; }

    public StudentPronounSet PronounSetSnapshot { get; set; }
}

public sealed class ReportStudentEntry
{
    public string StudentId { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public string? IndividualInstructions { get; set; }

    public string? TeacherNotes { get; set; }

    public List<string> ValidationWarnings { get; set; } = new();

    public ReportGenerationStatus GenerationStatus { get; set; }

    /// <summary>
    /// Generated text and the teacher's edit live in separate fields, so an edit does not overwrite
    /// the generated output.
    /// </summary>
    public string? GeneratedContent { get; set; }

    public string? TeacherEditedContent { get; set; }

    public string? ErrorCategory { get; set; }

    public string? SafeErrorMessage { get; set; }

    /// <summary>
    /// A list, so an entry can hold more than one snapshot.
    /// </summary>
    public List<ReportEvidenceSnapshot> EvidenceSnapshots { get; set; } = new();

    public DateTime? LastGenerationAtUtc { get; set; }

    /// <summary>
    /// These flags and the two measured lengths record whether a length expansion was tried and
    /// accepted, and the lengths measured before and after it.
    /// </summary>
    public bool LengthExpansionAttempted { get; set; }

    public bool LengthExpansionAccepted { get; set; }

    public int InitialMeasuredLength { get; set; }

    public int FinalMeasuredLength { get; set; }
}

public sealed class ReportProject
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public ReportType ReportType { get; set; }

    public string ClassroomId { get; set; } = string.Empty;

    public DateTime ReportDate { get; set; }

    public string? GlobalInstructions { get; set; }

    public ReportLengthConstraint? LengthConstraint { get; set; }

    public CombineFeedbackProjectData? CombineFeedbackData { get; set; }

    /// <summary>
    /// Project-level sources; each snapshot keeps its own Sources list apart from this one.
    /// </summary>
    public List<ReportEvidenceSourceReference> EvidenceSources { get; set; } = new();

    public List<ReportStudentEntry> StudentEntries { get; set; } = new();

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
