/*
 * Sizes the model's output token budget and assembles the context bundle that goes with an AI task
 * prompt. ResolveRequestedOutputBudget picks a per-task output target, and
 * ResolveEffectiveOutputBudget then trims that target to what fits in the model's context window
 * after input tokens and a safety reserve. BuildContextBundleAsync either reuses an override
 * bundle or gathers, filters and prepares context items, hands them to the planner and annotates
 * the result. Along the way request.Parameters serves as shared state: budgets, source choices and
 * diagnostics are written into it, and later steps such as ResolveContextItemsForRequest read keys
 * like GenerationContextSource back out.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Checks run in a fixed order, and the first that applies wins: student feedback, then inline
    /// assist, then vision, then a per-task floor. Example: MaxTokens 0, package MaxOutputTokens
    /// 2000, LessonPlanDraft gives Math.Max(2000, 6144) = 6144.
    /// </summary>
    internal static int ResolveRequestedOutputBudget(
        AiTaskRequest request,
        AiProviderOptions options,
        PromptPackage promptPackage)
    {
        // A positive MaxTokens overrides the prompt package's own limit. If both are zero or
        // negative, only the inline and vision paths clamp the result up to 1.
        var configuredLimit = options.MaxTokens > 0
            ? options.MaxTokens
            : promptPackage.MaxOutputTokens;

        if (request.TaskKind == AiTaskKind.StudentWorkFeedbackDraft)
        {
            // Student feedback defers entirely to its reasoning policy, so none of the limits
            // below apply to it.
            return StudentFeedbackReasoningPolicy.OutputBudget(options);
        }

        // The flag must parse as a boolean true, and bool.TryParse ignores case. A missing or
        // unparseable value falls through to the other rules.
        if (request.Parameters.TryGetValue("InlineAssist", out var inlineAssistValue)
            && bool.TryParse(inlineAssistValue, out var isInlineAssist)
            && isInlineAssist)
        {
            // The sparkle value can only lower the budget, because Math.Min keeps the configured
            // limit as a ceiling. Example: with a limit of 4000, "600" yields 600, "9000" yields
            // 4000, and "0" or "-5" yields 1.
            var sparkleBudget = configuredLimit;
            // Parsing uses the invariant culture so the number reads the same under any UI locale.
            // An unparseable value leaves the configured limit in place.
            if (request.Parameters.TryGetValue("SparkleOutputBudget", out var sparkleBudgetValue)
                && int.TryParse(sparkleBudgetValue, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsedSparkleBudget))
            {
                sparkleBudget = parsedSparkleBudget;
            }
            return Math.Max(1, Math.Min(configuredLimit, sparkleBudget));
        }

        // Vision requests use the configured limit as is, with no per-task floor.
        if (options.IsVisionRequest)
        {
            return Math.Max(1, configuredLimit);
        }

        // Each task kind gets a minimum output size. MaterialDraft rises to 4096 for repair
        // attempts and long requests; CreateText with the prompt profile sizes itself from the
        // requested word count. Unlisted kinds fall back to ContextOutputReserveTokens.
        var minimumTokens = request.TaskKind switch
        {
            AiTaskKind.MaterialDraft => request.IsRepairAttempt
                ? 4096
                : IsLongMaterialDraftRequest(request, promptPackage)
                    ? 4096
                : MaterialDraftDefaultOutputTokens,
            AiTaskKind.CreateText => AiPromptArchitectureOptions.EnableCreateTextPromptProfile
                ? ResolveCreateTextOutputBudget(request)
                : 4096,
            AiTaskKind.MaterialVariation => 4096,
            AiTaskKind.FillInTheGap => 4096,
            AiTaskKind.WorksheetDraft or AiTaskKind.WorksheetSolution => 4096,
            AiTaskKind.LessonPlanDraft or AiTaskKind.WorksheetToLessonPlan => 6144,
            AiTaskKind.TeachingMaterialReview => 4096,
            AiTaskKind.StudentWorkFeedbackDraft => 4096,
            _ => ContextOutputReserveTokens
        };
        var effectiveLimit = minimumTokens;

        // Create Text profiles use their own budget instead of the configured limit.
        if (request.TaskKind == AiTaskKind.CreateText && AiPromptArchitectureOptions.EnableCreateTextPromptProfile)
        {
            // Because effectiveLimit equals minimumTokens, this returns the profile budget even
            // when the configured limit is larger. Example: with MaxTokens 8000 and "about 300
            // words", the result is MinimumUsefulMaterialDraftOutputTokens.
            return Math.Max(minimumTokens, effectiveLimit);
        }

        // On every other path the configured limit can only raise the floor, never lower it.
        // Example: MaxTokens 2000 with WorksheetDraft gives 4096.
        return Math.Max(configuredLimit, effectiveLimit);
    }

    /// <summary>
    /// The word count picks a band, and the selected output parts can then raise it. Example:
    /// "about 700 words" starts at 1536, and with teacher notes turned on it rises to 2048.
    /// </summary>
    private static int ResolveCreateTextOutputBudget(AiTaskRequest request)
    {
        var requestedWordCount = TryResolveRequestedWordCount(request.UserInstructions);
        var budget = requestedWordCount switch
        {
            null or <= 450 => MinimumUsefulMaterialDraftOutputTokens,
            <= 900 => 1536,
            _ => 2048
        };
        var partOptions = AiOutputPartOptions.FromRequest(request);
        if (partOptions.ShouldProduceDidacticRemarks || partOptions.IncludeFocus)
        {
            budget = Math.Max(budget, 1536);
        }
        if (partOptions.IncludeTeacherNotes)
        {
            budget = Math.Max(budget, 2048);
        }

        return budget;
    }

    /// <summary>
    /// Returns null for blank text, for text without a number-plus-word-unit phrase, and for counts
    /// outside two to five digits. Example: "5 words" yields null.
    /// </summary>
    private static int? TryResolveRequestedWordCount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // (?ix) makes the match case-insensitive and ignores whitespace inside the pattern. The
        // first alternative needs an approximation word before the number; the second accepts a
        // bare number followed by the unit. The leftmost match in the text is the one used.
        // Examples: "write around 600 words" captures 600 in group 1, and "250 Wörter" captures
        // 250 in group 2.
        var match = System.Text.RegularExpressions.Regex.Match(
            text,
            @"(?ix)
\b(?:about|aim\s+for|around|ca\.?|circa|ungefähr|ungefaehr|environ|aproximadamente)\s*
(\d{2,5})\s*(?:words?|wörter|woerter|mots|palabras|parole)\b
|
\b(\d{2,5})\s*(?:words?|wörter|woerter|mots|palabras|parole)\b");
        if (!match.Success)
        {
            return null;
        }

        // Only one group captures, depending on which alternative matched, so this reads whichever
        // one succeeded.
        var rawValue = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        return int.TryParse(rawValue, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Turns the requested output size into the size actually sent, plus the figures behind it.
    /// Example: window 8192, estimated input 5000, fitting packing evidence with SafetyMargin 512,
    /// and a request of 4096 give raw 2680 and effective 2680. Because that is clamped, the reason
    /// is "ContextPressure".
    /// </summary>
    internal static OutputBudgetResolution ResolveEffectiveOutputBudget(
        AiTaskRequest request,
        AiProviderOptions options,
        PromptPackage promptPackage,
        int requestedMaxOutputTokens)
    {
        // Vision requests skip the context arithmetic and report the requested value in the
        // context-window slot, with no reserve.
        if (options.IsVisionRequest)
        {
            return new OutputBudgetResolution(
                Math.Max(1, requestedMaxOutputTokens),
                requestedMaxOutputTokens,
                0,
                0,
                "None",
                false);
        }

        // The resolved context size takes precedence over the requested one. When neither is
        // positive, the window is treated as unknown.
        var contextWindow = options.ResolvedContextSize > 0
            ? options.ResolvedContextSize
            : options.RequestedContextSize > 0
                ? options.RequestedContextSize
                : 0;
        if (contextWindow <= 0)
        {
            // With no known window, the request passes through unclamped and only the default
            // reserve is reported.
            return new OutputBudgetResolution(
                Math.Max(1, requestedMaxOutputTokens),
                0,
                ContextOutputReserveTokens,
                0,
                "None",
                false);
        }

        // The packer's own safety margin is used only when its evidence says the prompt fit; a
        // null evidence object also falls back to the default reserve.
        var safetyReserve = promptPackage.FinalPackingEvidence?.Fits == true
            ? promptPackage.FinalPackingEvidence.SafetyMargin
            : ContextOutputReserveTokens;
        // Negative input estimates count as zero, so they cannot enlarge the available output.
        var rawAvailableOutput = contextWindow
            - Math.Max(0, promptPackage.EstimatedInputTokens)
            - safetyReserve;
        // When input plus reserve already fills the window, the output is still 1 rather than zero
        // or negative.
        var effectiveOutput = rawAvailableOutput <= 0
            ? 1
            : Math.Min(requestedMaxOutputTokens, rawAvailableOutput);
        var clamped = effectiveOutput < requestedMaxOutputTokens;
        // MaterialDraft is flagged when the raw space falls below the useful minimum, even if the
        // requested value itself was not clamped.
        var tooSmallUsefulOutput = request.TaskKind == AiTaskKind.MaterialDraft
            && rawAvailableOutput < MinimumUsefulMaterialDraftOutputTokens;
        return new OutputBudgetResolution(
            Math.Max(1, effectiveOutput),
            contextWindow,
            safetyReserve,
            rawAvailableOutput,
            clamped || tooSmallUsefulOutput ? "ContextPressure" : "None",
            tooSmallUsefulOutput);
    }

    /// <summary>
    /// The budget is raised to at least 4096 for MaterialDraft or any repair attempt; other
    /// requests keep their value. Example: FillInTheGap, not a repair, with 2000 keeps 2000, while
    /// MaterialDraft with 2000 becomes 4096.
    /// </summary>
    internal static int ResolveRepairOutputBudget(AiTaskRequest request, int requestedMaxOutputTokens)
    {
        return request.TaskKind is not AiTaskKind.MaterialDraft && !request.IsRepairAttempt
            ? requestedMaxOutputTokens
            : Math.Max(4096, requestedMaxOutputTokens);
    }

    /// <summary>
    /// A draft counts as long when the prompt carries any source context, more than 1200 context
    /// tokens, or one of the listed keywords in the joined request fields. Null fields join as
    /// empty text.
    /// </summary>
    internal static bool IsLongMaterialDraftRequest(AiTaskRequest request, PromptPackage promptPackage)
    {
        var sourceText = string.Join(
            " ",
            request.UserInstructions,
            request.LearningObjective,
            request.Subject,
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "RequestedActivityIntents"),
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "LiveWizardId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionSourceContextDebugRows"));

        return promptPackage.SourceContextTokens > 0
            || promptPackage.ContextTokens > 1200
            || ContainsAny(
                sourceText,
                "multiple-choice-test-plain-v0",
                "multiple-choice-test",
                "Multiple-Choice Test",
                "source",
                "source-based",
                "primary source",
                "history",
                "Geschichte",
                "Latin",
                "Latein",
                "classical",
                "klassisch",
                "long",
                "source-heavy");
    }

    /// <summary>
    /// The override path uses the result of CloneContextBundle rather than the override itself,
    /// runs only the filters and annotations, and skips the budget parameters and the planner.
    /// </summary>
    private async Task<ContextBundle?> BuildContextBundleAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        CancellationToken cancellationToken)
    {
        if (request.PromptContextBundleOverride is not null)
        {
            var overriddenBundle = ApplyStateFilterToBundleOverride(CloneContextBundle(request.PromptContextBundleOverride), request);
            ApplyGapFillContextPollutionFilter(request, overriddenBundle, _contextManagerViewModel.GetVisibleContextItems());
            AnnotateImageCropContext(request, overriddenBundle, _contextManagerViewModel.GetVisibleContextItems());
            RecordSourceUsagePlan(request, overriddenBundle);
            return overriddenBundle;
        }

        // Without a configured limit, 4000 is assumed.
        var configuredMaxTokens = options.MaxTokens > 0 ? options.MaxTokens : 4000;
        var isSparkleRequest = request.Parameters.TryGetValue("SparkleEducationalContextOnly", out var sparkleValue)
                               && bool.TryParse(sparkleValue, out var sparkleContextOnly)
                               && sparkleContextOnly;
        var maxTokens = isSparkleRequest
            ? 2000
            : request.TaskKind == AiTaskKind.CreateText && AiPromptArchitectureOptions.EnableCreateTextPromptProfile
                ? Math.Max(4000, configuredMaxTokens)
                : configuredMaxTokens;
        var reservedPromptTokens = ResolveReservedPromptTokens(request);
        // Sparkle input stays between 320 and 900 tokens; all other input is at least 1200.
        // Example: limit 4000 and 1500 reserved give 2500 normally, while sparkle takes
        // Math.Max(320, 500) = 500, then Math.Min(900, 500) = 500.
        var promptInputBudget = isSparkleRequest
            ? Math.Min(
                900,
                Math.Max(320, maxTokens - reservedPromptTokens))
            : Math.Max(1200, maxTokens - reservedPromptTokens);
        // These parameters are written before the early returns below, so student-feedback and
        // review requests carry them too.
        request.Parameters["ConfiguredMaterialTokenLimit"] = configuredMaxTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["EffectiveMaterialTokenLimit"] = configuredMaxTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ContextInputTokenLimit"] = maxTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["EffectivePromptInputBudget"] = promptInputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["MaxOutputTokens"] = configuredMaxTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["ModelContextWindowAssumed"] = "not configured";
        request.Parameters["TokenLimitSource"] = options.MaxTokens > 0
            ? "AiProviderOptions.MaxTokens / app material token setting"
            : "fallback";
        request.Parameters["TokenLimitClampReason"] = configuredMaxTokens < 4096
            ? "Configured limit below 4096; provider options may clamp long material output separately."
            : "None";
        request.Parameters["PromptConfiguredTokenLimit"] = configuredMaxTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["PromptEffectiveTokenLimit"] = promptInputBudget.ToString(System.Globalization.CultureInfo.InvariantCulture);
        request.Parameters["PromptReservedInstructionTokens"] = reservedPromptTokens.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Student feedback gets an empty bundle that carries only the input budget and is marked
        // as within budget; no context items are gathered.
        if (request.TaskKind == AiTaskKind.StudentWorkFeedbackDraft)
        {
            return new ContextBundle
            {
                MaxTokenBudget = promptInputBudget,
                IsWithinBudget = true
            };
        }

        // Review tasks build their bundle elsewhere and skip the filtering and diagnostics below.
        if (request.TaskKind == AiTaskKind.TeachingMaterialReview)
        {
            return await BuildTeachingMaterialReviewContextBundleAsync(request, cancellationToken);
        }

        // Variation and gap-fill tasks are planned as MaterialDraft. The scope is Sequence for
        // sequence tasks, Classroom for lesson plan drafts, and Lesson for everything else.
        var bundleRequest = new ContextBundleRequest
        {
            TaskKind = request.TaskKind is AiTaskKind.MaterialVariation or AiTaskKind.FillInTheGap
                ? "MaterialDraft"
                : request.TaskKind.ToString(),
            TaskIntent = ResolveContextTaskIntent(request),
            CurrentScopeKind = request.TaskKind is AiTaskKind.SequenceDraft or AiTaskKind.SequenceRevision
                ? ContextScopeKind.Sequence
                : request.TaskKind == AiTaskKind.LessonPlanDraft
                    ? ContextScopeKind.Classroom
                    : ContextScopeKind.Lesson,
            ClassroomId = request.ClassroomId,
            SequenceId = request.SequenceId,
            LessonId = request.LessonId,
            MaterialId = request.MaterialId,
            WorksheetId = request.WorksheetId,
            RequestedOutputKind = ResolveRequestedOutputKind(request),
            MaxTokenBudget = promptInputBudget,
            ReservedPromptTokens = reservedPromptTokens,
            AllowContextStateMutation = request.ContextStateMutationAllowed
        };
        var visibleItems = ResolveContextItemsForRequest(request);
        // The field type parses without regard to case and falls back to Unknown. Anchors split on
        // commas, are trimmed, and drop empty entries, so "fractions, , decimals" gives two
        // anchors. The sparkle selection then replaces visibleItems for every later step.
        if (isSparkleRequest)
        {
            var sparkleFieldType = request.Parameters.TryGetValue("InlineAssistFieldType", out var fieldTypeValue)
                && Enum.TryParse<AiAssistFieldType>(fieldTypeValue, true, out var parsedFieldType)
                    ? parsedFieldType
                    : AiAssistFieldType.Unknown;
            var sparkleAnchors = request.Parameters.TryGetValue("SparkleTopicAnchors", out var anchorsValue)
                ? anchorsValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : Array.Empty<string>();
            var sparkleSelection = SparkleEducationalContextFilter.Select(
                visibleItems,
                sparkleFieldType,
                request.Subject,
                sparkleAnchors);
            visibleItems = sparkleSelection.IncludedItems.ToList();
            request.Parameters["SparkleEducationalContextChars"] = sparkleSelection.EducationalContextChars.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SparkleInternalAppContextChars"] = "0";
            request.Parameters["SparkleExcludedInternalContextItems"] = sparkleSelection.ExcludedInternalItems.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SparkleRelevantContextCandidates"] = sparkleSelection.EligibleCandidates.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SparkleRelevantContextTopicalMatches"] = sparkleSelection.TopicalMatches.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SparkleRelevantContextDocumentsSelected"] = sparkleSelection.IncludedItems.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SparkleRelevantContextDocuments"] = string.Join(
                ", ",
                sparkleSelection.IncludedItems.Select(item => item.DisplayName).Where(name => !string.IsNullOrWhiteSpace(name)));
        }

        // Items go through three stages in order: the task-kind candidate filter, then prompt
        // preparation, then the planner. Each stage sees only what the previous one kept.
        var promptCandidateFilter = ContextPromptCandidateFilter.FilterContextItems(
            visibleItems,
            request.TaskKind.ToString());
        ContextPromptCandidateFilter.WriteDebugParameters(
            request.Parameters,
            promptCandidateFilter,
            "VisibleContextItemsBeforePromptBuild");

        var promptReadyItems = await PrepareContextItemsForPromptAsync(
            promptCandidateFilter.IncludedItems,
            request,
            cancellationToken);
        var bundle = _contextPlannerService.BuildBundle(bundleRequest, promptReadyItems.IncludedItems);
        if (isSparkleRequest)
        {
            // An excerpt counts as retrieved when the planner did not exclude it and it has a
            // non-blank preview.
            var retrievedExcerpts = bundle.Items.Count(item =>
                item.InclusionDecision is not (ContextInclusionDecision.NotIncluded or ContextInclusionDecision.Excluded)
                && !string.IsNullOrWhiteSpace(item.Preview));
            request.Parameters["SparkleRetrievedContextExcerpts"] = retrievedExcerpts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Warnings from prompt preparation are merged into the planner's bundle so they surface
        // together.
        foreach (var warning in promptReadyItems.Warnings)
        {
            bundle.Warnings.Add(warning);
        }
        WritePromptReadinessDiagnostics(request, promptReadyItems.IncludedItems, bundle);
        // These post-passes act on the planned bundle and receive visibleItems, which for sparkle
        // requests is already the narrowed selection. The source usage plan is recorded last.
        ApplyGapFillContextPollutionFilter(request, bundle, visibleItems);

        AnnotateSourceLikeMaterialContext(request, bundle);
        AnnotateImageCropContext(request, bundle, visibleItems);
        RecordContextAuthorityDiagnostics(request, bundle);
        RecordSourceUsagePlan(request, bundle);

        return bundle;
    }

    /// <summary>
    /// An override bundle counts as frozen right away. A request with no source parameter and no
    /// classroom, sequence or lesson id succeeds without freezing. Otherwise the source defaults to
    /// ArtifactContext.
    /// </summary>
    private bool ResolveGenerationContextSnapshot(AiTaskRequest request, AiProviderOptions options, out string? error)
    {
        error = null;
        if (request.PromptContextBundleOverride is not null)
        {
            request.Parameters["GenerationContextFrozen"] = bool.TrueString;
            return true;
        }

        if (!request.Parameters.TryGetValue("GenerationContextSource", out var source))
        {
            if (string.IsNullOrWhiteSpace(request.ClassroomId)
                && string.IsNullOrWhiteSpace(request.SequenceId)
                && string.IsNullOrWhiteSpace(request.LessonId))
            {
                return true;
            }

            source = "ArtifactContext";
        }

        // The comparison ignores case, and any value other than ArtifactContext goes to the active
        // snapshot. The resolver fills error when it fails, and the frozen flag is set only on
        // success.
        var resolved = string.Equals(source, "ArtifactContext", StringComparison.OrdinalIgnoreCase)
            ? _generationContextSnapshotResolver.TryApplyArtifactSnapshot(request, out error)
            : _generationContextSnapshotResolver.TryApplyActiveSnapshot(request, out error);
        if (resolved)
        {
            request.Parameters["GenerationContextFrozen"] = bool.TrueString;
        }
        return resolved;
    }

    /// <summary>
    /// Without a source parameter, the live visible items from the view model are used; with one,
    /// persisted items for the teaching context are loaded. The editor snapshot's lesson id takes
    /// precedence over request.LessonId.
    /// </summary>
    private List<ContextItem> ResolveContextItemsForRequest(AiTaskRequest request)
    {
        if (!request.Parameters.ContainsKey("GenerationContextSource"))
        {
            return _contextManagerViewModel.GetVisibleContextItems().ToList();
        }

        var items = _contextManagerService.GetPersistedItemsForTeachingContext(
            request.ClassroomId,
            request.SequenceId,
            request.LessonEditorSnapshot?.Lesson.Id ?? request.LessonId,
            request.MaterialId,
            request.WorksheetId).ToList();
        if (request.Parameters.TryGetValue("ValidatedReviewSourceLessonId", out var reviewLessonId))
        {
            // Items for the review source lesson are appended, and DistinctBy keeps the first item
            // for each Id, so items from the main context win on duplicates.
            items = items.Concat(_contextManagerService.GetPersistedItemsForTeachingContext(
                request.ClassroomId,
                request.SequenceId,
                reviewLessonId,
                null,
                null)).DistinctBy(item => item.Id).ToList();
        }
        // Null ids print as "-", for example "c1/-/l7". The key uses request.LessonId even when
        // the snapshot supplied a different lesson id.
        request.Parameters["ContextBundleScopeKey"] = $"{request.ClassroomId ?? "-"}/{request.SequenceId ?? "-"}/{request.LessonId ?? "-"}";
        request.Parameters["ContextBundleSource"] = request.Parameters["GenerationContextSource"];
        request.Parameters["ContextBundleCandidateCount"] = items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return items;
    }

    private static void RecordContextAuthorityDiagnostics(AiTaskRequest request, ContextBundle bundle)
    {
        // Anything not marked NotIncluded or Excluded is listed. A reason containing "Forced", in
        // any case, is reported as an explicit selection.
        var inspectorBatchItems = bundle.Items
            .Where(item => item.InclusionDecision is not (ContextInclusionDecision.NotIncluded or ContextInclusionDecision.Excluded))
            .Select(item => $"{item.DisplayName}|scope={item.ScopeKind}|sourceType={item.SourceType}|authority={item.SourceAuthority}|selection={(item.Reason.Contains("Forced", StringComparison.OrdinalIgnoreCase) ? "explicit" : "automatic")}");
        // Only NotIncluded items appear here, so Excluded items show in neither list.
        var excluded = bundle.Items
            .Where(item => item.InclusionDecision == ContextInclusionDecision.NotIncluded)
            .Select(item => item.DisplayName + "|reason=" + item.Reason);
        request.Parameters["IncludedContextSources"] = string.Join(Environment.NewLine, inspectorBatchItems);
        request.Parameters["ExcludedContextSources"] = string.Join(Environment.NewLine, excluded);
        // A missing source parameter is reported as "Legacy".
        request.Parameters["ContextEvidence"] = $"request={request.Id}; task={request.TaskKind}; context={request.ClassroomId ?? "-"}/{request.SequenceId ?? "-"}/{request.LessonId ?? "-"}; source={request.Parameters.GetValueOrDefault("GenerationContextSource", "Legacy")}; language={request.ResolvedTargetLanguage ?? request.InstructionLanguage ?? ""}";
    }

    /// <summary>
    /// Only sequence tasks get a plan. Visible items are looked up by Id ignoring case, and the
    /// first item wins when an Id repeats.
    /// </summary>
    private void RecordSourceUsagePlan(AiTaskRequest request, ContextBundle bundle)
    {
        if (request.TaskKind is not (AiTaskKind.SequenceDraft or AiTaskKind.SequenceRevision))
        {
            return;
        }

        var itemsById = _contextManagerViewModel.GetVisibleContextItems()
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var plan = new SourceUsagePlanningService().CreatePlan(bundle.Items, itemsById);
        request.Parameters["SourceUsagePlanJson"] = JsonSerializer.Serialize(plan);
        request.Parameters["SourceUsageRequiredCount"] = plan.Sources.Count(source => source.RequirementLevel == SourceRequirementLevel.Required).ToString();
        request.Parameters["SourceUsageLessonSourceCount"] = plan.Sources.Count(source => source.Scope == ContextScopeKind.Lesson).ToString();
    }
}
