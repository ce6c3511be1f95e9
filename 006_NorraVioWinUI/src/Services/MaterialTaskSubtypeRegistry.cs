/*
 * Resolves an AI task request to a material task subtype id. TryResolve reads request parameters
 * in a fixed order: an explicit subtype id first, then a default for the micro-wizard id, then the
 * gap-fill rules. The gap-fill rules pick grammar focus, a mapped hint mode, or a fallback.
 * IsRegistered checks explicit ids against a fixed set. The parameter helpers treat a missing
 * value and a blank value alike and trim all other values.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services;

public static class MaterialTaskSubtypeRegistry
{
    /// <summary>
    /// Default subtype for each micro-wizard id, matched case-insensitively, so "Open-Questions"
    /// still maps to QuestionsOpen. An id absent here lets TryResolve go on to the gap-fill check.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MaterialTaskSubtypeId> CapabilityDefaults =
        new Dictionary<string, MaterialTaskSubtypeId>(StringComparer.OrdinalIgnoreCase)
        {
            [MaterialTypeIds.QuestionsToText.Value] = MaterialTaskSubtypeIds.QuestionsGeneral,
            ["short-answer-questions"] = MaterialTaskSubtypeIds.QuestionsShortAnswer,
            ["open-questions"] = MaterialTaskSubtypeIds.QuestionsOpen,
            [MaterialTypeIds.ClaimCheckAgainstSource.Value] = MaterialTaskSubtypeIds.ClaimCheckAgainstSource,
            [MaterialTypeIds.QuestionCards.Value] = MaterialTaskSubtypeIds.QuestionCardsSourceBased,
            [MaterialTypeIds.SummaryTask.Value] = MaterialTaskSubtypeIds.SummaryTask
        };

    /// <summary>
    /// Three word-bank hint modes all collapse into GapFillWithWordBank, and only NoHints maps to
    /// GapFillWithoutWordBank. Case is ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MaterialTaskSubtypeId> LegacyGapFillModes =
        new Dictionary<string, MaterialTaskSubtypeId>(StringComparer.OrdinalIgnoreCase)
        {
            ["WordBankBeforeExercise"] = MaterialTaskSubtypeIds.GapFillWithWordBank,
            ["InflectedFormBank"] = MaterialTaskSubtypeIds.GapFillWithWordBank,
            ["BaseFormBank"] = MaterialTaskSubtypeIds.GapFillWithWordBank,
            ["NoHints"] = MaterialTaskSubtypeIds.GapFillWithoutWordBank
        };

    /// <summary>
    /// Ids that an explicit TaskSubtypeId may name, matched ordinally and case-sensitively, unlike
    /// the two maps above. Entries such as QuestionCardsDiscussion or SentencePutInOrder appear in
    /// neither map, so TryResolve returns them only when the request names them directly.
    /// </summary>
    private static readonly HashSet<string> RegisteredIds =
        new(StringComparer.Ordinal)
        {
            MaterialTaskSubtypeIds.QuestionsGeneral.Value,
            MaterialTaskSubtypeIds.QuestionsShortAnswer.Value,
            MaterialTaskSubtypeIds.QuestionsOpen.Value,
            MaterialTaskSubtypeIds.ClaimCheckAgainstSource.Value,
            MaterialTaskSubtypeIds.QuestionCards.Value,
            MaterialTaskSubtypeIds.QuestionCardsSourceBased.Value,
            MaterialTaskSubtypeIds.QuestionCardsDiscussion.Value,
            MaterialTaskSubtypeIds.QuestionCardsRevision.Value,
            MaterialTaskSubtypeIds.SummaryTask.Value,
            MaterialTaskSubtypeIds.GapFillWithWordBank.Value,
            MaterialTaskSubtypeIds.GapFillWithoutWordBank.Value,
            MaterialTaskSubtypeIds.GapFillGrammarFocus.Value,
            MaterialTaskSubtypeIds.CorrectStatementGap.Value,
            MaterialTaskSubtypeIds.SequencePutInOrder.Value,
            MaterialTaskSubtypeIds.SentencePutInOrder.Value
        };

    public static bool TryResolve(
        AiTaskRequest request,
        out MaterialTaskSubtypeId subtype)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An explicit id decides the outcome alone: an unregistered value returns false without
        // trying the defaults or the gap-fill rules below.
        if (TryGetParameter(request, "TaskSubtypeId", out var directValue))
            return IsRegistered(directValue, out subtype);

        // A micro-wizard id with no entry in CapabilityDefaults is not treated as an error;
        // resolution simply continues with the gap-fill check.
        if (TryGetParameter(request, "SourceRegistryMicroWizardId", out var microWizardId)
            && CapabilityDefaults.TryGetValue(microWizardId, out subtype))
        {
            return true;
        }

        if (IsCanonicalGapFillRequest(request))
        {
            // Grammar focus takes precedence over any hint mode. Any non-blank value counts, and
            // its content is not inspected.
            if (TryGetParameter(request, "GapFillGrammarFocus", out _))
            {
                subtype = MaterialTaskSubtypeIds.GapFillGrammarFocus;
                return true;
            }

            // An unknown hint mode, e.g. "Other", fails the lookup, which leaves subtype at
            // default; the fallback below then overwrites it.
            if (TryGetParameter(request, "FillInTheGapHintMode", out var hintMode)
                && LegacyGapFillModes.TryGetValue(hintMode, out subtype))
            {
                return true;
            }

            // A gap-fill request always resolves: with no grammar focus and no known hint mode,
            // the result is GapFillWithoutWordBank.
            subtype = MaterialTaskSubtypeIds.GapFillWithoutWordBank;
            return true;
        }

        subtype = default;
        return false;
    }

    public static bool IsRegistered(
        string value,
        out MaterialTaskSubtypeId subtype)
    {
        // Values rejected by TryCreate return false before the set is consulted; membership is
        // then tested on the created id's Value.
        if (!MaterialTaskSubtypeId.TryCreate(value, out subtype))
            return false;

        return RegisteredIds.Contains(subtype.Value);
    }

    public static bool IsGapFillMode(MaterialTaskSubtypeId subtype)
        => subtype == MaterialTaskSubtypeIds.GapFillWithWordBank
            || subtype == MaterialTaskSubtypeIds.GapFillWithoutWordBank
            || subtype == MaterialTaskSubtypeIds.GapFillGrammarFocus;

    /// <summary>
    /// A request counts as gap-fill through its TaskKind, or when either wizard parameter equals
    /// the gap-fill material type id, compared ordinally after trimming.
    /// </summary>
    public static bool IsCanonicalGapFillRequest(AiTaskRequest request)
    {
        var wizardId = GetParameter(request, "WizardId");
        var microWizardId = GetParameter(request, "SourceRegistryMicroWizardId");
        var skeletonId = GetParameter(request, "IntendedSkeletonId");

        var gapFillRequest =
            request.TaskKind == AiTaskKind.FillInTheGap ||
            string.Equals(wizardId, MaterialTypeIds.GapFill.Value, StringComparison.Ordinal) ||
            string.Equals(microWizardId, MaterialTypeIds.GapFill.Value, StringComparison.Ordinal);

        // The skeleton must be blank, or name the gap-fill skeleton, or name "fill-in-the-gap-v0".
        // For example, TaskKind FillInTheGap with IntendedSkeletonId "matching" yields false.
        var skeletonAllowsResolution =
            string.IsNullOrWhiteSpace(skeletonId) ||
            string.Equals(skeletonId, MaterialSkeletonIds.GapFill.Value, StringComparison.Ordinal) ||
            string.Equals(skeletonId, "fill-in-the-gap-v0", StringComparison.Ordinal);

        return gapFillRequest && skeletonAllowsResolution;
    }

    private static bool TryGetParameter(
        AiTaskRequest request,
        string key,
        out string value)
    {
        // A missing parameter and a whitespace-only parameter both become an empty string and
        // return false, so the out value is never null.
        value = GetParameter(request, key) ?? string.Empty;
        return value.Length > 0;
    }

    /// <summary>
    /// Returns the trimmed value, or null when the key is absent or the value is blank; key
    /// matching follows the comparer of request.Parameters.
    /// </summary>
    private static string? GetParameter(
        AiTaskRequest request,
        string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}
