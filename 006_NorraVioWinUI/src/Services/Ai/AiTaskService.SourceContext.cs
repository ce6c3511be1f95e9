/*
 * Classifies a generation request as text or listening comprehension by case-insensitive substring
 * checks on its parameters, then scores every context bundle item as a candidate reading or
 * transcript source. It picks one primary source and runs the deterministic speaker analysis on
 * that source's text. All findings are written back as string entries in request.Parameters, so
 * later prompt building and diagnostics read them from there. Further helpers build one-line
 * summaries of worksheet and context-manager state, and copy a ContextBundle into new bundle and
 * item objects.
 */
using System.Globalization;
using System.Text.Json;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService
{
    // Text comprehension generation should keep source roleplay text and teacher
    // instructions separate. The visible/source context item is the student-facing
    // reading text; drafting instructions are routed through other request fields.
    private static void AnnotateTextComprehensionSourceContext(AiTaskRequest request, ContextBundle contextBundle)
    {
        // Non-comprehension requests return here before any parameter is written, so none of the
        // keys below exist for them.
        if (!IsTextComprehensionRequest(request))
        {
            return;
        }

        // Every item is projected, not just usable ones, so the debug rows at the end cover the
        // whole bundle. ExcerptLength is the trimmed preview length, or 0 when Preview is null.
        // Included is true for any decision other than NotIncluded, including MetadataOnly.
        var usableSources = contextBundle.Items
            .Select(item => new
            {
                Item = item,
                Status = ResolveTextComprehensionSourceStatus(item),
                ExcerptLength = item.Preview?.Trim().Length ?? 0,
                Included = item.InclusionDecision != ContextInclusionDecision.NotIncluded,
                Usable = IsUsableTextComprehensionSource(request, item)
            })
            .ToList();

        // Descending on a bool puts preferred items first, and then the longest excerpt wins. For
        // example, a preferred item of 120 characters beats a non-preferred item of 900. The sort
        // is stable, so ties keep bundle order. The result is null when no item is usable.
        var selected = usableSources
            .Where(item => item.Usable)
            .OrderByDescending(item => IsPreferredTextComprehensionSource(request, item.Item))
            .ThenByDescending(item => item.ExcerptLength)
            .FirstOrDefault();

        var isListeningRequest = IsListeningComprehensionRequest(request);
        // Transcript-likeness is judged only on the chosen item; it stays false when nothing was
        // selected.
        var sourceClearlyListening = selected is not null && IsTranscriptOrDialogueSource(selected.Item);
        // Speaker detection is intentionally deterministic because it only reports
        // what is already present in the source text. It must not invent dialogue
        // or let a model silently rewrite a Read&Answer source.
        var speakerAwareText = selected?.Item.FullSourceText ?? selected?.Item.Preview;
        // The ?? operator falls through to GeneratedMaterialType only when the MaterialType lookup
        // yields null.
        var requestedGeneratedMaterialType =
            GetParameter(request, "MaterialType")
            ?? GetParameter(request, "GeneratedMaterialType");
        // Analysis runs even when no source was selected; in that case the text passed in is null.
        // FullSourceText is preferred over the shorter Preview when it is present.
        var speakerAnalysis = DialogueSpeakerAnalysisService.Analyze(
            speakerAwareText,
            GetParameter(request, "IntendedSkeletonId"),
            requestedGeneratedMaterialType);
        var sourceHasSpeakerCues = speakerAnalysis.CanCreateWhoSaysWhat;
        var isWhoSaysWhatRequest = IsWhoSaysWhatRequest(request);
        // When the analysis found no named speakers, its suggested labels stand in, so both
        // speaker-list parameters below always carry the same list.
        var generationDetectedSpeakers = speakerAnalysis.DetectedSpeakers.Count > 0
            ? speakerAnalysis.DetectedSpeakers
            : speakerAnalysis.SuggestedSpeakerLabels;
        // Every value is stored as a string, with numbers in invariant culture. Bool.ToString
        // gives "True"/"False" here, unlike the lowercased debug rows. With no selection the id
        // and title are empty, the status is "missing" and the excerpt length is "0".
        request.Parameters["TextComprehensionUsableSourceContextCount"] = usableSources.Count(item => item.Usable).ToString(CultureInfo.InvariantCulture);
        request.Parameters["TextComprehensionPrimarySourceContextItemId"] = selected?.Item.ContextItemId ?? string.Empty;
        request.Parameters["TextComprehensionPrimarySourceTitle"] = selected?.Item.DisplayName ?? string.Empty;
        request.Parameters["TextComprehensionPrimarySourceStatus"] = selected?.Status ?? "missing";
        request.Parameters["TextComprehensionPrimarySourceExcerptLength"] = (selected?.ExcerptLength ?? 0).ToString(CultureInfo.InvariantCulture);
        request.Parameters["TextComprehensionPrimarySourceClearlyListening"] = sourceClearlyListening.ToString();
        request.Parameters["TextComprehensionPrimarySourceHasSpeakerCues"] = sourceHasSpeakerCues.ToString();
        request.Parameters["DetectedSpeakers"] = string.Join(", ", generationDetectedSpeakers);
        request.Parameters["SpeakerCuePatternMatched"] = speakerAnalysis.SpeakerCueMode;
        request.Parameters["SpeakerCueCount"] = speakerAnalysis.SpeakerTurnCount.ToString(CultureInfo.InvariantCulture);
        // This flag reflects only whether the request asks for who-says-what, not whether speaker
        // cues were found; that fact is carried separately by SpeakerPrepassCanCreateWhoSaysWhat.
        request.Parameters["SpeakerPrepassEnabled"] = isWhoSaysWhatRequest.ToString();
        request.Parameters["SpeakerPrepassMode"] = speakerAnalysis.SpeakerCueMode;
        request.Parameters["SpeakerPrepassDetectedSpeakers"] = string.Join(", ", generationDetectedSpeakers);
        request.Parameters["SpeakerPrepassSuggestedSpeakerLabels"] = string.Join(", ", speakerAnalysis.SuggestedSpeakerLabels);
        request.Parameters["SpeakerPrepassTurnCount"] = speakerAnalysis.SpeakerTurnCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["SpeakerPrepassCanCreateWhoSaysWhat"] = speakerAnalysis.CanCreateWhoSaysWhat.ToString();
        request.Parameters["SpeakerPrepassNeedsGenericSpeakerLabels"] = speakerAnalysis.NeedsGenericSpeakerLabels.ToString();
        request.Parameters["SpeakerPrepassWarning"] = speakerAnalysis.Warning ?? string.Empty;
        request.Parameters["SpeakerPrepassDebugSummary"] = speakerAnalysis.DebugSummary;
        request.Parameters["WhoSaysWhatCandidateCount"] = speakerAnalysis.CandidateCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["WhoSaysWhatCanBuildDeterministicFallback"] = speakerAnalysis.CanBuildDeterministicWhoSaysWhat.ToString();
        request.Parameters["WhoSaysWhatFallbackWarning"] = speakerAnalysis.DeterministicFallbackWarning ?? string.Empty;
        // The candidate rows carry at most 12 candidates and the prompt lines at most 8, so both
        // parameters stay bounded however long the dialogue is.
        request.Parameters["WhoSaysWhatCandidateRows"] = FormatWhoSaysWhatCandidateRows(speakerAnalysis.WhoSaysWhatCandidates);
        request.Parameters["WhoSaysWhatCandidatePromptLines"] = FormatWhoSaysWhatCandidatePromptLines(speakerAnalysis.WhoSaysWhatCandidates);
        // These parameters make the source filter visible for diagnostics and
        // tests without changing what the teacher sees as stored source text.
        request.Parameters["TextComprehensionSourceMode"] = isListeningRequest ? "Transcript" : "SourceText";
        // Both modes come only from the request's own wording, never from what the selected source
        // looks like.
        request.Parameters["TextComprehensionComprehensionMode"] = isListeningRequest ? "Listening" : "Reading";
        // The warning appears only for a listening request whose chosen source passed as
        // teacher-selected but has no transcript wording and no speaker cues. A listening request
        // with no selected source gets an empty warning.
        request.Parameters["TextComprehensionSourceWarning"] =
            isListeningRequest && selected is not null && !sourceClearlyListening
                ? "This source was not clearly marked as a transcript/listening script."
                : string.Empty;

        // This block runs only when some task or wizard parameter mentions "timeline".
        if (IsTimelineRequest(request))
        {
            // Timelines are easy to over-pack because long worksheet prompts and
            // reference material can compete with the actual history content.
            // Mirror the state-clone context budget visibly without changing the
            // generated task through a hidden model rewrite.
            var timelineIncludedItems = usableSources.Where(item => item.Usable).ToList();
            // The value is "True" whenever a primary source exists, even though the count below
            // includes every usable item.
            request.Parameters["TimelineSourceContextIncluded"] = (selected is not null).ToString();
            request.Parameters["TimelineSourceContextItemCount"] = timelineIncludedItems.Count.ToString(CultureInfo.InvariantCulture);
            // Each usable item adds a quarter of its excerpt length, rounded down by integer
            // division, with a minimum of 1. For example, excerpts of 330 and 100 characters give
            // 82 + 25 = 107.
            request.Parameters["TimelineSourceContextTokenEstimate"] = timelineIncludedItems
                .Sum(item => Math.Max(1, item.ExcerptLength / 4))
                .ToString(CultureInfo.InvariantCulture);
            request.Parameters["TimelineContextSelectionReason"] = selected is not null
                ? "Primary source/context selected for timeline generation."
                : "No usable source/context text selected for timeline generation.";
        }

        // One newline-separated row per bundle item, with fields separated by pipes. Escaping
        // display names, statuses, roles and reasons keeps embedded pipes and line breaks from
        // splitting a row.
        request.Parameters["TextComprehensionSourceContextDebugRows"] = string.Join(
            "\n",
            usableSources.Select(item => string.Join(
                "|",
                item.Item.ContextItemId,
                EscapeDebugValue(item.Item.DisplayName),
                "status=" + EscapeDebugValue(item.Status),
                "role=" + EscapeDebugValue(item.Item.RoleHint),
                $"excerptLength={item.ExcerptLength}",
                "included=" + item.Included.ToString().ToLowerInvariant(),
                "usable=" + item.Usable.ToString().ToLowerInvariant(),
                "listeningLike=" + IsTranscriptOrDialogueSource(item.Item).ToString().ToLowerInvariant(),
                "reason=" + EscapeDebugValue(item.Item.Reason))));
    }

    /// <summary>
    /// Detects a timeline task by looking for "timeline" anywhere in five parameters; null
    /// parameters join as empty strings.
    /// </summary>
    private static bool IsTimelineRequest(AiTaskRequest request)
    {
        var value = string.Join(" ", new[]
        {
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType")
        });

        return value.Contains("timeline", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A request counts as text comprehension when its wizard id, material types or wizard title
    /// carry any of the comprehension tokens.
    /// </summary>
    private static bool IsTextComprehensionRequest(AiTaskRequest request)
    {
        return ContainsTextComprehensionSignal(
            GetParameter(request, "WizardId"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "WizardTitle"));
    }

    /// <summary>
    /// Blank values are dropped before joining. The token list includes the listening forms, so
    /// every listening comprehension request also passes this check. Matching is case-insensitive
    /// on substrings, so "TextComprehension" also covers "text-comprehension-v2".
    /// </summary>
    private static bool ContainsTextComprehensionSignal(params string?[] values)
    {
        var value = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return value.Contains("text-comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("questions-to-text", StringComparison.OrdinalIgnoreCase)
            || value.Contains("questions to text", StringComparison.OrdinalIgnoreCase)
            || value.Contains("QuestionsToText", StringComparison.OrdinalIgnoreCase)
            || value.Contains("text comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("TextComprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("listening-comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("listening comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("ListeningComprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hoerverstehen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hörverstehen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("source text comprehension", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same parameters as the text check plus TextComprehensionComprehensionMode, and
    /// accepts only the listening and Hörverstehen spellings.
    /// </summary>
    private static bool IsListeningComprehensionRequest(AiTaskRequest request)
    {
        var value = string.Join(" ", new[]
        {
            GetParameter(request, "WizardId"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionComprehensionMode")
        });

        return value.Contains("listening-comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("listening comprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("ListeningComprehension", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hoerverstehen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hörverstehen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The rules apply in order, and the first failing rule rejects the item. Listening requests
    /// add a final transcript-or-selection rule on top of the reading rules.
    /// </summary>
    private static bool IsUsableTextComprehensionSource(AiTaskRequest request, ContextBundleItem item)
    {
        // Excluded items and very short previews are not reliable teaching text.
        // Metadata such as grammar lists or classroom metadata should stay out
        // of the "source" slot even if their role labels contain "source".
        if (item.InclusionDecision is ContextInclusionDecision.NotIncluded or ContextInclusionDecision.MetadataOnly ||
            string.IsNullOrWhiteSpace(item.Preview))
        {
            return false;
        }

        // Generated material is skipped unless its reason mentions forcing, selection or explicit
        // attachment. This check runs before the length check, so even a long generated page is
        // rejected without one of those reasons.
        if (item.ContentStatus.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase) &&
            !item.Reason.Contains("forced", StringComparison.OrdinalIgnoreCase) &&
            !item.Reason.Contains("selected", StringComparison.OrdinalIgnoreCase) &&
            !item.Reason.Contains("explicitly attached", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Role, name, area and rubric are joined so that a grammar or metadata hint in any of them
        // disqualifies the item.
        var metadataSignal = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey);
        if (metadataSignal.Contains("grammar", StringComparison.OrdinalIgnoreCase) ||
            metadataSignal.Contains("vocabulary list", StringComparison.OrdinalIgnoreCase) ||
            metadataSignal.Contains("metadata", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The threshold applies to trimmed text: a 79-character preview padded with spaces is
        // rejected, while one of exactly 80 characters passes.
        if (item.Preview.Trim().Length < 80)
        {
            return false;
        }

        // For reading requests, every item that survives the filters above is usable.
        if (!IsListeningComprehensionRequest(request))
        {
            return true;
        }

        // Listening needs a clear script. We may still accept active/selected
        // materials because teachers sometimes paste transcript text into them.
        return IsTranscriptOrDialogueSource(item) || IsTeacherSelectedSource(item);
    }

    /// <summary>
    /// Used only as the first sort key. For listening requests, preference means looking like a
    /// transcript. For reading requests, any source-like word in the metadata counts; "source"
    /// alone already matches every "source text" label.
    /// </summary>
    private static bool IsPreferredTextComprehensionSource(AiTaskRequest request, ContextBundleItem item)
    {
        var metadataSignal = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey);
        if (IsListeningComprehensionRequest(request))
        {
            return IsTranscriptOrDialogueSource(item);
        }

        return metadataSignal.Contains("source text", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("reading text", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("textbook", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("source", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("excerpt", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("document", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("dialogue", StringComparison.OrdinalIgnoreCase) ||
               metadataSignal.Contains("transcript", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null Reason is treated as empty. The inclusion-decision test on its own is enough, so any
    /// full-text or excerpt item counts as selected whatever its reason says.
    /// </summary>
    private static bool IsTeacherSelectedSource(ContextBundleItem item)
    {
        var reason = item.Reason ?? string.Empty;
        return reason.Contains("forced", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("selected", StringComparison.OrdinalIgnoreCase)
               || reason.Contains("active", StringComparison.OrdinalIgnoreCase)
               || item.InclusionDecision is ContextInclusionDecision.FullText or ContextInclusionDecision.Excerpt;
    }

    /// <summary>
    /// Metadata wording is checked first and is cheap. Only when no label matches does the preview
    /// get scanned for speaker cues.
    /// </summary>
    private static bool IsTranscriptOrDialogueSource(ContextBundleItem item)
    {
        var signal = string.Join(" ", item.RoleHint, item.DisplayName, item.Area, item.RubricKey, item.ContentStatus, item.Reason);
        if (ContainsTranscriptSignal(signal))
        {
            return true;
        }

        return LooksLikeDialogue(item.Preview);
    }

    /// <summary>
    /// Covers English and German spellings, with and without umlauts. "dialog" already matches
    /// "dialogue", so that entry adds no extra matches.
    /// </summary>
    private static bool ContainsTranscriptSignal(string value)
    {
        return value.Contains("TranscriptOrDialogue", StringComparison.OrdinalIgnoreCase)
               || value.Contains("transcript", StringComparison.OrdinalIgnoreCase)
               || value.Contains("dialogue", StringComparison.OrdinalIgnoreCase)
               || value.Contains("dialog", StringComparison.OrdinalIgnoreCase)
               || value.Contains("conversation", StringComparison.OrdinalIgnoreCase)
               || value.Contains("listening", StringComparison.OrdinalIgnoreCase)
               || value.Contains("hoertext", StringComparison.OrdinalIgnoreCase)
               || value.Contains("hörtext", StringComparison.OrdinalIgnoreCase)
               || value.Contains("hoerverstehen", StringComparison.OrdinalIgnoreCase)
               || value.Contains("hörverstehen", StringComparison.OrdinalIgnoreCase)
               || value.Contains("gespraech", StringComparison.OrdinalIgnoreCase)
               || value.Contains("gespräch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Delegates to the same analysis service used for the speaker pre-pass, so source
    /// classification and speaker detection share one notion of a cue.
    /// </summary>
    private static bool LooksLikeDialogue(string? preview)
    {
        return DialogueSpeakerAnalysisService.HasSpeakerCues(preview);
    }

    /// <summary>
    /// Besides the explicit who-says-what forms, any parameter containing "speaker" or the French
    /// "qui dit" turns this on.
    /// </summary>
    private static bool IsWhoSaysWhatRequest(AiTaskRequest request)
    {
        var value = string.Join(" ", new[]
        {
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType")
        });

        return value.Contains("who-says-what", StringComparison.OrdinalIgnoreCase)
               || value.Contains("who says what", StringComparison.OrdinalIgnoreCase)
               || value.Contains("speaker", StringComparison.OrdinalIgnoreCase)
               || value.Contains("qui dit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Machine-readable rows: item number, label, utterance, source line index, confidence with two
    /// decimals (0.8 becomes "0.80"), then the generic and inferred flags. Label and utterance are
    /// percent-encoded, so pipes or newlines inside them cannot break the row format.
    /// </summary>
    private static string FormatWhoSaysWhatCandidateRows(IReadOnlyList<WhoSaysWhatCandidate> candidates)
    {
        return string.Join(
            "\n",
            candidates
                .Take(12)
                .Select(candidate => string.Join(
                    "|",
                    candidate.ItemNumber.ToString(CultureInfo.InvariantCulture),
                    Uri.EscapeDataString(candidate.SpeakerLabel),
                    Uri.EscapeDataString(candidate.Utterance),
                    candidate.SourceLineIndex.ToString(CultureInfo.InvariantCulture),
                    candidate.Confidence.ToString("0.00", CultureInfo.InvariantCulture),
                    candidate.IsGenericSpeaker.ToString(),
                    candidate.IsInferredSpeaker.ToString())));
    }

    /// <summary>
    /// Human-readable lines for the prompt, such as "1. [Speaker A] Hello there". These lines are
    /// not escaped, unlike the rows above.
    /// </summary>
    private static string FormatWhoSaysWhatCandidatePromptLines(IReadOnlyList<WhoSaysWhatCandidate> candidates)
    {
        return string.Join(
            "\n",
            candidates
                .Take(8)
                .Select(candidate => $"{candidate.ItemNumber}. [{candidate.SpeakerLabel}] {candidate.Utterance}"));
    }

    /// <summary>
    /// Checks run in priority order. For example, a Summary item whose ContentStatus contains
    /// "Note" reports "teacher note", not "source preview". Any decision not matched by the switch
    /// falls back to the raw ContentStatus.
    /// </summary>
    private static string ResolveTextComprehensionSourceStatus(ContextBundleItem item)
    {
        if (item.InclusionDecision is ContextInclusionDecision.MetadataOnly)
        {
            return "metadata-only";
        }

        if (item.ContentStatus.Contains("GeneratedMaterial", StringComparison.OrdinalIgnoreCase))
        {
            return "material studentPage";
        }

        if (item.ContentStatus.Contains("Note", StringComparison.OrdinalIgnoreCase))
        {
            return "teacher note";
        }

        return item.InclusionDecision switch
        {
            ContextInclusionDecision.FullText or ContextInclusionDecision.Excerpt => "extracted text",
            ContextInclusionDecision.Summary => "source preview",
            ContextInclusionDecision.NotIncluded => "excluded",
            _ => item.ContentStatus
        };
    }

    /// <summary>
    /// Null or whitespace becomes empty. Otherwise pipes become slashes and line breaks become
    /// spaces, so the value fits one debug field.
    /// </summary>
    private static string EscapeDebugValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Replace("|", "/", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// IncludedInPrompt counts every item not marked NotIncluded, MetadataOnly ones included.
    /// StateMutationAllowed is always printed as false. A nonzero mutation count appends a warning
    /// to the same summary line.
    /// </summary>
    private static string BuildWorksheetContextStateSummary(
        AiTaskRequest request,
        ContextBundle contextBundle,
        int stateMutationCount)
    {
        var includedItemCount = contextBundle.Items
            .Count(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded);
        var debugSummary =
            $"WorksheetContextState: StateMutationAllowed=false; StateMutations={stateMutationCount}; " +
            $"Candidates={contextBundle.Items.Count}; IncludedInPrompt={includedItemCount}; " +
            $"UseOnlySelected={GetBooleanParameter(request, "WorksheetUseOnlySelectedMaterial").ToString().ToLowerInvariant()}.";

        return stateMutationCount == 0
            ? debugSummary
            : debugSummary + " Warning=Unexpected Context Manager state mutation during Worksheet generation.";
    }

    /// <summary>
    /// Returns an empty string when nothing changed, so callers can store the result without an
    /// extra check.
    /// </summary>
    private static string BuildContextStateMutationWarning(int stateMutationCount)
    {
        return stateMutationCount == 0
            ? string.Empty
            : "Unexpected Context Manager state mutation during AI generation.";
    }

    /// <summary>
    /// An empty dictionary returns the same layout with all counts at zero. Otherwise each count is
    /// taken independently over the values, so active and paused items need not add up to
    /// VisibleItems.
    /// </summary>
    private static string BuildContextStateSummary(IReadOnlyDictionary<string, ContextStateSnapshotItem> contextState)
    {
        if (contextState.Count == 0)
        {
            return "VisibleItems=0; Active=0; Paused=0; ForceIncluded=0; ForceExcluded=0.";
        }

        var activeCount = contextState.Values.Count(item => item.AvailabilityState == ContextAvailabilityState.Active);
        var pausedCount = contextState.Values.Count(item => item.AvailabilityState == ContextAvailabilityState.Paused);
        var forcedCount = contextState.Values.Count(item => item.UseMode == ContextUseMode.ForceInclude);
        var forcedOutCount = contextState.Values.Count(item => item.UseMode == ContextUseMode.ForceExclude);
        return $"VisibleItems={contextState.Count}; Active={activeCount}; Paused={pausedCount}; ForceIncluded={forcedCount}; ForceExcluded={forcedOutCount}.";
    }

    /// <summary>
    /// Builds a new bundle and a new item object per entry, so changes to the copy's items leave
    /// the source items untouched. Only Warnings and SelectedSegmentIds are copied into new lists;
    /// every other member is assigned as is.
    /// </summary>
    private static ContextBundle CloneContextBundle(ContextBundle source)
    {
        return new ContextBundle
        {
            TotalEstimatedTokens = source.TotalEstimatedTokens,
            MaxTokenBudget = source.MaxTokenBudget,
            IsWithinBudget = source.IsWithinBudget,
            Warnings = source.Warnings.ToList(),
            Items = source.Items
                .Select(item => new ContextBundleItem
                {
                    ContextItemId = item.ContextItemId,
                    DisplayName = item.DisplayName,
                    RubricKey = item.RubricKey,
                    Area = item.Area,
                    ContentStatus = item.ContentStatus,
                    RoleHint = item.RoleHint,
                    InclusionDecision = item.InclusionDecision,
                    PlannerInclusionDecision = item.PlannerInclusionDecision,
                    EstimatedTokens = item.EstimatedTokens,
                    Reason = item.Reason,
                    Preview = item.Preview,
                    FullSourceText = item.FullSourceText,
                    PreparedSummary = item.PreparedSummary,
                    SourceTextKind = item.SourceTextKind,
                    SourceType = item.SourceType,
                    MetadataJson = item.MetadataJson,
                    IsAiGeneratedTranscript = item.IsAiGeneratedTranscript,
                    RequiresTeacherReview = item.RequiresTeacherReview,
                    ScopeKind = item.ScopeKind,
                    SemanticRole = item.SemanticRole,
                    RequirementLevel = item.RequirementLevel,
                    SourceAuthority = item.SourceAuthority,
                    FinalPackingDecision = item.FinalPackingDecision,
                    FinalEstimatedTokens = item.FinalEstimatedTokens,
                    FinalPackingReason = item.FinalPackingReason,
                    SelectedSegmentIds = item.SelectedSegmentIds.ToList()
                })
                .ToList()
        };
    }

    /// <summary>
    /// Formats one context-manager snapshot item as a single semicolon-separated diagnostic line.
    /// </summary>
    private static string FormatContextUiState(ContextStateSnapshotItem item)
    {
        return $"Availability={item.AvailabilityState}; UseMode={item.UseMode}; Processing={item.ProcessingState}; Scope={item.ScopeKind}; Rubric={item.RubricKey}; Selected={item.IsSelected}";
    }
}
