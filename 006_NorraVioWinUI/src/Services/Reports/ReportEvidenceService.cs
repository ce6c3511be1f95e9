/*
 * Captures what a report for one student is based on: instructions, teacher notes, the length
 * constraint and the evidence sources, copied from the project and its entry together with a UTC
 * capture time. For combine-feedback reports, the feedback bundle service supplies the items and
 * the source list is narrowed to the feedback sources that actually produced items. After that,
 * the first evaluation source is resolved through the evaluation repository and attached only if
 * it belongs to the same student. Finally the snapshot is classified by which kinds of evidence it
 * holds.
 */
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services.Reports;

public sealed class ReportEvidenceService : IReportEvidenceService
{
    private readonly EvaluationRepository _evaluations;
    private readonly IFeedbackBundleService _feedbackBundles;

    public ReportEvidenceService(
        EvaluationRepository evaluations,
        IFeedbackBundleService feedbackBundles)
    {
        _evaluations = evaluations;
        _feedbackBundles = feedbackBundles;
    }

    public ReportEvidenceSnapshot CreateSnapshot(
        ReportProject project,
        ReportStudentEntry entry)
    {
        // The sources and the length constraint are rebuilt as new objects, so later changes to
        // the project's lists or constraint do not reach this snapshot.
        var snapshot = new ReportEvidenceSnapshot
        {
            StudentId = entry.StudentId,
            ReportType = project.ReportType,
            CapturedAtUtc = DateTime.UtcNow,
            TeacherNotesSnapshot = entry.TeacherNotes,
            Sources = project.EvidenceSources
                .Select(source => new ReportEvidenceSourceReference
                {
                    SourceType = source.SourceType,
                    SourceId = source.SourceId,
                    DisplayName = source.DisplayName
                })
                .ToList(),
            GlobalInstructionsSnapshot = project.GlobalInstructions,
            IndividualInstructionsSnapshot = entry.IndividualInstructions,
            LengthConstraintSnapshot = project.LengthConstraint is null
                ? null
                : new ReportLengthConstraint
                {
                    Value = project.LengthConstraint.Value,
                    Unit = project.LengthConstraint.Unit
                }
        };

        // In combine-feedback mode the project's own evidence sources are replaced wholesale.
        if (project.ReportType == ReportType.CombineFeedback)
        {
            var bundle = _feedbackBundles.Build(project, entry.StudentId);
            snapshot.CombineFeedbackItems = bundle.FeedbackItems
                .Select(item => new CombineFeedbackEvidenceItem
                {
                    SourceId = item.SourceId,
                    EntryId = item.EntryId,
                    Subject = item.Subject,
                    FeedbackText = item.FeedbackText
                })
                .ToList();
            // Ordinal distinct ids, so two items from one source give one id.
            snapshot.CombineFeedbackSourceIds = bundle.FeedbackItems
                .Select(item => item.SourceId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // Only sources with at least one item for this student are kept, and all of them are
            // tagged Feedback. With no CombineFeedbackData the list is empty. In either case the
            // evaluation lookup below finds nothing in this mode.
            snapshot.Sources = project.CombineFeedbackData?.Sources
                .Where(source => snapshot.CombineFeedbackSourceIds
                    .Contains(source.Id, StringComparer.Ordinal))
                .Select(source => new ReportEvidenceSourceReference
                {
                    SourceType = ReportEvidenceSourceType.Feedback,
                    SourceId = source.Id,
                    DisplayName = source.DisplayName
                })
                .ToList() ?? [];
        }

        // Only the first evaluation source is used; any further ones are ignored.
        var evaluationReference = snapshot.Sources
            .FirstOrDefault(source => source.SourceType == ReportEvidenceSourceType.Evaluation);
        if (evaluationReference is not null)
        {
            var evaluation = _evaluations.GetById(evaluationReference.SourceId);
            // An evaluation that is missing or belongs to another student adds no evaluation
            // evidence, and the snapshot can then only be TeacherNotesOnly or None.
            if (evaluation is not null &&
                string.Equals(
                    evaluation.StudentProfileId,
                    entry.StudentId,
                    StringComparison.Ordinal))
            {
                // The summary prefers the AI feedback, then the reviewed text, then the draft. The
                // observations prefer teacher notes over the manual observation.
                snapshot.EvaluationEvidence = new ReportEvaluationEvidence
                {
                    EvaluationId = evaluation.Id,
                    EvaluationTitle = evaluation.Title,
                    EvaluationDate = evaluation.EvaluationDate,
                    RelevantAssessmentSummary = FirstNonEmpty(
                        evaluation.AiFeedbackText,
                        evaluation.StudentFeedbackReviewedText,
                        evaluation.StudentFeedbackDraftText),
                    TeacherObservations = FirstNonEmpty(
                        evaluation.TeacherNotes,
                        evaluation.ManualObservation)
                };
            }
        }

        // Combine-feedback items count as teacher notes even when the entry's own notes are blank.
        var hasTeacherNotes = !string.IsNullOrWhiteSpace(snapshot.TeacherNotesSnapshot) ||
                              snapshot.CombineFeedbackItems.Count > 0;
        // Evaluation evidence counts only if at least one of its two texts is non-blank.
        var hasEvaluation = snapshot.EvaluationEvidence is not null &&
                            (!string.IsNullOrWhiteSpace(
                                 snapshot.EvaluationEvidence.RelevantAssessmentSummary) ||
                             !string.IsNullOrWhiteSpace(
                                 snapshot.EvaluationEvidence.TeacherObservations));
        // For example, notes present with no usable evaluation gives TeacherNotesOnly, and neither
        // present gives None.
        snapshot.EvidenceAvailability = hasTeacherNotes && hasEvaluation
            ? ReportEvidenceAvailability.Complete
            : hasTeacherNotes
                ? ReportEvidenceAvailability.TeacherNotesOnly
                : hasEvaluation
                    ? ReportEvidenceAvailability.EvaluationOnly
                    : ReportEvidenceAvailability.None;
        return snapshot;
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns the first non-blank value, trimmed, or null when all values are null or
        // whitespace.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }
}
