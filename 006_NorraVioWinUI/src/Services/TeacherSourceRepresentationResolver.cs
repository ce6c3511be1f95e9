/*
 * Picks which stored text version of a teacher's context item goes into an AI prompt or into a
 * preview or export, and caps it at a character limit. Both public entry points first refuse
 * student work and Evaluation-scoped items. They then read the item's representation rows,
 * treating a SQLite failure as no rows, and rank them with the Select helpers. The winner is
 * packaged by Build. When nothing qualifies, ResolveLegacy falls back to the item's own extracted
 * and transcript text. Every result carries warnings, a provenance label and a flag saying whether
 * the text may enter a prompt.
 */
using System.IO;

namespace NorraVio.WinUI.Services;

public sealed class TeacherSourceRepresentationResolver(
    NorraVio.Repositories.ContextSourceRepresentationRepository representations)
    : ITeacherSourceRepresentationResolver
{
    /// <summary>
    /// Both blocking checks run before any database read, so blocked items cost no query.
    /// </summary>
    public NorraVio.WinUI.Models.ResolvedTeacherSourceRepresentation ResolveForPrompt(
        NorraVio.WinUI.Models.ContextItem item, int maximumCharacters = 120_000)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A blocked result has empty content, and its reason goes into the last list rather than
        // into the warnings.
        if (item.SourceKind == Models.ContextSourceKind.StudentWork || item.ScopeKind == Models.ContextScopeKind.Evaluation)
            return Blocked(item, "Protected or student content is outside the Teacher Material source path.");
        if (!ContextPromptCandidateFilter.IsPromptEligible(item))
            return Blocked(item, "Source is paused or excluded.");
        var all = SafeRead(item.Id);
        // Because `is` binds tighter than `||`, a row passes if it is an extraction kind or if its
        // review is Accepted or EditedAccepted. A ReviewRequired AI transcript therefore never
        // reaches a prompt here. SelectPreferred then also drops stale, blank, rejected and failed
        // rows.
        var preferred = SelectPreferred(all.Where(r => r.Kind
            is Models.SourceRepresentationKind.OriginalExtraction
            or Models.SourceRepresentationKind.DeterministicExtraction
            || r.ReviewState is Models.SourceRepresentationReviewState.Accepted
                or Models.SourceRepresentationReviewState.EditedAccepted).ToList());
        if (preferred is not null)
        {
            var content = preferred.Content ?? "";
            // When the chosen extraction still matches the item's raw ExtractedText, the stored
            // copy is replaced by the item's deterministic text, passed through
            // ContextPlannerService.AppendReviewedTranscript.
            if (preferred.Kind is Models.SourceRepresentationKind.OriginalExtraction
                    or Models.SourceRepresentationKind.DeterministicExtraction
                && content == item.ExtractedText)
            {
                content = ContextPlannerService.AppendReviewedTranscript(
                    item,
                    Models.ContextDocumentText.DeterministicText(item) ?? "");
            }
            else if (Path.GetExtension(item.FilePath)?.ToLowerInvariant() is ".docx" or ".pdf"
                     && preferred.Kind is Models.SourceRepresentationKind.EldeNorTranscript
                         or Models.SourceRepresentationKind.EldeNorDocumentUnderstanding
                         or Models.SourceRepresentationKind.EldeNorVisualOrScanned
                         or Models.SourceRepresentationKind.EldeNorImageDescription
                         or Models.SourceRepresentationKind.LegacyAmbiguous)
            {
                // Keep the original beside every teacher-reviewed local
                // transcript/understanding layer.
                var original = SelectOriginal(all);
                // If no non-stale extraction row exists, the reviewed transcript is used alone.
                if (original is not null)
                {
                    // This substitutes the deterministic text as the branch above does, but
                    // without calling AppendReviewedTranscript. A null original content
                    // concatenates as empty.
                    var originalContent = original.Content == item.ExtractedText
                        ? Models.ContextDocumentText.DeterministicText(item)
                        : original.Content;
                    // For example, original "A" and transcript "B" produce "A", a blank line, the
                    // header line, then "B".
                    content = originalContent + Environment.NewLine + Environment.NewLine
                        + "Teacher-reviewed additional media transcript:" + Environment.NewLine + content;
                }
            }
            // Truncation runs after merging. With a 10-character limit and a 30-character merge,
            // only the first 10 characters survive, which can be original text alone, and
            // Truncated is true.
            return Build(item, preferred, content, maximumCharacters, true);
        }
        return ResolveLegacy(item, maximumCharacters, true);
    }

    /// <summary>
    /// Unlike the prompt path, this skips the prompt-eligibility check, so paused or excluded
    /// sources can still be previewed. The default limit is also larger.
    /// </summary>
    public NorraVio.WinUI.Models.ResolvedTeacherSourceRepresentation ResolveForPreviewOrExport(
        NorraVio.WinUI.Models.ContextItem item, SourceRepresentationSelection selection,
        int maximumCharacters = 500_000)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.SourceKind == Models.ContextSourceKind.StudentWork || item.ScopeKind == Models.ContextScopeKind.Evaluation)
            return Blocked(item, "Protected or student content requires the Evaluation output boundary.");
        var all = SafeRead(item.Id);
        // RelevantExcerpt takes the first non-stale excerpt in repository order, without ranking.
        // Any other selection, including OriginalAndTranscript, falls to SelectPreferred. In the
        // combined case, that row only lends its metadata.
        var selected = selection == SourceRepresentationSelection.Original ? SelectOriginal(all)
            : selection == SourceRepresentationSelection.Transcript ? SelectTranscript(all)
            : selection == SourceRepresentationSelection.RelevantExcerpt
                ? all.FirstOrDefault(r => r.Kind == Models.SourceRepresentationKind.RelevantExcerpt && !r.IsStale)
                : SelectPreferred(all);
        if (selection == SourceRepresentationSelection.OriginalAndTranscript)
        {
            // Each half falls back to the item's own text fields when no representation row
            // exists.
            var original = SelectOriginal(all)?.Content ?? item.ExtractedText ?? "";
            var transcript = SelectTranscript(all)?.Content
                ?? Models.ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(item.TranscriptText);
            // Blank parts are skipped, so with only one part there is no leading separator, and
            // with none the result is "".
            var combined = string.Join(Environment.NewLine + Environment.NewLine,
                new[] { original, transcript }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (selected is not null)
                return Build(item, selected, combined, maximumCharacters, false);
            // Non-blank explicit content bypasses every legacy branch, so the result stays
            // LegacyAmbiguous and ReviewRequired. Blank combined text lets the legacy fields be
            // tried instead.
            return ResolveLegacy(item, maximumCharacters, false, combined);
        }
        // Preview and export use the stored content verbatim, with no transcript appending.
        if (selected is not null)
            return Build(item, selected, selected.Content ?? "", maximumCharacters, false);
        return ResolveLegacy(item, maximumCharacters, false);
    }

    /// <summary>
    /// Only SqliteException is absorbed. The empty list sends callers down the legacy path, and any
    /// other exception propagates.
    /// </summary>
    private IReadOnlyList<NorraVio.WinUI.Models.ContextSourceRepresentation> SafeRead(string contextItemId)
    {
        try { return representations.GetByContextItemId(contextItemId); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return []; }
    }

    /// <summary>
    /// Rows flagged IsPreferred always win first, then the higher Rank, then the higher Version.
    /// For example, a preferred ReviewRequired row (300) beats an unflagged Accepted row (500).
    /// </summary>
    private static NorraVio.WinUI.Models.ContextSourceRepresentation? SelectPreferred(IReadOnlyList<NorraVio.WinUI.Models.ContextSourceRepresentation> values)
        => values
            .Where(IsUsableText)
            .OrderByDescending(r => r.IsPreferred)
            .ThenByDescending(Rank)
            .ThenByDescending(r => r.Version)
            .FirstOrDefault();

    /// <summary>
    /// Only staleness is filtered here, so the chosen original may have empty content. The highest
    /// Version wins.
    /// </summary>
    private static NorraVio.WinUI.Models.ContextSourceRepresentation? SelectOriginal(IReadOnlyList<NorraVio.WinUI.Models.ContextSourceRepresentation> values)
        => values
            .Where(r => !r.IsStale && r.Kind is Models.SourceRepresentationKind.OriginalExtraction
                or Models.SourceRepresentationKind.DeterministicExtraction)
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();

    /// <summary>
    /// IsPreferred is ignored here, and review-required transcripts stay eligible for preview and
    /// export.
    /// </summary>
    private static NorraVio.WinUI.Models.ContextSourceRepresentation? SelectTranscript(IReadOnlyList<NorraVio.WinUI.Models.ContextSourceRepresentation> values)
        => values
            .Where(r => IsUsableText(r) && r.Kind is not Models.SourceRepresentationKind.OriginalExtraction
                and not Models.SourceRepresentationKind.DeterministicExtraction)
            .OrderByDescending(Rank)
            .ThenByDescending(r => r.Version)
            .FirstOrDefault();

    private static bool IsUsableText(NorraVio.WinUI.Models.ContextSourceRepresentation representation)
        => !representation.IsStale
           && !string.IsNullOrWhiteSpace(representation.Content)
           && representation.ReviewState != Models.SourceRepresentationReviewState.Rejected
           && representation.ProcessingState is not Models.SourceRepresentationProcessingState.Failed
               and not Models.SourceRepresentationProcessingState.NotApplicable;

    /// <summary>
    /// The arms are tested in order, so review state usually outranks kind. An Accepted transcript
    /// scores 500. A ReviewRequired extraction scores 400, because the kind test precedes the
    /// ReviewRequired test. A TeacherEdited row not in EditedAccepted falls through to the later
    /// arms.
    /// </summary>
    private static int Rank(NorraVio.WinUI.Models.ContextSourceRepresentation? representation)
        => representation is null ? 200
            : representation.Kind == Models.SourceRepresentationKind.TeacherEdited
                && representation.ReviewState == Models.SourceRepresentationReviewState.EditedAccepted ? 600
            : representation.ReviewState == Models.SourceRepresentationReviewState.Accepted ? 500
            : representation.Kind is Models.SourceRepresentationKind.DeterministicExtraction
                or Models.SourceRepresentationKind.OriginalExtraction ? 400
            : representation.ReviewState == Models.SourceRepresentationReviewState.ReviewRequired ? 300
            : representation.Kind == Models.SourceRepresentationKind.MetadataOnly ? 100 : 200;

    private static NorraVio.WinUI.Models.ResolvedTeacherSourceRepresentation Build(
        NorraVio.WinUI.Models.ContextItem item, NorraVio.WinUI.Models.ContextSourceRepresentation representation,
        string content, int maximumCharacters, bool promptUse)
    {
        var warnings = new List<string>();
        // Warnings only annotate the result. They do not affect includedInPrompt.
        if (representation.ReviewState == Models.SourceRepresentationReviewState.ReviewRequired)
            warnings.Add("AI-derived content requires teacher review.");
        if (representation.IsStale)
            warnings.Add("The source changed after this representation was created.");
        var (bounded, truncated) = Truncate(content, maximumCharacters);
        // Inclusion is judged on the truncated text. MetadataOnly rows are excluded only for
        // prompt use, so a preview may flag them as included.
        var includedInPrompt = !string.IsNullOrWhiteSpace(bounded)
            && representation.ReviewState != Models.SourceRepresentationReviewState.Rejected
            && (!promptUse || representation.Kind != Models.SourceRepresentationKind.MetadataOnly);
        // The representation's own id travels with the result. The trailing empty list is where
        // Blocked puts its reason.
        return new Models.ResolvedTeacherSourceRepresentation(
            item.Id, representation.RepresentationId, representation.Kind, representation.ReviewState,
            bounded, ProvenanceLabel(representation), includedInPrompt, truncated, warnings, []);
    }

    private static NorraVio.WinUI.Models.ResolvedTeacherSourceRepresentation ResolveLegacy(
        NorraVio.WinUI.Models.ContextItem item, int maximumCharacters, bool promptUse, string? explicitContent = null)
    {
        // This compatibility warning is cleared when the item's extracted text or a
        // teacher-reviewed transcript supplies the content.
        List<string> warnings = ["Legacy source representation is in compatibility mode."];
        var status = Models.ContextTranscriptReviewMetadata.GetReviewStatus(item.MetadataJson, item.TranscriptText);
        var content = explicitContent;
        var kind = Models.SourceRepresentationKind.LegacyAmbiguous;
        var review = Models.SourceRepresentationReviewState.ReviewRequired;
        // Priority runs: explicit content, then extracted text, then reviewed transcript, then
        // unrejected transcript. Extracted text therefore wins even when a reviewed transcript
        // also exists.
        if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            // Prompts get the deterministic text with the reviewed transcript appended, while
            // preview gets the raw ExtractedText.
            content = promptUse
                ? ContextPlannerService.AppendReviewedTranscript(item, Models.ContextDocumentText.DeterministicText(item) ?? "")
                : item.ExtractedText;
            // Note items are labelled OriginalExtraction, and every other source kind is labelled
            // DeterministicExtraction.
            kind = item.SourceKind == Models.ContextSourceKind.Note
                ? Models.SourceRepresentationKind.OriginalExtraction
                : Models.SourceRepresentationKind.DeterministicExtraction;
            review = Models.SourceRepresentationReviewState.Accepted;
            warnings.Clear();
        }
        else if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(item.TranscriptText)
                 && Models.ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText))
        {
            content = Models.ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(item.TranscriptText);
            // Only the exact status string "EditedAccepted" marks the transcript as
            // teacher-edited. Any other reviewed status maps to a plain Accepted transcript.
            kind = status == "EditedAccepted" ? Models.SourceRepresentationKind.TeacherEdited : Models.SourceRepresentationKind.EldeNorTranscript;
            review = status == "EditedAccepted" ? Models.SourceRepresentationReviewState.EditedAccepted : Models.SourceRepresentationReviewState.Accepted;
            warnings.Clear();
        }
        else if (string.IsNullOrWhiteSpace(content) && !string.IsNullOrWhiteSpace(item.TranscriptText)
                 && !Models.ContextTranscriptReviewMetadata.IsRejected(item.MetadataJson))
        {
            content = Models.ContextTranscriptReviewMetadata.RemoveLegacyReviewHeader(item.TranscriptText);
            kind = Models.SourceRepresentationKind.LegacyAmbiguous;
            review = Models.SourceRepresentationReviewState.ReviewRequired;
            // This branch keeps the compatibility warning, so the result carries two warnings.
            warnings.Add("AI-derived legacy transcript requires teacher review.");
        }
        // With no matching branch and no explicit content, the text is empty, and the result is
        // LegacyAmbiguous, ReviewRequired and not included.
        var (bounded, truncated) = Truncate(content ?? "", maximumCharacters);
        // There is no representation id. Prompt inclusion also requires the readiness resolver to
        // report the item prompt-readable for "SourceRepresentation".
        return new Models.ResolvedTeacherSourceRepresentation(
            item.Id, null, kind, review, bounded, "Legacy compatibility representation",
            !string.IsNullOrWhiteSpace(bounded) && review != Models.SourceRepresentationReviewState.Rejected
                && (!promptUse || Services.ContextPromptReadinessResolver.Resolve(item, "SourceRepresentation").IsPromptReadable),
            truncated, warnings, []);
    }

    /// <summary>
    /// The reason goes in the last list, with no warnings, no id and inclusion false.
    /// </summary>
    private static NorraVio.WinUI.Models.ResolvedTeacherSourceRepresentation Blocked(
        NorraVio.WinUI.Models.ContextItem item, string reason)
        => new(item.Id, null, Models.SourceRepresentationKind.MetadataOnly, Models.SourceRepresentationReviewState.NotReviewed,
            "", "Blocked", false, false, [], [reason]);

    /// <summary>
    /// A negative limit becomes 0, so any non-empty text comes back empty and flagged truncated.
    /// For example, "abcdef" with limit 4 gives ("abcd", true). Lengths count UTF-16 chars.
    /// </summary>
    private static (string Text, bool Truncated) Truncate(string text, int limit)
    {
        limit = Math.Max(0, limit);
        return text.Length <= limit ? (text, false) : (text[..limit], true);
    }

    /// <summary>
    /// The label follows the producer, not the representation Kind. Any unlisted producer reads as
    /// a legacy import.
    /// </summary>
    private static string ProvenanceLabel(NorraVio.WinUI.Models.ContextSourceRepresentation representation)
        => representation.ProducerKind switch
        {
            Models.SourceRepresentationProducerKind.Teacher => "Teacher-edited and accepted",
            Models.SourceRepresentationProducerKind.Deterministic => "Deterministically extracted from source",
            Models.SourceRepresentationProducerKind.EldeNor => "Locally AI-generated",
            Models.SourceRepresentationProducerKind.Original => "Original source",
            _ => "Legacy imported representation"
        };
}
