/*
 * Prepares privacy-filtered evidence and instruction texts for one student's report.
 * AuthorizeAsync merges teacher notes, evaluation summary, teacher observations and
 * combine-feedback items into one evidence text. That text, then the global instructions, then the
 * individual instructions each go through RunAsync in turn. The first failure stops the sequence
 * and returns a denied decision with empty texts and that failure's message. RunAsync redacts the
 * student's identity, runs the privacy pass, and redacts the filtered result again.
 */
using System.Linq;
using NorraVio.Models;
using NorraVio.Models.Privacy;
using NorraVio.Repositories;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Reuses the approved Evaluation flow's review and redaction service for report sources.
/// </summary>
public sealed class ReportPrivacyService : IReportPrivacyService
{
    private readonly PrivacyPassService _privacyPass;
    private readonly StudentProfileRepository _students;
    private readonly IStudentIdentityRedactor _identityRedactor;

    public ReportPrivacyService(
        PrivacyPassService privacyPass,
        StudentProfileRepository students,
        IStudentIdentityRedactor identityRedactor)
    {
        _privacyPass = privacyPass;
        _students = students;
        _identityRedactor = identityRedactor;
    }

    public async Task<ReportPrivacyDecision> AuthorizeAsync(
        ReportProject project,
        ReportStudentEntry entry,
        ReportEvidenceSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // The one profile fetched here is used by the identity redactor in all three passes.
        StudentProfile student = _students.GetById(entry.StudentId);
        // An item with a subject gets a "Source subject:" line above its feedback text. Items are
        // added after the other evidence and are not filtered for blank text.
        IEnumerable<string> feedbackSources = snapshot.CombineFeedbackItems.Select(item =>
            string.IsNullOrWhiteSpace(item.Subject)
                ? item.FeedbackText
                : $"Source subject: {item.Subject}{Environment.NewLine}{item.FeedbackText}");
        // Blank parts are dropped and the rest are separated by a blank line. For example, notes
        // "A", a null summary and observations "B" give "A", an empty line, then "B".
        string combinedEvidence = string.Join(Environment.NewLine + Environment.NewLine, new[]
            {
                snapshot.TeacherNotesSnapshot,
                snapshot.EvaluationEvidence?.RelevantAssessmentSummary,
                snapshot.EvaluationEvidence?.TeacherObservations
            }.Where(value => !string.IsNullOrWhiteSpace(value))
            .Concat(feedbackSources));
        // Gives each pass its own source context id, e.g. "report-{project id}-{student
        // id}-evidence".
        string prefix = $"report-{project.Id}-{entry.StudentId}";

        (bool Success, string FilteredText, string Message) safeEvidence = await RunAsync(
            combinedEvidence,
            $"{prefix}-evidence",
            snapshot.EvaluationEvidence?.EvaluationId,
            student,
            cancellationToken);
        if (!safeEvidence.Success)
        {
            return new ReportPrivacyDecision(false, string.Empty, string.Empty, string.Empty, safeEvidence.Message);
        }

        (bool Success, string FilteredText, string Message) safeGlobal = await RunAsync(
            snapshot.GlobalInstructionsSnapshot,
            $"{prefix}-global-instructions",
            null,
            student,
            cancellationToken);
        // Only the evidence pass carries the evaluation id; both instruction passes send null.
        if (!safeGlobal.Success)
        {
            return new ReportPrivacyDecision(false, string.Empty, string.Empty, string.Empty, safeGlobal.Message);
        }

        (bool Success, string FilteredText, string Message) safeIndividual = await RunAsync(
            snapshot.IndividualInstructionsSnapshot,
            $"{prefix}-individual-instructions",
            null,
            student,
            cancellationToken);
        return safeIndividual.Success
            ? new ReportPrivacyDecision(true, safeEvidence.FilteredText, safeGlobal.FilteredText,
                safeIndividual.FilteredText, string.Empty)
            : new ReportPrivacyDecision(false, string.Empty, string.Empty, string.Empty, safeIndividual.Message);
    }

    private async Task<(bool Success, string FilteredText, string Message)> RunAsync(
        string? text, string sourceContextItemId, string? evaluationId, StudentProfile student,
        CancellationToken cancellationToken)
    {
        // Empty or whitespace text succeeds with empty output and skips the privacy pass, so
        // missing instructions never block a report.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (true, string.Empty, string.Empty);
        }

        // Display labels are intentionally not sent to local/cloud inference.
        string explicitIdentityRedacted = _identityRedactor.Redact(text, student);
        PrivacyPassResult result = await _privacyPass.RunForTextAsync(
            explicitIdentityRedacted,
            sourceContextItemId,
            evaluationId,
            redactionMap: null,
            cancellationToken);
        // Success requires the pass to succeed and to report no sensitive support data. The
        // failure message is the first non-blank among the error, the status message and a fixed
        // fallback.
        return result.Success && !result.Report.ContainsSensitiveSupportData
            ? (true, _identityRedactor.Redact(result.FilteredText, student), string.Empty)
            : (false, string.Empty, FirstNonEmpty(
                result.ErrorMessage,
                result.Report.StatusMessage,
                "Report generation was blocked by the Privacy Pass."));
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
