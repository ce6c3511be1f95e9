using System.Text.Json;
using NorraVio.Domain.Privacy;
using NorraVio.Models.Privacy;
using NorraVio.Repositories;

namespace NorraVio.WinUI.Services.Privacy;

/// <summary>
/// Runs the versioned Privacy Pass on student text and stores its evidence. A later request may
/// use the filtered text only while that evidence still matches the text, alias and context.
/// </summary>
public sealed class PrivacyPassService
{
    private readonly StudentDataRedactionService _redaction;
    private readonly PrivacyPassReportRepository _reports;

    public PrivacyPassService(StudentDataRedactionService redaction, PrivacyPassReportRepository reports)
    {
        _redaction = redaction;
        _reports = reports;
    }

    /// <param name="redactionMap">The student alias the pass removes from the text; it is part of the redaction context.</param>
    public Task<PrivacyPassResult> RunForTextAsync(
        string text,
        string sourceContextItemId,
        string? evaluationId,
        string? redactionMap,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once here; nothing after this point observes the token.
        cancellationToken.ThrowIfCancellationRequested();
        var report = new PrivacyPassReport
        {
            SourceContextItemId = sourceContextItemId ?? string.Empty,
            EvaluationId = evaluationId,
            EngineVersion = PrivacyPassEvidencePolicy.CurrentEngineVersion,
            RuleSetVersion = PrivacyPassEvidencePolicy.CurrentRuleSetVersion
        };
        // Empty text still stores a report, without Success being set, so the caller gets a report
        // explaining why nothing was filtered.
        if (string.IsNullOrWhiteSpace(text))
        {
            report.StatusMessage = "No student text to check.";
            _reports.Insert(report);
            return Task.FromResult(new PrivacyPassResult { Report = report, ErrorMessage = report.StatusMessage });
        }

        var redaction = _redaction.Redact(text, redactionMap);
        var warnings = new List<string>();
        if (redaction.ContainsSensitiveSupportData)
        {
            warnings.Add("Sensitive support information was found. AI use and export stay blocked for this text.");
        }

        report.Success = true;
        report.ContainsStudentData = redaction.ContainsStudentData;
        report.ContainsSensitiveSupportData = redaction.ContainsSensitiveSupportData;
        report.DetectedItemCount = redaction.DetectedItemCount;
        // Sorted ordinally so equal counts always give the same string, for example "Date,Email".
        report.RedactionCategories = string.Join(",", redaction.CategoryCounts.Keys.Order(StringComparer.Ordinal));
        report.CategoryCountsJson = JsonSerializer.Serialize(redaction.CategoryCounts);
        report.Warnings = string.Join(Environment.NewLine, warnings);
        report.InputContentHash = PrivacyPassEvidencePolicy.HashContent(text);
        report.FilteredContentHash = PrivacyPassEvidencePolicy.HashContent(redaction.FilteredText);
        // AuthorizeFilteredText rebuilds this hash from the request's values. Locale and local
        // terms are null here, and HashContext turns them into empty strings, so a later request
        // must pass them null or empty to match.
        report.RedactionContextHash = HashContext(report.InputContentHash, redactionMap, report.SourceContextItemId, evaluationId, null, null);
        report.CompletedAtUtc = DateTime.UtcNow;
        report.StatusMessage = redaction.ContainsSensitiveSupportData
            ? "Privacy Pass found sensitive support information."
            : $"Privacy Pass completed: {redaction.DetectedItemCount} item(s) redacted.";
        _reports.Insert(report);
        return Task.FromResult(new PrivacyPassResult
        {
            Success = true,
            FilteredText = redaction.FilteredText,
            Report = report,
            RequiresTeacherReview = redaction.ContainsSensitiveSupportData,
            Warnings = warnings
        });
    }

    /// <summary>
    /// Rejects a missing report or changed raw text here. Every other check is left to
    /// PrivacyPassEvidencePolicy with the rebuilt context hash.
    /// </summary>
    public PrivacyPassAuthorizationDecision AuthorizeFilteredText(
        string? reportId,
        string? filteredText,
        string? studentAlias,
        string? sourceContextItemId,
        string? evaluationId,
        string? locale = null,
        string? localTermsHash = null,
        string? rawStudentText = null)
    {
        // A blank id and an unknown id both give PrivacyPass.Missing.
        var report = string.IsNullOrWhiteSpace(reportId) ? null : _reports.GetById(reportId);
        if (report is null)
        {
            return new PrivacyPassAuthorizationDecision(false, "PrivacyPass.Missing", "A successful Privacy Pass is required.");
        }

        // Only checked when the caller supplies the raw text; a null value skips it.
        if (rawStudentText is not null &&
            !string.Equals(report.InputContentHash, PrivacyPassEvidencePolicy.HashContent(rawStudentText), StringComparison.Ordinal))
        {
            return new PrivacyPassAuthorizationDecision(false, "PrivacyPass.SourceChanged", "The student text changed after Privacy Pass.");
        }

        // SpecifyKind only relabels the stored time as UTC without converting it. A default time
        // stays default.
        var evidence = new PrivacyPassEvidence(
            report.Success,
            report.ContainsSensitiveSupportData,
            report.InputContentHash,
            report.FilteredContentHash,
            report.RedactionContextHash,
            report.EngineVersion,
            report.RuleSetVersion,
            report.CompletedAtUtc == default ? default : new DateTimeOffset(DateTime.SpecifyKind(report.CompletedAtUtc, DateTimeKind.Utc)),
            report.ManualEditsHash);
        // Built from the report's stored input hash, not from the current text, so only alias,
        // item, evaluation, locale and terms can differ here.
        var currentContext = HashContext(report.InputContentHash, studentAlias, sourceContextItemId, evaluationId, locale, localTermsHash);
        return PrivacyPassEvidencePolicy.AuthorizeFilteredText(evidence, filteredText ?? string.Empty, currentContext);
    }

    /// <summary>
    /// The last context field is always empty.
    /// </summary>
    private static string HashContext(string inputHash, string? alias, string? sourceContextItemId, string? evaluationId, string? locale, string? localTermsHash)
        => PrivacyPassEvidencePolicy.HashRedactionContext(
            inputHash,
            alias ?? string.Empty,
            sourceContextItemId ?? string.Empty,
            evaluationId ?? string.Empty,
            locale ?? string.Empty,
            localTermsHash ?? string.Empty,
            string.Empty);
}
