/*
 * Filters and annotates the context bundle built for an AI generation request, and classifies
 * context items with keyword heuristics. ApplyStateFilterToBundleOverride drops bundle items whose
 * visible context item is paused or ignored, then recomputes the token totals. The two Annotate
 * methods write counts and flags about source-like material and image crop transcripts into the
 * request's Parameters dictionary. The predicates for generated, placeholder, exercise-like,
 * language-mismatched and source-like items all do case-insensitive substring searches over one
 * joined text per item. The rest turns cancellations and capability broker failures into failed
 * AiTaskResult objects, picks reserved prompt tokens per task profile and maps task kinds to
 * context intents.
 */
using System.Text.Json;
using NorraVio.Application.Ai;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Mutates the given bundle and returns that same instance. A bundle item is removed only when
    /// its ContextItemId matches a visible context item that is paused or ignored; items with no
    /// visible match are kept. Paused is tested first, so an item that is both paused and ignored
    /// counts only toward pausedRemoved.
    /// </summary>
    private ContextBundle ApplyStateFilterToBundleOverride(ContextBundle bundle, AiTaskRequest request)
    {
        // GroupBy merges ids that differ only in case before ToDictionary runs, so duplicate ids
        // cannot throw. Each id keeps its first visible item, and later lookups ignore case.
        var visibleItemsById = _contextManagerViewModel
            .GetVisibleContextItems()
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var originalCount = bundle.Items.Count;
        var ignoredRemoved = 0;
        var pausedRemoved = 0;
        var removedNames = new List<string>();
        var filteredItems = new List<ContextBundleItem>();

        foreach (var item in bundle.Items)
        {
            if (visibleItemsById.TryGetValue(item.ContextItemId, out var contextItem))
            {
                if (ContextPromptCandidateFilter.IsPaused(contextItem))
                {
                    pausedRemoved++;
                    removedNames.Add(contextItem.DisplayName);
                    continue;
                }

                if (ContextPromptCandidateFilter.IsIgnored(contextItem))
                {
                    ignoredRemoved++;
                    removedNames.Add(contextItem.DisplayName);
                    continue;
                }
            }

            filteredItems.Add(item);
        }

        // The surviving items are copied back into the existing Items collection instead of
        // assigning a new list, so anything else holding that collection sees the filtered result.
        bundle.Items.Clear();
        foreach (var item in filteredItems)
        {
            bundle.Items.Add(item);
        }

        // Totals come only from the surviving items. For example, items of 400, 300 and 500 tokens
        // with the 500 one paused give 700, and with MaxTokenBudget 800 IsWithinBudget is true; a
        // total equal to the budget also counts as within it.
        bundle.TotalEstimatedTokens = bundle.Items.Sum(item => item.EstimatedTokens);
        bundle.IsWithinBudget = bundle.TotalEstimatedTokens <= bundle.MaxTokenBudget;

        // Only the counts, the removed display names and the task kind come from this pass; the
        // item list is passed empty.
        var filterResult = new ContextPromptCandidateFilterResult(
            Array.Empty<ContextItem>(),
            true,
            originalCount,
            filteredItems.Count,
            ignoredRemoved,
            pausedRemoved,
            removedNames,
            request.TaskKind.ToString());
        // Hands the outcome, the request's parameter dictionary and a label naming this override
        // path to WriteDebugParameters.
        ContextPromptCandidateFilter.WriteDebugParameters(
            request.Parameters,
            filterResult,
            "PromptContextBundleOverrideFilteredAgainstVisibleContextState");
        return bundle;
    }

    /// <summary>
    /// A candidate needs "GeneratedMaterial" in its content status plus either a "source text" role
    /// hint or a "source-like material" reason. Any decision other than NotIncluded counts as
    /// included. Counts are written with the invariant culture so the stored strings do not vary
    /// with locale.
    /// </summary>
    private static void AnnotateSourceLikeMaterialContext(AiTaskRequest request, ContextBundle bundle)
    {
        var sourceCandidates = bundle.Items
            .Where(item =>
                item.ContentStatus.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase)
                && (item.RoleHint.Contains("source text", StringComparison.OrdinalIgnoreCase)
                    || item.Reason.Contains("source-like material", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var includedSourceCandidates = sourceCandidates
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .ToList();

        request.Parameters["SourceLikeMaterialCandidatesCount"] = sourceCandidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["SourceLikeMaterialIncludedCount"] = includedSourceCandidates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // At most the first eight included titles are listed, joined with commas; with none
        // included the value is an empty string.
        request.Parameters["SourceLikeMaterialTitles"] = string.Join(", ", includedSourceCandidates
            .Select(item => item.DisplayName)
            .Take(8));
        // Stored as bool.ToString(), so the value is "True" when either source id parameter is
        // non-blank and "False" otherwise.
        request.Parameters["SourceMaterialIdRecovered"] = (!string.IsNullOrWhiteSpace(GetParameter(request, "SourceMaterialId"))
            || !string.IsNullOrWhiteSpace(GetParameter(request, "ReviewGuidedRevisionSourceMaterialId"))).ToString();
        // With no candidates the first message is stored. With candidates but none included the
        // second is stored, for example 2 candidates and 0 included. Otherwise an empty string
        // marks that nothing was skipped.
        request.Parameters["SourceContextSkippedReason"] = sourceCandidates.Count == 0
            ? "No source-like material candidates found."
            : includedSourceCandidates.Count == 0
                ? "Source-like material candidates were not included by planner or state filter."
                : string.Empty;
    }

    /// <summary>
    /// Only included bundle items that match a visible context item with a non-blank transcript are
    /// examined. Results go into four request parameters: a crop flag, a crop count, a token
    /// estimate and a full-image flag.
    /// </summary>
    private static void AnnotateImageCropContext(AiTaskRequest request, ContextBundle bundle, IEnumerable<ContextItem> visibleItems)
    {
        var visibleItemsById = visibleItems.GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var includedItems = bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .ToList();
        var imageCropTranscriptCount = 0;
        var imageCropTokenEstimate = 0;
        var fullImageTranscriptIncluded = false;

        foreach (var bundleItem in includedItems)
        {
            if (!visibleItemsById.TryGetValue(bundleItem.ContextItemId, out var contextItem)
                || string.IsNullOrWhiteSpace(contextItem.TranscriptText))
            {
                continue;
            }

            var transcript = contextItem.TranscriptText;
            // The "processed on" marker is counted only when no "--- Selected Area " marker is
            // found, so a transcript is never counted under both markers.
            var cropCount = CountOccurrences(transcript, "--- Selected Area ");
            if (cropCount == 0)
            {
                cropCount = CountOccurrences(transcript, "--- Selected area processed on");
            }

            if (cropCount > 0)
            {
                imageCropTranscriptCount += cropCount;
                // Each transcript with crops adds its whole length divided by four once, whatever
                // its crop count. A 2,000-character transcript with three crops adds 3 to the
                // count and 500 tokens, and a 3-character one still adds 1.
                imageCropTokenEstimate += Math.Max(1, transcript.Length / 4);
            }

            // Requires the transcript to begin with a crop marker once leading whitespace is
            // removed; markers appearing only further down do not qualify.
            var looksLikeCropTranscript = transcript.TrimStart().StartsWith("--- Selected Area ", StringComparison.OrdinalIgnoreCase)
                || transcript.TrimStart().StartsWith("--- Selected area processed on", StringComparison.OrdinalIgnoreCase);
            // An image file that needs teacher review counts as a full image transcript when it
            // has no crop markers, or has them only after other text. Such a transcript can raise
            // both the crop count and this flag.
            if (TeacherContextMediaTranscriptionService.IsImageFile(contextItem.FilePath)
                && contextItem.RequiresTeacherReview
                && (cropCount == 0 || !looksLikeCropTranscript))
            {
                fullImageTranscriptIncluded = true;
            }
        }

        request.Parameters["ImageCropTranscriptsIncluded"] = (imageCropTranscriptCount > 0).ToString();
        request.Parameters["ImageCropTranscriptCount"] = imageCropTranscriptCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ImageCropTranscriptTokenEstimate"] = imageCropTokenEstimate.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["FullImageTranscriptIncluded"] = fullImageTranscriptIncluded.ToString();
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive matches by resuming the search just past each hit.
    /// For example, "aaaa" holds two matches of "aa", not three.
    /// </summary>
    private static int CountOccurrences(string text, string marker)
    {
        var count = 0;
        var start = 0;
        while ((start = text.IndexOf(marker, start, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            start += marker.Length;
        }

        return count;
    }

    /// <summary>
    /// Any one of the four signals is enough. With a null context item only the bundle item's
    /// fields decide.
    /// </summary>
    private static bool IsGeneratedContextItem(ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        return contextItem?.SourceKind == ContextSourceKind.TeacherMaterial
            || bundleItem.ContentStatus.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase)
            || bundleItem.Area.Contains("Material", StringComparison.OrdinalIgnoreCase)
            || bundleItem.RoleHint.Contains("Existing generated material", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches when "placeholder content" appears anywhere in the joined bundle and context text,
    /// ignoring case.
    /// </summary>
    private static bool IsPlaceholderContextItem(ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        var searchText = BuildContextSearchText(bundleItem, contextItem);
        return searchText.Contains("This is placeholder content and will later be generated", StringComparison.OrdinalIgnoreCase)
            || searchText.Contains("placeholder content", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Plain substring matching over the whole joined text, including extracted text and preview. A
    /// single word such as "exercise" or "solution" anywhere in the content is enough to match.
    /// </summary>
    private static bool IsOtherExerciseOrTemplateContext(ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        var searchText = BuildContextSearchText(bundleItem, contextItem);
        return ContainsAny(
            searchText,
            "multiple choice",
            "multiple-choice",
            "fill-in",
            "fill in the gap",
            "gap-fill",
            "lueckensatz",
            "luckensatz",
            "board note",
            "hefteintrag",
            "matching",
            "worksheet",
            "exercise",
            "template",
            "answer key",
            "solution");
    }

    /// <summary>
    /// True only when the target is non-blank and the item resolves to a different known language.
    /// An item whose language cannot be resolved never counts as a mismatch.
    /// </summary>
    private static bool HasStrongLanguageMismatch(string targetLanguage, ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        if (string.IsNullOrWhiteSpace(targetLanguage))
        {
            return false;
        }

        var itemLanguage = ResolveContextItemLanguage(bundleItem, contextItem);
        return !string.IsNullOrWhiteSpace(itemLanguage)
            && !string.Equals(targetLanguage, itemLanguage, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All fields are joined into one string, so the first language in ResolveKnownLanguage's order
    /// wins, whichever field mentions it. For example, Subject "French" with instructions
    /// mentioning "Deutsch" resolves to German.
    /// </summary>
    private static string ResolveGapFillContextTargetLanguage(AiTaskRequest request)
    {
        return ResolveKnownLanguage(string.Join(
            ' ',
            GetParameter(request, "ResolvedTargetLanguage"),
            GetParameter(request, "SubjectLanguage"),
            GetParameter(request, "ResolvedSubjectForLanguageContract"),
            request.Subject,
            request.ClassroomName,
            request.UserInstructions,
            request.LearningObjective));
    }

    private static string ResolveContextItemLanguage(ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        return ResolveKnownLanguage(BuildContextSearchText(bundleItem, contextItem));
    }

    /// <summary>
    /// Checked in a fixed order (German, French, Spanish, Italian, Latin), so text naming several
    /// languages resolves to the earliest in that order. Text naming none gives an empty string.
    /// Fragments match inside longer words.
    /// </summary>
    private static string ResolveKnownLanguage(string value)
    {
        if (ContainsAny(value, "german", "deutsch", "daf"))
        {
            return "German";
        }

        if (ContainsAny(value, "french", "franz", "francais", "franzoesisch"))
        {
            return "French";
        }

        if (ContainsAny(value, "spanish", "spanisch", "espanol", "castellano"))
        {
            return "Spanish";
        }

        if (ContainsAny(value, "italian", "italienisch", "italiano"))
        {
            return "Italian";
        }

        if (ContainsAny(value, "latin", "latein", "lateinisch"))
        {
            return "Latin";
        }

        return string.Empty;
    }

    /// <summary>
    /// Looks for translation or language-comparison keywords in the instructions, items text,
    /// must-have, learning objective and the Topic parameter.
    /// </summary>
    private static bool TeacherAllowsCrossLanguageContext(AiTaskRequest request)
    {
        return ContainsAny(
            string.Join(' ', request.UserInstructions, request.ItemsText, request.MustHave, request.LearningObjective, GetParameter(request, "Topic")),
            "cross-language",
            "cross language",
            "bilingual",
            "translation",
            "translate",
            "compare languages",
            "sprachvergleich",
            "uebersetz",
            "ubersetz");
    }

    /// <summary>
    /// Treats text as source prose when its trimmed length is at least 160, it has at least three
    /// sentence marks (. ! ? ;), and task-like lines stay within max(1, lines/5). With 12 non-empty
    /// lines the limit is 2, so two gap or option lines pass and three fail.
    /// </summary>
    private static bool LooksLikeActualSourceText(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 160)
        {
            return false;
        }

        var normalized = value.Trim();
        var lines = normalized
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var taskLikeLineCount = lines.Count(line =>
            line.Contains("____", StringComparison.Ordinal)
            || line.Contains("answer", StringComparison.OrdinalIgnoreCase)
            || line.Contains("solution", StringComparison.OrdinalIgnoreCase)
            || LooksLikeOptionLine(line));
        var sentenceMarkerCount = normalized.Count(character => character is '.' or '!' or '?' or ';');
        return sentenceMarkerCount >= 3
            && taskLikeLineCount <= Math.Max(1, lines.Length / 5);
    }

    /// <summary>
    /// Recognizes option labels such as "a) ...", "1. ..." or "B: ...". The line needs more than
    /// three characters after leading whitespace, a letter or digit first and '.', ')' or ':'
    /// second.
    /// </summary>
    private static bool LooksLikeOptionLine(string line)
    {
        var candidate = line.TrimStart();
        return candidate.Length > 3
            && (char.IsLetter(candidate[0]) || char.IsDigit(candidate[0]))
            && (candidate[1] == '.' || candidate[1] == ')' || candidate[1] == ':');
    }

    /// <summary>
    /// string.Join writes null elements as empty strings, so a null context item only contributes
    /// blanks. Every heuristic that searches text relies on this one concatenation.
    /// </summary>
    private static string BuildContextSearchText(ContextBundleItem bundleItem, ContextItem? contextItem)
    {
        return string.Join(
            ' ',
            bundleItem.DisplayName,
            bundleItem.RubricKey,
            bundleItem.Area,
            bundleItem.ContentStatus,
            bundleItem.RoleHint,
            bundleItem.Reason,
            bundleItem.Preview,
            contextItem?.DisplayName,
            contextItem?.RubricKey,
            contextItem?.DescriptionLine1,
            contextItem?.DescriptionLine2,
            contextItem?.ExtractedText,
            contextItem?.ExtractedPreview,
            contextItem?.Summary,
            contextItem?.ProcessingMessage);
    }

    /// <summary>
    /// Case-insensitive; true as soon as any fragment occurs as a substring.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A cancellation is treated as a timeout when the caller's token was not cancelled, and as a
    /// user stop when it was. The exception type recorded is the innermost one in the chain.
    /// TimeoutSeconds is rounded up, so a 90.2-second timeout is reported as 91.
    /// </summary>
    private AiTaskResult CreateCanceledProviderResult(
        AiTaskRequest request,
        AiProviderOptions options,
        PromptPackage promptPackage,
        Exception exception,
        CancellationToken cancellationToken)
    {
        var timedOut = !cancellationToken.IsCancellationRequested;
        var result = new AiTaskResult
        {
            Success = false,
            ErrorKind = timedOut ? AiErrorKind.Timeout : AiErrorKind.Canceled,
            ErrorMessage = timedOut
                ? AiErrorMessageFormatter.Format(AiErrorKind.Timeout)
                : "Generation was canceled.",
            PromptTokenEstimate = promptPackage.EstimatedInputTokens,
            ProviderName = _provider.ProviderName,
            ModelName = options.ModelName,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            CancellationTokenCanceled = cancellationToken.IsCancellationRequested,
            IsCanceled = !timedOut,
            AiRequestCanceled = true,
            AiCancellationExceptionType = ResolveInnermostException(exception).GetType().Name,
            AiCancellationSource = timedOut ? "Timeout" : "UserStop",
            ProviderDebugDetails =
                $"AiRequestCanceled=true; AiCancellationExceptionType={ResolveInnermostException(exception).GetType().Name}; " +
                $"AiCancellationSource={(timedOut ? "Timeout" : "UserStop")}; " +
                "AiCancellationHandledAt=AiTaskService; AiCancellationEscapedProvider=true"
        };
        return result;
    }

    /// <summary>
    /// Maps broker failures to error kinds in this order: a cancel flag or Canceled kind gives
    /// Canceled, PolicyBlocked gives SafetyBlocked, and a missing runtime, runtime selection or
    /// model gives ModelNotFound. Every other failure becomes Backend. The cancellation fields are
    /// set only for the canceled case.
    /// </summary>
    private AiTaskResult CreateCapabilityBrokerFailureResult(
        AiTaskRequest request,
        AiProviderOptions options,
        PromptPackage promptPackage,
        EldeNorCapabilityExecutionResult brokerResult)
    {
        var canceled = brokerResult.Canceled || brokerResult.FailureKind == EldeNorCapabilityFailureKind.Canceled;
        return new AiTaskResult
        {
            Success = false,
            ErrorKind = canceled
                ? AiErrorKind.Canceled
                : brokerResult.FailureKind == EldeNorCapabilityFailureKind.PolicyBlocked
                    ? AiErrorKind.SafetyBlocked
                    : brokerResult.FailureKind is EldeNorCapabilityFailureKind.RuntimeMissing
                        or EldeNorCapabilityFailureKind.RuntimeSelectionMissing
                        or EldeNorCapabilityFailureKind.ModelMissing
                        ? AiErrorKind.ModelNotFound
                        : AiErrorKind.Backend,
            ErrorMessage = brokerResult.Message,
            PromptTokenEstimate = promptPackage.EstimatedInputTokens,
            ProviderName = _provider.ProviderName,
            ModelName = options.ModelName,
            TimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            CancellationTokenCanceled = canceled,
            IsCanceled = canceled,
            AiRequestCanceled = canceled,
            AiCancellationSource = canceled ? "CapabilityBroker" : string.Empty,
            ProviderDebugDetails =
                $"EldeNorCapability=TextGeneration; CapabilityBrokerCode={brokerResult.Code}; CapabilityBrokerFailureKind={brokerResult.FailureKind}"
        };
    }

    /// <summary>
    /// An OperationCanceledException always counts, even when the token was not cancelled. Other
    /// exceptions count only after the token is cancelled and when some exception in the inner
    /// chain is an I/O, socket, HTTP or task-canceled exception. For example, an
    /// HttpRequestException with no cancel request returns false.
    /// </summary>
    private static bool IsCancellationException(Exception exception, CancellationToken cancellationToken)
    {
        if (exception is OperationCanceledException)
        {
            return true;
        }

        if (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is IOException or System.Net.Sockets.SocketException or HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks InnerException down to the deepest exception and returns the input itself when it has
    /// none; the argument must not be null.
    /// </summary>
    private static Exception ResolveInnermostException(Exception exception)
    {
        var current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        return current;
    }

    /// <summary>
    /// Review tasks get 1,200 tokens before any profile check. Otherwise the task kind name and the
    /// four wizard or skeleton parameters are joined, and a match on source-profile, cause-effect
    /// or thesis-evidence reserves 1,400 instead of 1,100.
    /// </summary>
    private static int ResolveReservedPromptTokens(AiTaskRequest request)
    {
        if (request.TaskKind == AiTaskKind.TeachingMaterialReview)
        {
            return 1_200;
        }

        var profile = string.Join(
            ' ',
            request.TaskKind.ToString(),
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"));

        return profile.Contains("source-profile", StringComparison.OrdinalIgnoreCase)
            || profile.Contains("cause-effect", StringComparison.OrdinalIgnoreCase)
            || profile.Contains("thesis-evidence", StringComparison.OrdinalIgnoreCase)
            ? 1_400
            : 1_100;
    }

    /// <summary>
    /// Task kinds not listed here fall back to ContextTaskIntent.Auto.
    /// </summary>
    private static ContextTaskIntent ResolveContextTaskIntent(AiTaskRequest request)
    {
        return request.TaskKind switch
        {
            AiTaskKind.MaterialVariation => ContextTaskIntent.TransformationFromSelectedMaterial,
            AiTaskKind.WorksheetDraft or AiTaskKind.WorksheetSolution => ContextTaskIntent.WorksheetAssembly,
            AiTaskKind.LessonPlanDraft => ContextTaskIntent.LessonPlanning,
            AiTaskKind.TeachingMaterialReview => ContextTaskIntent.TeachingMaterialReview,
            AiTaskKind.MaterialDraft or AiTaskKind.CreateText or AiTaskKind.FillInTheGap => ContextTaskIntent.DirectNewMaterialGeneration,
            _ => ContextTaskIntent.Auto
        };
    }
}
