/*
 * Tracks one piece of student work within an evaluation as it passes through text extraction, a
 * privacy pass, feedback drafting and review, and turns those fields into display strings. Each
 * display property is computed on every read from the stored state strings and texts, and draws
 * its labels from StudentFeedbackReviewStatus and TextExtractionStatuses. The state fields are
 * free-form strings, so several checks look for phrases inside them without regard to case. The
 * order of the checks in each getter sets which state wins when more than one applies.
 */
using NorraVio.Models.TextExtraction;

namespace NorraVio.Models;

public sealed class StudentWorkItem : EntityBase
{
    public string EvaluationId { get; set; } = string.Empty;
    public string? EncryptedPayloadReference { get; set; }
    public string? StudentProfileId { get; set; }
    public string? StudentAlias { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// The ProcessingState checks below look for phrases in this text, so its wording affects the
    /// statuses shown.
    /// </summary>
    public string ProcessingState { get; set; } = "Not processed";
    public string TextExtractionStatus { get; set; } = "NotStarted";
    public string? SourceKind { get; set; }
    public string? SourceReferenceId { get; set; }
    public string? SourceDescription { get; set; }
    public bool PrivacyPassCompleted { get; set; }
    public string? PrivacyPassReportId { get; set; }
    public string? PrivacyPassStatus { get; set; }
    public DateTime? PrivacyPassCompletedAt { get; set; }
    public bool ContainsSensitiveSupportData { get; set; }
    public string? ExtractedText { get; set; }
    public string? TextExtractionJobId { get; set; }
    public DateTime? TextExtractedAt { get; set; }
    public string? FilteredText { get; set; }
    public string? FeedbackDraftText { get; set; }
    public DateTime? FeedbackCreatedAt { get; set; }
    public string? FeedbackParseStatus { get; set; }
    public string? ReviewedFeedbackText { get; set; }
    public string? ReviewStatus { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public string? ReviewerNote { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Checks run in priority order. A sensitive flag, or a status containing "Sensitive", wins
    /// even over a completed pass. A completed pass counts as Complete only with both a report id
    /// and filtered text; otherwise it needs review.
    /// </summary>
    public string PrivacyPassDisplayStatus
    {
        get
        {
            if (ContainsSensitiveSupportData ||
                (PrivacyPassStatus?.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return "Sensitive warning";
            }

            if (PrivacyPassCompleted && !string.IsNullOrWhiteSpace(PrivacyPassReportId) && !string.IsNullOrWhiteSpace(FilteredText))
            {
                return "Complete";
            }

            if (PrivacyPassCompleted)
            {
                return "Needs review";
            }

            // Reached only when the pass has not completed: an exact ProcessingState match, or a
            // status that mentions extracted text, maps to extraction required.
            if (string.Equals(ProcessingState, "Text extraction required", StringComparison.OrdinalIgnoreCase) ||
                (PrivacyPassStatus?.Contains("extracted text", StringComparison.OrdinalIgnoreCase) ?? false) ||
                (PrivacyPassStatus?.Contains("no extracted text", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return "Text extraction required";
            }

            // Any other non-blank status counts as needing review, and a blank one means the pass
            // has not run.
            if (!string.IsNullOrWhiteSpace(PrivacyPassStatus))
            {
                return "Needs review";
            }

            return "Not run";
        }
    }

    /// <summary>
    /// A completed privacy pass wins first, then non-blank extracted text, then phrases found in
    /// ProcessingState. The stored TextExtractionStatus code is used only when none of these apply.
    /// </summary>
    public string TextExtractionDisplayStatus
    {
        get
        {
            if (PrivacyPassCompleted)
            {
                return "Text ready";
            }

            if (!string.IsNullOrWhiteSpace(ExtractedText))
            {
                return TextExtractionStatuses.GetLabel("Completed");
            }

            if (ProcessingState.Contains("text extraction required", StringComparison.OrdinalIgnoreCase))
            {
                return TextExtractionStatuses.GetLabel("TextRequired");
            }

            if (ProcessingState.Contains("text extraction not supported", StringComparison.OrdinalIgnoreCase))
            {
                return TextExtractionStatuses.GetLabel("NotSupported");
            }

            return TextExtractionStatuses.GetLabel(TextExtractionStatus);
        }
    }

    /// <summary>
    /// An explicit known review status wins. With none, a non-blank draft reads as "Draft
    /// generated". Example: ReviewStatus null and a non-blank FeedbackDraftText gives "Draft
    /// generated"; with both blank the result is "No draft".
    /// </summary>
    public string FeedbackDisplayStatus
    {
        get
        {
            var normalized = StudentFeedbackReviewStatus.Normalize(ReviewStatus);
            if (!string.Equals(
                    normalized,
                    StudentFeedbackReviewStatus.None,
                    StringComparison.OrdinalIgnoreCase))
            {
                return StudentFeedbackReviewStatus.GetLabel(normalized);
            }

            if (!string.IsNullOrWhiteSpace(FeedbackDraftText))
            {
                return StudentFeedbackReviewStatus.GetLabel(
                    StudentFeedbackReviewStatus.DraftGenerated);
            }

            return "No draft";
        }
    }

    public string ReviewedDisplayStatus
    {
        get
        {
            // Accepted and TeacherEdited both count as reviewed. DraftGenerated, None and unknown
            // values fall back to the text check, where a non-blank reviewed text alone makes the
            // item "Reviewed".
            return StudentFeedbackReviewStatus.Normalize(ReviewStatus) switch
            {
                StudentFeedbackReviewStatus.Accepted => "Reviewed",
                StudentFeedbackReviewStatus.TeacherEdited => "Reviewed",
                StudentFeedbackReviewStatus.Rejected => "Rejected",
                _ => string.IsNullOrWhiteSpace(ReviewedFeedbackText) ? "Not reviewed" : "Reviewed"
            };
        }
    }

    /// <summary>
    /// default(DateTime) yields an empty string. Any other value is turned into local time with
    /// ToLocalTime, which treats an unspecified kind as UTC, and is shown as abbreviated month, day
    /// and four-digit year.
    /// </summary>
    public string UpdatedDisplayText => UpdatedAt == default
        ? ""
        : $"Updated {UpdatedAt.ToLocalTime():MMM d, yyyy}";

    /// <summary>
    /// A blank alias shows a fixed fallback instead of an empty cell; the same pattern is used for
    /// the source text below.
    /// </summary>
    public string StudentAliasDisplayText => !string.IsNullOrWhiteSpace(StudentAlias)
        ? StudentAlias!
        : "Unassigned student";

    public string SourceDisplayText => !string.IsNullOrWhiteSpace(SourceDescription)
        ? SourceDescription!
        : "Student Work";
}
