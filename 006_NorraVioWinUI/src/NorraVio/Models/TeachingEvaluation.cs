/*
 * Holds one evaluation record that moves through several stages: AI feedback, a privacy pass, a
 * student feedback draft and its review. Each stage is tracked by its own text, status string and
 * timestamp. Modes and statuses are free strings rather than enums, so a new instance starts as
 * "StudentWorkReview", "Assignment" and "Draft", and any other value is accepted unchecked. The
 * context item and review target fields refer to other records only by Id.
 */
using System;

namespace NorraVio.Models;

public sealed class TeachingEvaluation : EntityBase
{
    /// <summary>
    /// Non-null but empty by default; it holds a reference string, not the payload itself.
    /// </summary>
    public string EncryptedPayloadReference { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string EvaluationMode { get; set; } = "StudentWorkReview";
    public string EvaluationType { get; set; } = "Assignment";
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string? WorksheetId { get; set; }
    public string? MaterialId { get; set; }
    public DateTime? EvaluationDate { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public string? AssignmentTitle { get; set; }
    public string? EvaluationObjectives { get; set; }
    public string? EvaluationStandards { get; set; }
    public string? Notes { get; set; }
    public string? AssignmentContextItemId { get; set; }
    public string? SolutionContextItemId { get; set; }
    public string? EvaluationStandardsContextItemId { get; set; }
    public string? StudentWorkContextItemId { get; set; }
    public string? TeachingMaterialContextItemId { get; set; }
    public string Status { get; set; } = "Draft";
    public string? StudentProfileId { get; set; }
    public string? StudentAlias { get; set; }
    public bool AutoAssignStudent { get; set; }
    public string? TeacherNotes { get; set; }
    public string? ReviewFocus { get; set; }
    public string? ReviewTargetType { get; set; }
    public string? ReviewTargetId { get; set; }
    public string? ReviewTargetSource { get; set; }
    public string? ManualObservation { get; set; }
    public string? AiFeedbackText { get; set; }
    public DateTime? AiFeedbackCreatedAt { get; set; }
    public string? AiFeedbackStatus { get; set; }
    public string? FilteredStudentText { get; set; }
    public string? PrivacyPassReportId { get; set; }
    /// <summary>
    /// PrivacyPassCompleted is separate from PrivacyPassStatus and PrivacyPassCompletedAt, and
    /// nothing here keeps them in step.
    /// </summary>
    public bool PrivacyPassCompleted { get; set; }
    public string? PrivacyPassStatus { get; set; }
    public DateTime? PrivacyPassCompletedAt { get; set; }
    public string? StudentFeedbackDraftText { get; set; }
    public DateTime? StudentFeedbackCreatedAt { get; set; }
    public string? StudentFeedbackStatus { get; set; }
    public string? StudentFeedbackParseStatus { get; set; }
    /// <summary>
    /// The draft and the reviewed text are kept in separate fields, so recording a review does not
    /// overwrite the draft.
    /// </summary>
    public string? StudentFeedbackReviewedText { get; set; }
    public string? StudentFeedbackReviewStatus { get; set; }
    public DateTime? StudentFeedbackReviewedAt { get; set; }
    public string? StudentFeedbackReviewerNote { get; set; }
}
