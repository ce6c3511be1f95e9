/*
 * Sizes a llama.cpp context window for one request. It adds token estimates for the context
 * bundle, the prompt instructions, the schema and rules, and the expected answer, then inflates
 * the total by a 20% safety factor. Estimate derives those parts from the request, prompt package
 * and bundle and hands them to EvaluateEstimates. EvaluateEstimates first tries shrunken context
 * estimates, normal and then aggressive, before picking the smallest window tier that fits and
 * choosing to reload, proceed or warn. All members are static and keep no state beyond the shared
 * tier table and constants.
 */
using System;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Estimates whether a prompt package can fit into the selected llama.cpp window.
/// </summary>
public static class ContextWindowPreflight
{
    /// <summary>
    /// Multiplier applied before tier selection; ApplySafetyFactor rounds the product up, so 1001
    /// tokens become 1202.
    /// </summary>
    public const double SafetyFactor = 1.20;
    /// <summary>
    /// Serves both as the threshold above which simplification is tried and as the floor applied to
    /// the caller's current context size.
    /// </summary>
    public const int PreferredContextWindow = 4096;
    public const int SupportedFallbackContextWindow = 8192;
    /// <summary>
    /// A desired window above this value, when no reload is needed, yields the large-context
    /// warning action.
    /// </summary>
    public const int RecommendedHardwareContextWindow = 16384;

    /// <summary>
    /// Must stay ascending, because SelectContextTier returns the first entry at least the required
    /// size, and the last entry seeds the power-of-two growth beyond the table.
    /// </summary>
    private static readonly int[] ContextWindowTiers =
    {
        4096,
        8192,
        16384,
        32768,
        65536,
        131072
    };

    public static ContextWindowPreflightResult Estimate(
        AiTaskRequest request,
        PromptPackage promptPackage,
        ContextBundle contextBundle,
        int currentRequestedContext)
    {
        // Any null argument throws ArgumentNullException before any estimate is computed.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(promptPackage);
        ArgumentNullException.ThrowIfNull(contextBundle);

        var contextBundleTokens = Math.Max(0, contextBundle.TotalEstimatedTokens);
        var schemaAndRulesTokens = EstimateSchemaAndRules(promptPackage);
        // Example: 3000 input tokens, an 1800-token bundle and no explicit schema counts give a
        // schema estimate of 600 and instructions of 3000 - 1800 - 600 = 600; a package that
        // undercounts is floored at zero.
        var promptInstructionTokens = Math.Max(
            0,
            promptPackage.EstimatedInputTokens - contextBundleTokens - schemaAndRulesTokens);
        var answerBudgetTokens = EstimateExpectedAnswerBudget(request);

        return EvaluateEstimates(
            contextBundleTokens,
            promptInstructionTokens + schemaAndRulesTokens,
            answerBudgetTokens,
            currentRequestedContext,
            EstimateSimplifiedContextTokens(contextBundle, aggressive: false),
            EstimateSimplifiedContextTokens(contextBundle, aggressive: true),
            promptInstructionTokens,
            schemaAndRulesTokens);
    }

    public static ContextWindowPreflightResult EvaluateEstimates(
        int contextBundleEstimate,
        int promptAndSchemaEstimate,
        int expectedAnswerBudget,
        int currentRequestedContext,
        int? simplifiedContextEstimate = null,
        int? aggressiveContextEstimate = null,
        int? promptInstructionEstimate = null,
        int? schemaAndRulesEstimate = null)
    {
        // Negative inputs become zero, and the current context is raised to at least 4096, so an
        // unset or smaller value does not force a "reload 4096".
        contextBundleEstimate = Math.Max(0, contextBundleEstimate);
        promptAndSchemaEstimate = Math.Max(0, promptAndSchemaEstimate);
        expectedAnswerBudget = Math.Max(0, expectedAnswerBudget);
        currentRequestedContext = Math.Max(PreferredContextWindow, currentRequestedContext);

        var rawEstimate =
            contextBundleEstimate +
            promptAndSchemaEstimate +
            expectedAnswerBudget;
        // Example: a bundle of 1800, prompt and schema of 1200 and an answer of 700 give a raw
        // 3700 and an adjusted 4440, which exceeds 4096 and triggers simplification.
        var safetyAdjusted = ApplySafetyFactor(rawEstimate);

        var simplificationAttempted = false;
        var estimateAfter = safetyAdjusted;

        // Adaptive context: try a simpler user-selected context scope before increasing the window.
        if (safetyAdjusted > PreferredContextWindow)
        {
            simplificationAttempted = true;
            // The simplified figure is clamped to the full bundle, so simplification can only
            // lower the total; continuing the example, a simplified bundle of 1000 gives ceil(2900
            // × 1.2) = 3480, which fits 4096 and skips the aggressive step.
            var contextEstimate = Math.Clamp(
                simplifiedContextEstimate ?? contextBundleEstimate,
                0,
                contextBundleEstimate);
            estimateAfter = ApplySafetyFactor(contextEstimate + promptAndSchemaEstimate + expectedAnswerBudget);
        }

        // Runs only when the first step left the estimate above 4096; otherwise estimateAfter
        // already holds an adjusted value that fits.
        if (estimateAfter > PreferredContextWindow)
        {
            simplificationAttempted = true;
            // Falls back to the simplified figure and then to the full bundle when the caller
            // supplies no aggressive figure.
            var aggressiveEstimate = Math.Clamp(
                aggressiveContextEstimate ?? simplifiedContextEstimate ?? contextBundleEstimate,
                0,
                contextBundleEstimate);
            estimateAfter = ApplySafetyFactor(aggressiveEstimate + promptAndSchemaEstimate + expectedAnswerBudget);
        }

        // The window is chosen from the post-simplification estimate, while the result still
        // reports the raw and pre-simplification figures.
        var desired = SelectContextTier(estimateAfter);
        // A desired window at or below the current one yields proceed, so the window is never
        // shrunk here.
        var action = desired > currentRequestedContext
            ? $"reload {desired}"
            : desired > RecommendedHardwareContextWindow
                ? "proceed with large-context warning"
                : "proceed";

        // Without an explicit split, the whole combined figure is reported as instructions and the
        // schema part becomes zero, so the two always sum to the combined estimate.
        var instructionEstimate = Math.Max(0, promptInstructionEstimate ?? promptAndSchemaEstimate);
        var schemaEstimate = Math.Max(0, schemaAndRulesEstimate ?? promptAndSchemaEstimate - instructionEstimate);

        return new ContextWindowPreflightResult(
            ContextBundleEstimateTokens: contextBundleEstimate,
            PromptInstructionEstimateTokens: instructionEstimate,
            SchemaAndRulesEstimateTokens: schemaEstimate,
            ExpectedAnswerBudgetTokens: expectedAnswerBudget,
            EstimatedTotalTokens: rawEstimate,
            SafetyAdjustedEstimateTokens: safetyAdjusted,
            SafetyFactor: SafetyFactor,
            DesiredContextWindow: desired,
            CurrentContextWindow: currentRequestedContext,
            SimplificationAttempted: simplificationAttempted,
            EstimateBeforeSimplificationTokens: safetyAdjusted,
            EstimateAfterSimplificationTokens: estimateAfter,
            Action: action);
    }

    /// <summary>
    /// Uses integer division at four characters per token, with a minimum of 1 for any positive
    /// count: 3 characters give 1, 10 give 2, and zero or negative give 0.
    /// </summary>
    public static int EstimateContextManagerTokensFromCharacters(int characterCount)
    {
        if (characterCount <= 0)
        {
            return 0;
        }

        return Math.Max(1, characterCount / 4);
    }

    /// <summary>
    /// Applies the safety factor and then tier selection with no simplification, so 3500 tokens
    /// become 4200 and select 8192.
    /// </summary>
    public static int RoundUpToContextStep(int estimatedTokens)
    {
        var safetyAdjusted = ApplySafetyFactor(Math.Max(0, estimatedTokens));
        return SelectContextTier(safetyAdjusted);
    }

    /// <summary>
    /// Values up to 4096 select 4096, 5000 selects 8192, and anything above 131072 goes to
    /// RoundUpToPowerOfTwo.
    /// </summary>
    private static int SelectContextTier(int required)
    {
        foreach (var tier in ContextWindowTiers)
        {
            if (required <= tier)
            {
                return tier;
            }
        }

        return RoundUpToPowerOfTwo(required);
    }

    /// <summary>
    /// Picks an answer budget by request shape, checking the didactic-remarks repair mode first so
    /// it returns 200 even for fill-in-the-gap requests.
    /// </summary>
    public static int EstimateExpectedAnswerBudget(AiTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (IsDidacticRemarksOnlyFill(request))
        {
            return 200;
        }

        if (IsFillInTheGap(request))
        {
            // The item count defaults to 8 when not positive; a top-up expects one extra row and a
            // full request two, so 8 items give 9 or 10 rows.
            var hintWords = request.RequestedItemCount > 0 ? request.RequestedItemCount : 8;
            var topUp = IsTopUp(request);
            var expectedRows = topUp ? hintWords + 1 : hintWords + 2;

            if (topUp)
            {
                const int protocolAndHeaders = 80;
                const int perRowTokens = 60;
                const int deterministicFooter = 40;
                // Top-up example with 8 items: 80 + 9 × 60 + 40 = 660 tokens.
                return protocolAndHeaders
                       + expectedRows * perRowTokens
                       + deterministicFooter;
            }

            const int canonicalHeaders = 180;
            const int didacticPerAnswerTokens = 70;
            const int coverageInventory = 80;
            const int rulesAndFooter = 60;
            const int focusSection = 60;

            // Full example with 8 items: 180 + 10 × 70 + 80 + 60 = 1020, plus 80 for remarks and
            // 60 for focus when those flags are set, so 1160 with both.
            var tokens = canonicalHeaders
                         + expectedRows * didacticPerAnswerTokens
                         + (request.IncludeDidacticRemarks ? 80 : 0)
                         + (request.IncludeFocus ? focusSection : 0)
                         + coverageInventory
                         + rulesAndFooter;

            return tokens;
        }

        // Other tasks get 180 plus 80 per requested item, so 5 items give 580, or 512 when no
        // count is given.
        return Math.Max(256, request.RequestedItemCount > 0 ? 180 + request.RequestedItemCount * 80 : 512);
    }

    public static string FormatDebug(ContextWindowPreflightResult result)
    {
        // Produces one semicolon-separated line in which the prompt/schema figure is the sum of
        // the instruction and schema parts and the factor shows one decimal.
        return
            $"Context preflight: context bundle estimate={result.ContextBundleEstimateTokens}; " +
            $"prompt/schema estimate={result.PromptInstructionEstimateTokens + result.SchemaAndRulesEstimateTokens}; " +
            $"expected answer budget={result.ExpectedAnswerBudgetTokens}; " +
            $"raw estimate={result.EstimatedTotalTokens}; " +
            $"safety-adjusted estimate={result.SafetyAdjustedEstimateTokens}; " +
            $"safety factor={result.SafetyFactor:0.0}; " +
            $"current context window={result.CurrentContextWindow}; " +
            $"desired context window={result.DesiredContextWindow}; " +
            $"simplification attempted={(result.SimplificationAttempted ? "yes" : "no")}; " +
            $"estimate before simplification={result.EstimateBeforeSimplificationTokens}; " +
            $"estimate after simplification={result.EstimateAfterSimplificationTokens}; " +
            $"final action={result.Action}";
    }

    private static int ApplySafetyFactor(int tokens)
    {
        return (int)Math.Ceiling(Math.Max(0, tokens) * SafetyFactor);
    }

    private static int RoundUpToPowerOfTwo(int value)
    {
        // Doubles from the largest tier until the value is reached, but stops before passing
        // int.MaxValue, so the result never exceeds 2^30 even for larger values.
        var result = ContextWindowTiers[^1];
        while (result < value && result <= int.MaxValue / 2)
        {
            result *= 2;
        }

        return result;
    }

    private static int EstimateSimplifiedContextTokens(ContextBundle bundle, bool aggressive)
    {
        // An empty item list returns the bundle total unchanged; otherwise only items not marked
        // NotIncluded are summed, and EvaluateEstimates later clamps that sum to the full bundle.
        if (bundle.Items.Count == 0)
        {
            return bundle.TotalEstimatedTokens;
        }

        return bundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .Sum(item => EstimateSimplifiedItemTokens(item, aggressive));
    }

    /// <summary>
    /// Replaces an item by its prepared summary's estimate when one exists, or else by a fixed cap,
    /// never above the item's own estimate. Example: a required 2000-token item with a
    /// 1200-character summary becomes 300 in both modes; without a summary it becomes 512, or 256
    /// when aggressive.
    /// </summary>
    private static int EstimateSimplifiedItemTokens(ContextBundleItem item, bool aggressive)
    {
        var original = Math.Max(0, item.EstimatedTokens);
        var prepared = string.IsNullOrWhiteSpace(item.PreparedSummary)
            ? 0
            : EstimateContextManagerTokensFromCharacters(item.PreparedSummary.Length);

        // An item counts as required by its requirement level or by a source authority of
        // Pedagogical in any letter case.
        var isRequired = item.RequirementLevel == SourceRequirementLevel.Required ||
                         string.Equals(item.SourceAuthority, "Pedagogical", StringComparison.OrdinalIgnoreCase);
        var isVisualOrSelected =
            item.ScopeKind == ContextScopeKind.VisualSummary ||
            item.ScopeKind == ContextScopeKind.AiReduced ||
            item.ScopeKind == ContextScopeKind.SubjectCapped;

        if (isRequired)
        {
            return Math.Min(original, prepared > 0 ? prepared : (aggressive ? 256 : 512));
        }

        if (isVisualOrSelected)
        {
            return Math.Min(original, prepared > 0 ? prepared : (aggressive ? 96 : 256));
        }

        // Items that are neither required nor scoped are dropped in aggressive mode; otherwise,
        // without a summary, they shrink to at most 16 tokens.
        return aggressive
            ? 0
            : Math.Min(original, prepared > 0 ? prepared : 16);
    }

    private static int EstimateSchemaAndRules(PromptPackage promptPackage)
    {
        var explicitRules = promptPackage.SchemaRulesTokens +
                            promptPackage.OutputSchemaTokens +
                            promptPackage.SkeletonRulesTokens;
        // Uses the explicit schema, output-schema and skeleton-rule counts when their sum is
        // positive; otherwise it assumes a fifth of the input with a floor of 240, so 3000 input
        // tokens give 600 and 1000 give 240.
        return explicitRules > 0
            ? explicitRules
            : Math.Max(240, promptPackage.EstimatedInputTokens / 5);
    }

    private static bool IsTopUp(AiTaskRequest request)
    {
        // True only when the parameter exists and equals True ignoring case; any other value
        // counts as a full request.
        return request.Parameters.TryGetValue("FillInTheGapTopUpRepair", out var value) &&
               string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDidacticRemarksOnlyFill(AiTaskRequest request)
    {
        return request.Parameters.TryGetValue("RepairMode", out var repairMode) &&
               repairMode.Contains("DidacticRemarks", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFillInTheGap(AiTaskRequest request)
    {
        if (request.TaskKind == AiTaskKind.FillInTheGap)
        {
            return true;
        }

        // Joins the task kind name and several wizard and material parameters with spaces; a
        // missing parameter contributes empty text.
        var fields = new[]
        {
            request.TaskKind.ToString(),
            request.Parameters.TryGetValue("WizardTitle", out var title) ? title : string.Empty,
            request.Parameters.TryGetValue("WizardId", out var wizardId) ? wizardId : string.Empty,
            request.Parameters.TryGetValue("IntendedSkeletonId", out var skeletonId) ? skeletonId : string.Empty,
            request.Parameters.TryGetValue("MaterialType", out var materialType) ? materialType : string.Empty,
            request.Parameters.TryGetValue("GeneratedMaterialType", out var generatedType) ? generatedType : string.Empty
        };
        var combined = string.Join(" ", fields);
        // Matches case-insensitive substrings, so any of these fields that merely contains gap
        // anywhere also classifies the request as fill-in-the-gap.
        return combined.Contains("fill-in", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("gap", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("cloze", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("luecke", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Holds one preflight run's figures; EstimateBeforeSimplificationTokens repeats the
/// safety-adjusted figure, and Action holds proceed, the large-context warning, or reload followed
/// by the window size.
/// </summary>
public sealed record ContextWindowPreflightResult(
    int ContextBundleEstimateTokens,
    int PromptInstructionEstimateTokens,
    int SchemaAndRulesEstimateTokens,
    int ExpectedAnswerBudgetTokens,
    int EstimatedTotalTokens,
    int SafetyAdjustedEstimateTokens,
    double SafetyFactor,
    int DesiredContextWindow,
    int CurrentContextWindow,
    bool SimplificationAttempted,
    int EstimateBeforeSimplificationTokens,
    int EstimateAfterSimplificationTokens,
    string Action)
{
    public bool ShouldReject => false;
}
