/*
 * Checks a GapPlan item by item and gathers every broken rule into one list of reason codes, each
 * code kept once. Validate reads from the request whether hints are allowed and whether repeated
 * answers are acceptable, then runs CheckItem on each item. Only items with no reasons of their
 * own go into ValidItems. Plan-level reasons (no items, a model-added item without a warning) make
 * the plan invalid but remove no item. When any reason exists, BuildRepairInstruction turns the
 * codes into a repair prompt with one line per code.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Checks a GapPlan against the rules the GapPlan prompt states, item by item. An item that breaks
/// a rule is left out of ValidItems; the plan is valid only when it has items and all of them pass.
/// </summary>
public static class GapFillPlanValidator
{
    /// <summary>
    /// Three or more underscores form one blank, so "______" is a single match. The lookbehind
    /// skips a run that directly follows a backslash.
    /// </summary>
    private static readonly Regex BlankRegex = new(@"(?<!\\)_{3,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Any parenthesis holding 1 to 80 characters with no closing parenthesis inside, such as "(to
    /// go)", is treated as a hint or translation.
    /// </summary>
    private static readonly Regex ParentheticalRegex = new(@"\([^)]{1,80}\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// These are matched as case-insensitive substrings of the teacher's text, so "repeated" counts
    /// through "repeat".
    /// </summary>
    private static readonly string[] RepetitionSignals = ["repetition", "repeat", "drill", "wiederholung", "répétition"];

    public static GapFillPlanValidationResult Validate(GapFillPlan plan, AiTaskRequest request)
    {
        var reasons = new List<string>();
        var validItems = new List<GapFillPlanItem>();
        // Hints are allowed unless the resolved mode is NoHints. FillInTheGapHintMode wins over
        // HintMode, and a blank value counts as absent, so the lookup falls through to HintMode.
        var hintsAllowed = FillInTheGapTargetContractResolver.ResolveHintMode(
            GetParameter(request, "FillInTheGapHintMode") ?? GetParameter(request, "HintMode")) != FillInTheGapHintMode.NoHints;
        var teacherText = string.Join(" ", request.UserInstructions, request.MustHave, request.ItemsText);
        var repetitionAllowed = RepetitionSignals.Any(signal => teacherText.Contains(signal, StringComparison.OrdinalIgnoreCase));
        // Answers are compared trimmed and without regard to case, so "Went" after "went" counts
        // as a duplicate.
        var seenAnswers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (plan.Items.Count == 0)
        {
            Add(reasons, "GapPlanNoItems");
        }

        foreach (var item in plan.Items)
        {
            var itemReasons = CheckItem(item, hintsAllowed);
            var answer = item.AnswerForm.Trim();
            // Only non-empty answers are tracked. The first occurrence passes, and each later copy
            // is marked and left out of ValidItems.
            if (!repetitionAllowed && answer.Length > 0 && !seenAnswers.Add(answer))
            {
                itemReasons.Add("GapPlanDuplicateAnswer");
            }

            if (itemReasons.Count == 0)
            {
                validItems.Add(item);
            }

            // Item reasons are merged without duplicates, so three items with the same fault yield
            // one code.
            itemReasons.ForEach(reason => Add(reasons, reason));
        }

        // An item whose source is "model-added" (trimmed, any case) needs at least one non-blank
        // plan warning. This check drops no item.
        if (plan.Items.Any(static item => string.Equals(item.Source.Trim(), "model-added", StringComparison.OrdinalIgnoreCase))
            && !plan.Warnings.Any(static warning => !string.IsNullOrWhiteSpace(warning)))
        {
            Add(reasons, "GapPlanModelAddedWithoutWarning");
        }

        // IsValid needs an empty reason list, so a plan-level reason makes the plan invalid even
        // when ValidItems holds every item.
        return new GapFillPlanValidationResult
        {
            IsValid = reasons.Count == 0,
            ValidItems = validItems,
            Reasons = reasons,
            SuggestedRepairInstruction = reasons.Count == 0 ? string.Empty : BuildRepairInstruction(reasons)
        };
    }

    private static List<string> CheckItem(GapFillPlanItem item, bool hintsAllowed)
    {
        var reasons = new List<string>();
        var frame = item.SentenceFrameWithBlank.Trim();
        var answer = item.AnswerForm.Trim();
        // Both zero blanks and two blanks fail; for example, "I ___ to ___." gives two matches.
        if (BlankRegex.Matches(frame).Count != 1)
        {
            reasons.Add("GapPlanBlankCount");
        }

        // Parentheses are only checked when hints are off.
        if (!hintsAllowed && ParentheticalRegex.IsMatch(frame))
        {
            reasons.Add("GapPlanHintLeak");
        }

        if (answer.Length == 0)
        {
            reasons.Add("GapPlanMissingAnswer");
        }
        else
        {
            // This is a whole-word, case-insensitive match. With the answer "go", "We go ___."
            // fails, but "going" does not match because the next character is a word character.
            if (Regex.IsMatch(frame, $@"(?<!\w){Regex.Escape(answer)}(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                reasons.Add("GapPlanAnswerInFrame");
            }

            // Only the blank may differ: the frame with the answer in place of its blank must read
            // as the completed sentence, spacing aside.
            var filled = BlankRegex.Replace(frame, answer.Replace("$", "$$"), 1);
            // The answer's "$" signs are doubled so that "$5" is inserted literally, not read as a
            // group reference. Only the first blank is filled, and the compare is ordinal, so a
            // case difference fails.
            if (!string.Equals(CollapseSpaces(filled), CollapseSpaces(item.CompletedSentence), StringComparison.Ordinal))
            {
                reasons.Add("GapPlanCompletedSentenceMismatch");
            }
        }

        // Both cue fields must be non-blank; either one missing gives the same code.
        if (string.IsNullOrWhiteSpace(item.SemanticCue) || string.IsNullOrWhiteSpace(item.AmbiguityCheck))
        {
            reasons.Add("GapPlanMissingCue");
        }

        return reasons;
    }

    private static string BuildRepairInstruction(IReadOnlyList<string> reasons)
    {
        var lines = new List<string> { "Repair the Fill-in-the-Gap GapPlan JSON only." };
        foreach (var reason in reasons)
        {
            // Codes map to fixed lines in the order they were first found. The default line covers
            // GapPlanModelAddedWithoutWarning, which is the only code Validate adds that has no
            // case of its own.
            lines.Add(reason switch
            {
                "GapPlanNoItems" => "- Return at least one item.",
                "GapPlanBlankCount" => "- sentenceFrameWithBlank must contain exactly one _____ blank.",
                "GapPlanHintLeak" => "- Remove parenthetical hints and translations from sentenceFrameWithBlank.",
                "GapPlanMissingAnswer" => "- Give every item a non-empty answerForm.",
                "GapPlanAnswerInFrame" => "- answerForm must not already appear in sentenceFrameWithBlank.",
                "GapPlanCompletedSentenceMismatch" => "- completedSentence must be exactly sentenceFrameWithBlank with answerForm inserted.",
                "GapPlanMissingCue" => "- semanticCue and ambiguityCheck must be non-empty and meaningful.",
                "GapPlanDuplicateAnswer" => "- Do not duplicate answerForm.",
                _ => "- Mark added targets as source=\"model-added\" and add a real warning."
            });
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string CollapseSpaces(string value) => Regex.Replace(value.Trim(), @"\s+", " ");

    private static void Add(List<string> reasons, string reason)
    {
        if (!reasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            reasons.Add(reason);
        }
    }

    private static string? GetParameter(AiTaskRequest request, string key)
    {
        // Returns the trimmed value, or null when the key is missing or the value is blank.
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }
}
