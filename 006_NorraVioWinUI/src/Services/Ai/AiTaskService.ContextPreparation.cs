/*
 * Prepares and trims the context that travels with AI generation and review requests, recording
 * what happened as string entries in request.Parameters for later diagnostics.
 * PrepareContextItemsForPromptAsync runs just-in-time processing on each chosen item, drops
 * unreadable external references, and swaps sequence-scoped items for a copy that holds only the
 * best-ranked prepared excerpts. BuildTeachingMaterialReviewContextBundleAsync passes the selected
 * review item through the candidate filter and that preparation step before the planner builds a
 * bundle. ApplyGapFillContextPollutionFilter edits an already built bundle in place.
 * WritePromptReadinessDiagnostics summarizes the prepared items and the final bundle.
 */
using System.Linq;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Excluded items stay in the bundle marked NotIncluded rather than being removed, so each
    /// carries its own reason. visibleItems supplies the ContextItem behind each bundle entry. An
    /// entry whose id has no match gets a null contextItem, and the helper checks receive that
    /// null.
    /// </summary>
    private static void ApplyGapFillContextPollutionFilter(AiTaskRequest request, ContextBundle bundle, IEnumerable<ContextItem> visibleItems)
    {
        // Only Fill-in-the-Gap tasks whose resolved intent is direct new material generation are
        // filtered. Any other request leaves the bundle unchanged and writes none of the GapFill
        // parameters below.
        if (request.TaskKind != AiTaskKind.FillInTheGap ||
            ResolveContextTaskIntent(request) != ContextTaskIntent.DirectNewMaterialGeneration)
        {
            return;
        }

        // Grouping first keeps the first item for ids that differ only in case, such as "A1" and
        // "a1", so ToDictionary cannot throw on duplicate keys.
        var itemsById = visibleItems
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var excludedGenerated = 0;
        var excludedPlaceholder = 0;
        var excludedLanguage = 0;
        var includedTitles = new List<string>();
        var skippedTitles = new List<string>();
        var skippedReasons = new List<string>();
        var targetLanguage = ResolveGapFillContextTargetLanguage(request);
        var crossLanguageIntentful = TeacherAllowsCrossLanguageContext(request);

        // Entries that are already NotIncluded are skipped, so earlier exclusions keep their
        // reason and are not counted here.
        foreach (var bundleItem in bundle.Items.Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded))
        {
            itemsById.TryGetValue(bundleItem.ContextItemId, out var contextItem);
            // A teacher force-include only bypasses the language check. Generated and placeholder
            // items are still excluded.
            var hasTeacherForceInclude = contextItem?.UseMode == ContextUseMode.ForceInclude;
            var isGeneratedMaterial = IsGeneratedContextItem(bundleItem, contextItem);
            var isPlaceholder = IsPlaceholderContextItem(bundleItem, contextItem);
            var languageMismatch = !hasTeacherForceInclude &&
                                   !crossLanguageIntentful &&
                                   HasStrongLanguageMismatch(targetLanguage, bundleItem, contextItem);
            var skipReason = string.Empty;

            // The else-if chain picks one reason in the order generated, placeholder, language,
            // exercise/template. The counters below use the raw flags instead, so a generated
            // placeholder adds to both excludedGenerated and excludedPlaceholder, and the counts
            // can sum to more than the number of skipped items.
            if (isGeneratedMaterial)
            {
                skipReason = "generated material is excluded from ordinary Fill-in-the-Gap source context.";
            }
            else if (isPlaceholder)
            {
                skipReason = "placeholder content is excluded from ordinary Fill-in-the-Gap source context.";
            }
            else if (languageMismatch)
            {
                skipReason = "strong subject/language mismatch for ordinary Fill-in-the-Gap source context.";
            }
            else if (IsOtherExerciseOrTemplateContext(bundleItem, contextItem) &&
                     !LooksLikeActualSourceText(bundleItem.Preview))
            {
                skipReason = "exercise/template material is not source text for ordinary Fill-in-the-Gap generation.";
            }

            // An empty skipReason means no rule matched, and the entry's decision is left as it
            // was.
            if (!string.IsNullOrWhiteSpace(skipReason))
            {
                bundleItem.InclusionDecision = ContextInclusionDecision.NotIncluded;
                // Zeroing the estimate removes this entry's cost from the total recomputed after
                // the loop.
                bundleItem.EstimatedTokens = 0;
                bundleItem.ContentStatus = "Excluded";
                bundleItem.Reason = "GapFillContextPollutionFilter: " + skipReason;
                skippedTitles.Add(bundleItem.DisplayName);
                skippedReasons.Add(bundleItem.DisplayName + ": " + skipReason);
                if (isGeneratedMaterial)
                {
                    excludedGenerated++;
                }

                if (isPlaceholder)
                {
                    excludedPlaceholder++;
                }

                if (languageMismatch)
                {
                    excludedLanguage++;
                }
            }
        }

        // The total is summed over every entry, including excluded ones. For example, entries of
        // 900, 0 (just excluded) and 600 tokens against a budget of 4,000 give 1,500 and
        // IsWithinBudget true.
        bundle.TotalEstimatedTokens = bundle.Items.Sum(item => item.EstimatedTokens);
        bundle.IsWithinBudget = bundle.TotalEstimatedTokens <= bundle.MaxTokenBudget;
        // The list is rebuilt from the edited bundle: blank titles are dropped, duplicates are
        // removed case-insensitively, and at most 12 titles are kept.
        includedTitles = bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Select(item => item.DisplayName)
            .Where(title => !string.IsNullOrWhiteSpace(title))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        // Counts are formatted with the invariant culture. Skipped titles are deduplicated and
        // capped at 12. Reasons are capped at 12 without deduplication, because each one already
        // includes its item's name.
        request.Parameters["GapFillContextPollutionFilterApplied"] = "true";
        request.Parameters["GapFillExcludedGeneratedMaterialCount"] = excludedGenerated.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["GapFillExcludedPlaceholderCount"] = excludedPlaceholder.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["GapFillExcludedLanguageMismatchCount"] = excludedLanguage.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["GapFillIncludedContextTitles"] = string.Join("; ", includedTitles);
        request.Parameters["GapFillSkippedContextTitles"] = string.Join("; ", skippedTitles.Distinct(StringComparer.OrdinalIgnoreCase).Take(12));
        request.Parameters["GapFillSkippedContextReasons"] = string.Join(" | ", skippedReasons.Take(12));
    }

    /// <summary>
    /// The only candidates are items whose id matches TeachingMaterialContextItemId. Lesson-plan
    /// targets and a missing id each short-circuit to an empty bundle with the same 4,000-token
    /// budget.
    /// </summary>
    private async Task<ContextBundle> BuildTeachingMaterialReviewContextBundleAsync(AiTaskRequest request, CancellationToken cancellationToken)
    {
        // Either parameter name can mark a lesson-plan target. Only this branch sets the
        // suppression flag, so callers can tell a deliberate empty bundle from one with no
        // selected item.
        if (string.Equals(GetParameter(request, "ReviewTargetType"), "LessonPlan", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(GetParameter(request, "TeachingMaterialReviewTargetType"), "LessonPlan", StringComparison.OrdinalIgnoreCase))
        {
            request.Parameters["LessonReviewGenericContextSuppressed"] = "true";
            return new ContextBundle { MaxTokenBudget = 4_000, IsWithinBudget = true };
        }

        request.Parameters.TryGetValue("TeachingMaterialContextItemId", out var contextItemId);
        if (string.IsNullOrWhiteSpace(contextItemId))
        {
            return new ContextBundle { MaxTokenBudget = 4_000, IsWithinBudget = true };
        }

        // Every rubric is searched, so an id present in several rubrics yields several entries.
        // Student work is removed before the candidate filter runs.
        var selectedItems = _contextManagerViewModel.Rubrics
            .SelectMany(rubric => rubric.Items)
            .Where(item => string.Equals(item.Id, contextItemId, StringComparison.OrdinalIgnoreCase) &&
                           item.SourceKind != ContextSourceKind.StudentWork)
            .ToList();
        // The filter is keyed by the request's own task kind, while the bundle request below
        // always uses TeachingMaterialReview.
        var filterResult = ContextPromptCandidateFilter.FilterContextItems(selectedItems, request.TaskKind.ToString());
        ContextPromptCandidateFilter.WriteDebugParameters(request.Parameters, filterResult, "TeachingMaterialReviewSelectedContextItem");
        // Of the 4,000-token budget, 1,200 tokens are reserved for the prompt itself, leaving the
        // planner less than the full budget for context.
        var bundleRequest = new ContextBundleRequest
        {
            TaskKind = AiTaskKind.TeachingMaterialReview.ToString(),
            TaskIntent = ContextTaskIntent.TeachingMaterialReview,
            CurrentScopeKind = ContextScopeKind.Evaluation,
            ClassroomId = request.ClassroomId,
            SequenceId = request.SequenceId,
            LessonId = request.LessonId,
            MaterialId = request.MaterialId,
            WorksheetId = request.WorksheetId,
            MaxTokenBudget = 4_000,
            ReservedPromptTokens = 1_200,
            AllowContextStateMutation = request.ContextStateMutationAllowed
        };
        // Preparation runs after filtering, so just-in-time processing is spent only on items that
        // passed.
        var promptReady = await PrepareContextItemsForPromptAsync(filterResult.IncludedItems, request, cancellationToken);
        var reviewBundle = _contextPlannerService.BuildBundle(bundleRequest, promptReady.IncludedItems);
        // Preparation warnings are appended to the planner's warnings, so they travel with the
        // returned bundle.
        foreach (var warning in promptReady.Warnings)
        {
            reviewBundle.Warnings.Add(warning);
        }

        return reviewBundle;
    }

    /// <summary>
    /// Items are handled in order: each is processed, then either dropped, replaced by an excerpt
    /// copy, or passed through unchanged. The returned list is what the planner receives.
    /// </summary>
    private async Task<PromptReadyContextItems> PrepareContextItemsForPromptAsync(
        IReadOnlyList<ContextItem> includedItems,
        AiTaskRequest request,
        CancellationToken cancellationToken)
    {
        var promptItems = new List<ContextItem>();
        var warnings = new List<string>();
        var attempted = 0;
        var excluded = 0;
        // Segment metadata for all sequence-scoped items is fetched in one repository call.
        // Segments are grouped by MaterialId and later looked up by item.Id, so a sequence item's
        // id serves as its material id.
        var sequenceSegments = _preparedSegmentRepository
            .GetMetadataByMaterialIds(includedItems
                .Where(item => item.ScopeKind == ContextScopeKind.Sequence)
                .Select(item => item.Id)
                .ToList())
            .GroupBy(segment => segment.MaterialId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var item in includedItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only a non-empty warning counts as an attempt. Processing that returns no warning is
            // not reflected in the attempted count.
            var warning = await _contextManagerViewModel.TryProcessItemForPromptAsync(item, cancellationToken);
            if (!string.IsNullOrWhiteSpace(warning))
            {
                attempted++;
                warnings.Add(warning);
            }

            // The readability check runs after processing, so a file that processing made readable
            // is kept.
            if (ShouldExcludeUnreadableExternalDocument(item))
            {
                excluded++;
                // The fallback warning is added only when processing produced none, which avoids
                // two warnings for one item.
                if (string.IsNullOrWhiteSpace(warning))
                {
                    warnings.Add("The active context file \"" + item.DisplayName + "\" could not be processed and was excluded from the AI prompt. Reason: " + FirstNonEmpty(item.ProcessingMessage, "No prompt-readable text is available."));
                }

                continue;
            }

            // A sequence item that has prepared segments is ranked against the lesson title, user
            // instructions and learning objective, keeping up to 6 candidates.
            if (item.ScopeKind == ContextScopeKind.Sequence && sequenceSegments.TryGetValue(item.Id, out var prepared))
            {
                var ranked = _sequenceExcerptSelectionService.RankCandidates(
                    prepared,
                    request.LessonTitle,
                    request.UserInstructions,
                    request.LearningObjective,
                    6);
                // Excerpts are cut from the deterministic extracted text when any exists,
                // otherwise from the transcript. A null source becomes an empty string, which
                // yields no usable excerpts.
                var fullText = !string.IsNullOrWhiteSpace(item.ExtractedText)
                    ? ContextDocumentText.DeterministicText(item)
                    : item.TranscriptText;
                var excerpts = ranked
                    .Select(candidate => _sequenceExcerptSelectionService.HydrateExcerpt(fullText ?? string.Empty, candidate.Segment))
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .ToList();

                // If no excerpt has text, control falls through and the original full item is
                // kept. The segment parameters are overwritten for each sequence item, so with
                // several items only the last one is reported.
                if (excerpts.Count > 0)
                {
                    promptItems.Add(CreatePreparedSequencePromptItem(item, ranked, excerpts));
                    request.Parameters["SequencePreparedSegmentsSelected"] = string.Join(",", ranked.Select(candidate => candidate.Segment.Id));
                    request.Parameters["SequencePreparedSegmentsHydratedCount"] = excerpts.Count.ToString();
                    continue;
                }
            }

            promptItems.Add(item);
        }

        // These keys are written only when something was attempted or excluded. The warning text
        // is capped at 8 entries.
        if (attempted > 0 || excluded > 0)
        {
            request.Parameters["ContextJustInTimeProcessingAttemptedCount"] = attempted.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["ContextJustInTimeProcessingExcludedCount"] = excluded.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["ContextJustInTimeProcessingWarnings"] = string.Join(" | ", warnings.Take(8));
        }

        return new PromptReadyContextItems(promptItems, warnings);
    }

    /// <summary>
    /// The copy keeps the source's identity and metadata but carries only the excerpts as its text.
    /// Its token estimate uses about four characters per token with a minimum of 1: a
    /// 2,000-character excerpt text gives 500 tokens and a 1,200-character preview. TranscriptText
    /// and other unlisted fields are not copied.
    /// </summary>
    private static ContextItem CreatePreparedSequencePromptItem(
        ContextItem source,
        IReadOnlyList<RankedPreparedSegment> ranked,
        IReadOnlyList<string> excerpts)
    {
        var excerptText = string.Join(Environment.NewLine + Environment.NewLine, excerpts);
        return new ContextItem
        {
            Id = source.Id,
            DisplayName = source.DisplayName,
            ScopeKind = source.ScopeKind,
            ScopeId = source.ScopeId,
            RubricKey = source.RubricKey,
            SourceKind = source.SourceKind,
            AvailabilityState = source.AvailabilityState,
            ProcessingState = ContextProcessingState.PromptReady,
            UseMode = source.UseMode,
            FilePath = source.FilePath,
            MimeType = source.MimeType,
            ExtractedText = excerptText,
            ExtractedPreview = excerptText.Length <= 1_200 ? excerptText : excerptText[..1_200],
            Summary = source.Summary,
            TokenEstimate = Math.Max(1, excerptText.Length / 4),
            MetadataJson = source.MetadataJson,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt,
            SelectedPreparedSegmentIds = ranked.Select(candidate => candidate.Segment.Id).ToList()
        };
    }

    private static void WritePromptReadinessDiagnostics(
        AiTaskRequest request,
        IReadOnlyList<ContextItem> preparedItems,
        ContextBundle bundle)
    {
        // Ready entries are those neither NotIncluded nor Blocked that have a non-blank preview.
        // Both ReadyContextItems and IncludedContextItems report this same count, and zero ready
        // entries switches the mode to GeneralKnowledge.
        var readyBundleItems = bundle.Items
            .Where(item => item.InclusionDecision is not (ContextInclusionDecision.NotIncluded or ContextInclusionDecision.Blocked) &&
                           !string.IsNullOrWhiteSpace(item.Preview))
            .ToList();

        request.Parameters["AvailableContextItems"] = preparedItems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ActiveContextItems"] = preparedItems.Count(item => ContextPromptCandidateFilter.IsPromptEligible(item)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ReadyContextItems"] = readyBundleItems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["IncludedContextItems"] = readyBundleItems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["GenerationKnowledgeMode"] = readyBundleItems.Count == 0 ? "GeneralKnowledge" : "ContextGrounded";
        request.Parameters["ExcludedContextItemReasons"] = string.Join(" | ", bundle.Items
            .Where(item => item.InclusionDecision is ContextInclusionDecision.NotIncluded or ContextInclusionDecision.Blocked)
            .Select(item => item.DisplayName + ": " + item.Reason));

        // Two flags come from this list: transcriptNeedsReview is true if any transcript is not
        // prompt-ready, and transcriptReviewed is true if any is teacher-reviewed. Both can be
        // true at once.
        var transcriptBackedPromptItems = preparedItems
            .Where(item => !string.IsNullOrWhiteSpace(item.TranscriptText))
            .ToList();
        var transcriptNeedsReview = transcriptBackedPromptItems.Any(item =>
            !ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText!));
        var transcriptReviewed = transcriptBackedPromptItems.Any(item =>
            ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText!));
        var promptTranscriptItems = bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded &&
                           !string.IsNullOrWhiteSpace(item.FullSourceText) &&
                           string.Equals(item.SourceTextKind, "AiTranscript", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var promptReviewedTranscriptItems = bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded &&
                           string.Equals(item.SourceTextKind, "TeacherReviewedTranscript", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var promptTranscriptIncluded = promptTranscriptItems.Count > 0;
        var promptReviewedTranscriptIncluded = promptReviewedTranscriptItems.Count > 0;

        request.Parameters["TranscriptTextAvailable"] = (transcriptBackedPromptItems.Count > 0).ToString();
        request.Parameters["TranscriptNeedsReviewCount"] = preparedItems.Count(item =>
            !string.IsNullOrWhiteSpace(item.TranscriptText) &&
            !ContextTranscriptReviewMetadata.IsPromptReady(item.MetadataJson, item.TranscriptText!)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["TeacherReviewedTranscriptAvailable"] = transcriptReviewed.ToString();
        // A teacher-reviewed transcript takes precedence. Otherwise, any unreviewed transcript
        // gives None even when other items have extracted text.
        request.Parameters["PromptReadableBecause"] = transcriptReviewed
            ? "TeacherReviewedTranscript"
            : transcriptNeedsReview
                ? "None"
                : preparedItems.Any(item => !string.IsNullOrWhiteSpace(item.ExtractedText))
                    ? "DeterministicExtractedText"
                    : "None";
        // Student work among the prepared items reports Safety ahead of every other cause. The
        // last branch reads PromptReadableBecause, so that key must be written first.
        request.Parameters["PromptReadinessBlockedBy"] = preparedItems.Any(item => item.SourceKind == ContextSourceKind.StudentWork)
            ? "Safety"
            : transcriptNeedsReview
                ? "TranscriptReviewRequired"
                : request.Parameters["PromptReadableBecause"] == "None"
                    ? "NoText"
                    : "None";
        // True when some item failed processing and has neither extracted nor transcript text.
        request.Parameters["OcrWarningsBlocking"] = preparedItems.Any(item =>
            string.IsNullOrWhiteSpace(item.ExtractedText) &&
            string.IsNullOrWhiteSpace(item.TranscriptText) &&
            item.ProcessingState == ContextProcessingState.Failed).ToString();
        // Flags items that now have text yet still carry the old "could not be processed" message
        // in one of their descriptive fields.
        request.Parameters["StaleProcessingFailureWarningSuppressed"] = preparedItems
            .Any(item =>
                (!string.IsNullOrWhiteSpace(item.ExtractedText) || !string.IsNullOrWhiteSpace(item.TranscriptText)) &&
                string.Join(" ", item.ProcessingMessage, item.DescriptionLine1, item.DescriptionLine2, item.Summary, item.ExtractedPreview)
                    .Contains("could not be processed", StringComparison.OrdinalIgnoreCase))
            .ToString();
        request.Parameters["PromptContextTranscriptIncluded"] = (promptTranscriptIncluded || promptReviewedTranscriptIncluded).ToString();
        // The label order is teacher-reviewed, then AI transcript in the bundle, then blocked by a
        // pending review, with Deterministic as the remaining case.
        request.Parameters["PromptContextTranscriptLabel"] = promptReviewedTranscriptIncluded
            ? "TeacherReviewed"
            : promptTranscriptIncluded
                ? "AiGeneratedReviewRequired"
                : transcriptNeedsReview
                    ? "BlockedReviewRequired"
                    : "Deterministic";
    }

    /// <summary>
    /// Only external references are excluded for being unreadable. Items of other source kinds pass
    /// through this check whatever their readability.
    /// </summary>
    private static bool ShouldExcludeUnreadableExternalDocument(ContextItem item)
    {
        return item.SourceKind == ContextSourceKind.ExternalReference &&
               !ContextManagerViewModel.IsPromptReadable(item);
    }
}
