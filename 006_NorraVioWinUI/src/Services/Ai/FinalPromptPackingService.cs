/*
 * Fits a planner's context bundle into a model prompt under a token budget, and detects
 * full-sentence answer instructions in request text. Pack clones the bundle and marks every item
 * omitted, then measures the prompt with no sources. It then re-admits planned items greedily in
 * priority order, trying for each the planner's representation, the prepared summary, a
 * binary-searched truncation and finally metadata only. Every attempt mutates the item in place
 * and rebuilds the whole prompt through the caller's builder, so later items only get the budget
 * that earlier ones left. FullSentenceAnswerInstructionDetector joins several request fields and
 * reports the first English, German or French pattern that matches.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Selects final source representations after the complete prompt has been assembled and measured.
/// Planner evidence is preserved independently of the selection made here.
/// </summary>
public sealed class FinalPromptPackingService
{
    /// <summary>
    /// Multiplies every estimate, so 1000 raw tokens count as 1150.
    /// </summary>
    public const double EstimationSafetyFactor = 1.15d;
    /// <summary>
    /// Floor for the margin, which is max(128, ceil(3% of the window)): a 2048 window gives 62, so
    /// 128 is used, while 8192 gives 246.
    /// </summary>
    private const int MinimumSafetyMarginTokens = 128;
    /// <summary>
    /// Texts shorter than this are never truncated, and a word or sentence boundary is only used if
    /// it lies at or past this index.
    /// </summary>
    private const int MinimumUsefulTruncationCharacters = 160;
    /// <summary>
    /// Appended to every truncated candidate, so its length counts toward the estimate being
    /// tested.
    /// </summary>
    private const string TruncationMarker = "\n[Truncated for model context limit.]";

    public FinalPromptPackingResult Pack(
        AiTaskRequest request,
        ContextBundle plannedBundle,
        int effectiveContextWindow,
        int outputReserve,
        string modelProfile,
        Func<ContextBundle, PromptPackage> promptBuilder)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(plannedBundle);
        ArgumentNullException.ThrowIfNull(promptBuilder);

        var safeContextWindow = Math.Max(1, effectiveContextWindow);
        var reserve = Math.Max(1, outputReserve);
        var safetyMargin = Math.Max(MinimumSafetyMarginTokens, (int)Math.Ceiling(safeContextWindow * 0.03d));
        // For example, window 8192, reserve 1024 and margin 246 give an input limit of 6922
        // tokens, clamped to 0 if the reserve and margin exceed the window.
        var inputLimit = Math.Max(0, safeContextWindow - reserve - safetyMargin);
        // Working copy whose items stay index-aligned with plannedBundle, which keeps the
        // planner's values and is read as the source for every attempt.
        var packed = CloneBundle(plannedBundle);

        foreach (var item in packed.Items)
        {
            // Records the planner's choice before it is cleared, unless one was already recorded.
            item.PlannerInclusionDecision = item.PlannerInclusionDecision == ContextInclusionDecision.NotIncluded && item.InclusionDecision != ContextInclusionDecision.NotIncluded
                ? item.InclusionDecision
                : item.PlannerInclusionDecision;
            // Clearing every item lets the next prompt build measure only the mandatory,
            // source-free part.
            item.InclusionDecision = ContextInclusionDecision.NotIncluded;
            item.Preview = null;
            item.FullSourceText = null;
            item.FinalPackingDecision = ContextPackingDecision.Omitted;
            item.FinalEstimatedTokens = 0;
            item.FinalPackingReason = "Omitted by final packing.";
        }

        var mandatoryPrompt = BuildPrompt(packed, promptBuilder);
        var mandatoryEstimate = EstimateConservatively(mandatoryPrompt);
        var evidence = CreateEvidence(request, modelProfile, safeContextWindow, reserve, safetyMargin, mandatoryEstimate, inputLimit);

        // When the mandatory part alone exceeds the limit, all items stay omitted and no source is
        // tried.
        if (mandatoryEstimate > inputLimit)
        {
            evidence.FinalEstimatedInputSize = mandatoryEstimate;
            evidence.RequiredContextWindow = RequiredContextWindowFor(mandatoryEstimate, reserve, safeContextWindow);
            evidence.Fits = false;
            evidence.Items = BuildEvidence(plannedBundle, packed);
            mandatoryPrompt.FinalPackingEvidence = evidence;
            return new FinalPromptPackingResult
            {
                PackedBundle = packed,
                PromptPackage = mandatoryPrompt,
                Evidence = evidence,
                ErrorMessage = "The mandatory prompt requires a larger runtime context window."
            };
        }

        // Only planner-included items compete, lowest priority number first, then by original
        // position, then by id. The kept index addresses the matching packed item.
        var candidates = plannedBundle.Items
            .Select((item, index) => new { Item = item, Index = index })
            .Where(candidate => candidate.Item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .OrderBy(candidate => GetPriority(candidate.Item))
            .ThenBy(candidate => candidate.Index)
            .ThenBy(candidate => candidate.Item.ContextItemId, StringComparer.Ordinal);

        // Accepted items stay applied, so each later candidate is measured against the prompt that
        // already contains them.
        foreach (var candidate in candidates.ToList())
        {
            var source = candidate.Item;
            var target = packed.Items[candidate.Index];

            if (TryRepresentation(target, source.InclusionDecision, source.Preview, source.FullSourceText,
                ContextPackingDecision.Included, "Included at the planner-selected representation.",
                packed, promptBuilder, inputLimit, out _))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(source.PreparedSummary))
            {
                // Skipped when the trimmed summary equals the trimmed preview.
                if (!string.Equals(source.PreparedSummary.Trim(), source.Preview?.Trim(), StringComparison.Ordinal))
                {
                    if (TryRepresentation(target, ContextInclusionDecision.Summary, source.PreparedSummary, source.PreparedSummary,
                        ContextPackingDecision.Shortened, "Shortened to the existing prepared summary.",
                        packed, promptBuilder, inputLimit, out _))
                    {
                        continue;
                    }
                }
            }

            // Uses the preview, or else the full text, trimmed. It is empty when both are blank,
            // and the truncation step then rejects it.
            var representativeText = FirstNonEmpty(source.Preview, source.FullSourceText);
            if (TryTruncatedRepresentation(target, source, representativeText, packed, promptBuilder, inputLimit, out _))
            {
                continue;
            }

            if (!TryRepresentation(target, ContextInclusionDecision.MetadataOnly, null, null,
                ContextPackingDecision.MetadataOnly, "Reduced to metadata because source text did not fit.",
                packed, promptBuilder, inputLimit, out _))
            {
                // Replaces the generic reason set by the failed metadata attempt.
                ResetOmitted(target, "Omitted because even metadata would exceed the final source budget.");
            }
        }

        packed.TotalEstimatedTokens = packed.Items.Sum(item => item.FinalEstimatedTokens);
        // Budget left for sources after the mandatory prompt, clamped at zero.
        packed.MaxTokenBudget = Math.Max(0, inputLimit - mandatoryEstimate);
        packed.IsWithinBudget = true;

        // Rebuilt from the settled item states, which also refreshes per-item estimates and the
        // bundle total.
        var finalPrompt = BuildPrompt(packed, promptBuilder);
        var finalEstimate = EstimateConservatively(finalPrompt);
        evidence.FinalEstimatedInputSize = finalEstimate;
        evidence.Fits = finalEstimate <= inputLimit;
        evidence.RequiredContextWindow = evidence.Fits
            ? safeContextWindow
            : RequiredContextWindowFor(finalEstimate, reserve, safeContextWindow);
        evidence.Items = BuildEvidence(plannedBundle, packed);
        // Counts as a loss only when a planner-included item ends fully omitted and is either
        // required or has "Pedagogical" authority. Metadata-only or shortened results do not
        // count.
        evidence.MeaningfulContextLoss = plannedBundle.Items
            .Select((source, index) => new { Source = source, Final = packed.Items[index] })
            .Any(candidate => candidate.Source.InclusionDecision != ContextInclusionDecision.NotIncluded
                && candidate.Final.FinalPackingDecision == ContextPackingDecision.Omitted
                && (string.Equals(candidate.Source.SourceAuthority, "Pedagogical", StringComparison.OrdinalIgnoreCase)
                    || candidate.Source.RequirementLevel == SourceRequirementLevel.Required));
        if (evidence.MeaningfulContextLoss)
        {
            packed.Warnings.Add("An explicitly required or pedagogical source could not be included within the selected model context window.");
        }

        // Replaces the builder's own estimate with the conservative one used for every decision.
        finalPrompt.EstimatedInputTokens = finalEstimate;
        finalPrompt.FinalPackingEvidence = evidence;
        return new FinalPromptPackingResult
        {
            PackedBundle = packed,
            PromptPackage = finalPrompt,
            Evidence = evidence,
            ErrorMessage = evidence.Fits ? null : "The packed prompt requires a larger runtime context window."
        };
    }

    /// <summary>
    /// Applies one representation to the target in place, rebuilds the whole prompt and keeps it if
    /// the estimate is within the limit. On failure the target reverts to omitted, so the bundle
    /// returns to its earlier state. The out prompt is the last one built, even when it did not
    /// fit.
    /// </summary>
    private static bool TryRepresentation(
        ContextBundleItem target,
        ContextInclusionDecision decision,
        string? preview,
        string? fullText,
        ContextPackingDecision packingDecision,
        string reason,
        ContextBundle bundle,
        Func<ContextBundle, PromptPackage> promptBuilder,
        int inputLimit,
        out PromptPackage prompt)
    {
        Apply(target, decision, preview, fullText, packingDecision, reason);
        prompt = BuildPrompt(bundle, promptBuilder);
        var estimate = EstimateConservatively(prompt);
        if (estimate <= inputLimit)
        {
            // The per-item figure counts only the preview text, not fullText.
            target.FinalEstimatedTokens = EstimateItemTokens(preview, decision);
            return true;
        }

        ResetOmitted(target, "Omitted by final packing.");
        return false;
    }

    /// <summary>
    /// Binary-searches the longest cut length whose truncated text, with the marker appended, still
    /// lets the whole prompt fit.
    /// </summary>
    private static bool TryTruncatedRepresentation(
        ContextBundleItem target,
        ContextBundleItem source,
        string text,
        ContextBundle bundle,
        Func<ContextBundle, PromptPackage> promptBuilder,
        int inputLimit,
        out PromptPackage prompt)
    {
        // Assigns the out value before the early return below.
        prompt = BuildPrompt(bundle, promptBuilder);
        if (string.IsNullOrWhiteSpace(text) || text.Length < MinimumUsefulTruncationCharacters)
        {
            return false;
        }

        var low = MinimumUsefulTruncationCharacters;
        // For a 1000-character text the search spans 160 to 999, so the first probe is 160 + 839/2
        // = 579.
        var high = text.Length - 1;
        string? best = null;
        PromptPackage? bestPrompt = null;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var candidate = TruncateAtBoundary(text, middle) + TruncationMarker;
            Apply(target, ContextInclusionDecision.Summary, candidate, candidate,
                ContextPackingDecision.Shortened, "Truncated at a textual boundary to fit the final model budget.");
            var candidatePrompt = BuildPrompt(bundle, promptBuilder);
            // A fit moves the search to longer cuts and a miss to shorter ones, which relies on
            // the estimate growing with the cut length.
            if (EstimateConservatively(candidatePrompt) <= inputLimit)
            {
                best = candidate;
                bestPrompt = candidatePrompt;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        // Even the shortest cut did not fit.
        if (best is null || bestPrompt is null)
        {
            ResetOmitted(target, "Omitted by final packing.");
            return false;
        }

        // Re-applies the best fit, because the last probe may have left a longer, failing
        // candidate on the target.
        Apply(target, ContextInclusionDecision.Summary, best, best,
            ContextPackingDecision.Shortened, "Truncated at a textual boundary to fit the final model budget.");
        target.FinalEstimatedTokens = EstimateItemTokens(best, ContextInclusionDecision.Summary);
        prompt = bestPrompt;
        return true;
    }

    /// <summary>
    /// Leaves FinalEstimatedTokens alone, and callers set it after a decision.
    /// </summary>
    private static void Apply(ContextBundleItem item, ContextInclusionDecision decision, string? preview, string? fullText, ContextPackingDecision packingDecision, string reason)
    {
        item.InclusionDecision = decision;
        item.Preview = preview;
        item.FullSourceText = fullText;
        item.FinalPackingDecision = packingDecision;
        item.FinalPackingReason = reason;
    }

    private static void ResetOmitted(ContextBundleItem item, string reason)
    {
        Apply(item, ContextInclusionDecision.NotIncluded, null, null, ContextPackingDecision.Omitted, reason);
        item.FinalEstimatedTokens = 0;
    }

    /// <summary>
    /// Takes the larger of the builder's estimate and characters/4 (at least 1), scaled by 1.15 and
    /// rounded up. For example, a builder estimate of 900 with a 4000-character preview uses 1000,
    /// giving 1150.
    /// </summary>
    private static int EstimateConservatively(PromptPackage package)
        => (int)Math.Ceiling(Math.Max(package.EstimatedInputTokens, Math.Max(1, package.FullPromptPreview.Length / 4)) * EstimationSafetyFactor);

    /// <summary>
    /// Starts from the rounded sum of input, reserve and the 128 floor, then grows while the 3%
    /// margin of the candidate itself leaves too little usable input. The result is never below the
    /// current window.
    /// </summary>
    private static int RequiredContextWindowFor(int inputEstimate, int outputReserve, int currentWindow)
    {
        var candidate = ContextWindowPreflight.RoundUpToContextStep(Math.Max(1, inputEstimate) + Math.Max(1, outputReserve) + MinimumSafetyMarginTokens);
        while (true)
        {
            var marginCandidate = Math.Max(MinimumSafetyMarginTokens, (int)Math.Ceiling(candidate * 0.03d));
            var usable = candidate - marginCandidate - Math.Max(1, outputReserve);
            if (usable >= inputEstimate)
            {
                break;
            }
            // Adding one before rounding makes each retry at least one token larger, so the loop
            // advances.
            candidate = ContextWindowPreflight.RoundUpToContextStep(candidate + 1);
        }
        return Math.Max(currentWindow, candidate);
    }

    /// <summary>
    /// Metadata-only items count a flat 16, blank text 0, otherwise ceil(length/4 × 1.15): 400
    /// characters give 115.
    /// </summary>
    private static int EstimateItemTokens(string? text, ContextInclusionDecision decision)
        => decision == ContextInclusionDecision.MetadataOnly
            ? 16
            : string.IsNullOrWhiteSpace(text)
                ? 0
                : (int)Math.Ceiling((text.Length / 4d) * EstimationSafetyFactor);

    /// <summary>
    /// Refreshes each item's estimate and the bundle total before calling the builder, so the
    /// builder always sees figures matching the current states.
    /// </summary>
    private static PromptPackage BuildPrompt(ContextBundle bundle, Func<ContextBundle, PromptPackage> promptBuilder)
    {
        foreach (var item in bundle.Items)
        {
            item.EstimatedTokens = item.InclusionDecision == ContextInclusionDecision.NotIncluded
                ? 0
                : EstimateItemTokens(item.Preview, item.InclusionDecision);
        }
        bundle.TotalEstimatedTokens = bundle.Items.Sum(item => item.EstimatedTokens);
        return promptBuilder(bundle);
    }

    /// <summary>
    /// Lower numbers are packed first. The generated check precedes the lesson, sequence and
    /// classroom checks, so a generated lesson item that is not a note gets 7 rather than 2.
    /// </summary>
    private static int GetPriority(ContextBundleItem item)
    {
        if (item.RequirementLevel == SourceRequirementLevel.Required) return 0;
        if (item.ScopeKind == ContextScopeKind.Lesson && IsTeacherNote(item)) return 1;
        if (IsGenerated(item)) return 7;
        if (item.ScopeKind == ContextScopeKind.Lesson) return 2;
        if (item.ScopeKind == ContextScopeKind.Sequence) return 3;
        if (item.ScopeKind == ContextScopeKind.Classroom) return 4;
        if (string.Equals(item.SourceAuthority, "Progression", StringComparison.OrdinalIgnoreCase)) return 5;
        return 6;
    }

    /// <summary>
    /// Plain case-insensitive substring tests, so any SourceType containing "Note" qualifies.
    /// </summary>
    private static bool IsTeacherNote(ContextBundleItem item)
        => item.SourceType.Contains("Note", StringComparison.OrdinalIgnoreCase)
            || item.RoleHint.Contains("note", StringComparison.OrdinalIgnoreCase)
            || item.Area.Contains("note", StringComparison.OrdinalIgnoreCase);

    private static bool IsGenerated(ContextBundleItem item)
        => item.SourceType.Contains("TeacherMaterial", StringComparison.OrdinalIgnoreCase)
            || item.ContentStatus.Contains("Generated", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the trimmed text when it already fits. Otherwise it cuts at the maximum and keeps
    /// through the last '.', newline or space if that sits at index 160 or later. For example, a
    /// max of 300 with a last space at 287 keeps 288 characters before trimming the end.
    /// </summary>
    private static string TruncateAtBoundary(string text, int maximumCharacters)
    {
        if (text.Length <= maximumCharacters) return text.Trim();
        var value = text[..maximumCharacters];
        var sentenceEnd = Math.Max(value.LastIndexOf('.'), Math.Max(value.LastIndexOf('\n'), value.LastIndexOf(' ')));
        var clipped = sentenceEnd >= MinimumUsefulTruncationCharacters ? value[..(sentenceEnd + 1)] : value;
        return clipped.TrimEnd();
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// The optional budget is the input limit minus the mandatory estimate, clamped at zero.
    /// Missing classroom, sequence and lesson ids become empty strings.
    /// </summary>
    private static FinalPromptPackingEvidence CreateEvidence(
        AiTaskRequest request,
        string modelProfile,
        int contextWindow,
        int reserve,
        int safetyMargin,
        int mandatoryEstimate,
        int inputLimit)
        => new()
        {
            RequestId = request.Id,
            Feature = request.TaskKind.ToString(),
            ModelProfile = modelProfile,
            EffectiveContextWindow = contextWindow,
            OutputReserve = reserve,
            MandatoryPromptEstimate = mandatoryEstimate,
            OptionalSourceBudget = Math.Max(0, inputLimit - mandatoryEstimate),
            SafetyMargin = safetyMargin,
            EstimationSafetyFactor = EstimationSafetyFactor,
            ClassroomId = request.ClassroomId ?? string.Empty,
            SequenceId = request.SequenceId ?? string.Empty,
            LessonId = request.LessonId ?? string.Empty
        };

    /// <summary>
    /// Pairs planned and packed items by index and derives the planner decision with the same
    /// fallback used in Pack. Planner-excluded items report the planner's reason or a default, and
    /// the others report the final packing reason.
    /// </summary>
    private static IReadOnlyList<FinalPromptPackingItemEvidence> BuildEvidence(ContextBundle planned, ContextBundle packed)
        => planned.Items.Select((source, index) =>
        {
            var final = packed.Items[index];
            var plannerDecision = source.PlannerInclusionDecision == ContextInclusionDecision.NotIncluded && source.InclusionDecision != ContextInclusionDecision.NotIncluded
                ? source.InclusionDecision
                : source.PlannerInclusionDecision;
            return new FinalPromptPackingItemEvidence
            {
                SourceId = source.ContextItemId,
                Title = source.DisplayName,
                Scope = source.ScopeKind.ToString(),
                SourceType = source.SourceType,
                Authority = source.SourceAuthority,
                PlannerDecision = plannerDecision.ToString(),
                FinalPackingDecision = final.FinalPackingDecision,
                EstimatedTokenContribution = final.FinalEstimatedTokens,
                Reason = source.InclusionDecision == ContextInclusionDecision.NotIncluded
                    ? FirstNonEmpty(source.Reason, "Excluded by context planning.")
                    : final.FinalPackingReason
            };
        }).ToList();

    /// <summary>
    /// Gives the copy its own Warnings, Items and SelectedSegmentIds lists, so warnings added
    /// during packing are not added to the planned bundle's list.
    /// </summary>
    private static ContextBundle CloneBundle(ContextBundle source)
        => new()
        {
            TotalEstimatedTokens = source.TotalEstimatedTokens,
            MaxTokenBudget = source.MaxTokenBudget,
            IsWithinBudget = source.IsWithinBudget,
            Warnings = source.Warnings.ToList(),
            Items = source.Items.Select(item => new ContextBundleItem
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
                SelectedSegmentIds = item.SelectedSegmentIds.ToList()
            }).ToList()
        };
}

/// <summary>
/// Centralized lexical detection for instructions that require source questions
/// to be answered as complete sentences.
/// </summary>
public static class FullSentenceAnswerInstructionDetector
{
    /// <summary>
    /// Checked in order, and the first match supplies the reason, so "Antworte in ganzen Sätzen"
    /// reports "in ganzen Saetzen" because that pattern precedes the antworte one. Every pattern is
    /// case-insensitive and bounded by \b, and the character classes accept umlaut or accent
    /// spellings.
    /// </summary>
    private static readonly IReadOnlyList<(Regex Pattern, string Reason)> Patterns = new[]
    {
        (new Regex(@"(?i)\banswer\s+in\s+full\s+sentences?\b", RegexOptions.Compiled),
            "Teacher instruction: answer in full sentences."),
        (new Regex(@"(?i)\bfull\s+sentences?\b", RegexOptions.Compiled),
            "Teacher instruction: full sentences."),
        (new Regex(@"(?i)\bcomplete\s+(?:sentences?|answers?)\b", RegexOptions.Compiled),
            "Teacher instruction: complete sentences/answers."),
        (new Regex(@"(?i)\bin\s+ganzen\s+s[aä]tzen\b", RegexOptions.Compiled),
            "Teacher instruction: in ganzen Saetzen."),
        (new Regex(@"(?i)\bganze\s+s[aä]tze\b", RegexOptions.Compiled),
            "Teacher instruction: ganze Saetze."),
        (new Regex(@"(?i)\bvollst[aä]ndige\s+s[aä]tze\b", RegexOptions.Compiled),
            "Teacher instruction: vollstaendige Saetze."),
        (new Regex(@"(?i)\bantworte\s+in\s+ganzen\s+s[aä]tzen\b", RegexOptions.Compiled),
            "Teacher instruction: antworte in ganzen Saetzen."),
        (new Regex(@"(?i)\bantwortsatz\b", RegexOptions.Compiled),
            "Teacher instruction: Antwortsatz."),
        (new Regex(@"(?i)\bphrases?\s+compl[eè]tes?\b", RegexOptions.Compiled),
            "Teacher instruction: phrases completes."),
        (new Regex(@"(?i)\br[eé]ponses?\s+compl[eè]tes?\b", RegexOptions.Compiled),
            "Teacher instruction: reponses completes."),
        (new Regex(@"(?i)\br[eé]ponds?\s+par\s+des\s+phrases?\s+compl[eè]tes?\b", RegexOptions.Compiled),
            "Teacher instruction: reponds par des phrases completes."),
        (new Regex(@"(?i)\br[eé]pondre\s+avec\s+des\s+phrases?\s+compl[eè]tes?\b", RegexOptions.Compiled),
            "Teacher instruction: repondre avec des phrases completes.")
    };

    /// <summary>
    /// Writes the result both to the typed properties and to Parameters, where Required becomes
    /// "True" or "False" and any earlier values under those keys are overwritten.
    /// </summary>
    public static void Annotate(AiTaskRequest request)
    {
        var result = Detect(request);
        request.RequireFullSentenceAnswers = result.Required;
        request.FullSentenceAnswerReason = result.Reason;
        request.Parameters["RequireFullSentenceAnswers"] = result.Required.ToString();
        request.Parameters["FullSentenceAnswerReason"] = result.Reason;
    }

    public static FullSentenceAnswerInstructionResult Detect(AiTaskRequest request)
    {
        // Gathers the free-text fields and four optional parameters, dropping any that are blank.
        var values = new[]
        {
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            request.OutputFormat,
            request.LearningObjective,
            request.Parameters.TryGetValue("WizardTitle", out var title) ? title : null,
            request.Parameters.TryGetValue("WizardOutputExpectation", out var expectation) ? expectation : null,
            request.Parameters.TryGetValue("TextComprehensionTaskType", out var questionsTaskType) ? questionsTaskType : null,
            request.Parameters.TryGetValue("RequestedTaskTypeRaw", out var taskType) ? taskType : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToList();

        // Joining with spaces lets a phrase split across two fields match, such as one field
        // ending in "full" and the next starting with "sentences".
        var combined = string.Join(" ", values);
        foreach (var (pattern, reason) in Patterns)
        {
            if (pattern.IsMatch(combined))
            {
                return new FullSentenceAnswerInstructionResult(true, reason);
            }
        }

        // With no match the result is not required, with an empty reason.
        return new FullSentenceAnswerInstructionResult(false, string.Empty);
    }
}
