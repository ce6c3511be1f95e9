/*
 * Checks that the numbered questions form the sequence 1..n without duplicates. When solutions are
 * required, it also checks that the solution numbers match the question numbers one for one. It
 * returns reason codes, and an empty list means the draft passed.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Deterministically pairs every open-question app item with its model-answer
/// counterpart. Only well-formed numbered items (“3.”, “(4)”, “[5]”) opt in.
/// </summary>
public static class OpenQuestionNumberingGuardrail
{
    /// <summary>
    /// Accepts "3.", "3)", "(3)" or "[3]", optionally wrapped in ** or __, followed by whitespace
    /// and text.
    /// </summary>
    private static readonly Regex Numbered = new(
        @"(?m)^\s*(?:\*\*|__)?(?:([0-9]+)[.)]|\(([0-9]+)\)|\[([0-9]+)\])(?:\*\*|__)?\s+\S",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<string> Validate(string questions, string solutions, bool requireSolutions)
    {
        List<int> question = Numbers(StudentTaskTextScope.Extract(questions));
        List<int> solution = Numbers(solutions);
        List<string> reasons = [];
        if (question.Count == 0) reasons.Add("MissingNumberedQuestions");
        if (question.Distinct().Count() != question.Count)
            reasons.Add("DuplicateQuestionNumbers");
        // Order matters: [1, 2, 4] or [2, 1] both fail because they differ from 1..n.
        if (!question.SequenceEqual(Enumerable.Range(1, question.Count)))
            reasons.Add("IncoherentQuestionNumbering");
        // Without required solutions, solution numbering is never inspected.
        if (!requireSolutions) return reasons;
        if (solution.Distinct().Count() != solution.Count)
            reasons.Add("DuplicateSolutionNumbers");
        // Set differences name each gap, e.g. questions 1–3 with solutions 1 and 3 give
        // "MissingSolution:2".
        foreach (int value in question.Distinct().Except(solution))
            reasons.Add($"MissingSolution:{value}");
        foreach (int value in solution.Distinct().Except(question))
            reasons.Add($"UnexpectedSolution:{value}");
        if (solution.Count > 0 && !solution.SequenceEqual(Enumerable.Range(1, solution.Count)))
            reasons.Add("IncoherentSolutionNumbering");
        return reasons;
    }

    private static List<int> Numbers(string text)
    {
        List<int> values = [];
        foreach (Match match in Numbered.Matches((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n')))
        {
            // Exactly one of the three capture groups is filled per match, depending on which
            // number style matched.
            string raw = Enumerable.Range(1, 3)
                .Select(i => match.Groups[i].Value)
                .First(v => v.Length > 0);
            // A number too large for int becomes -1, which then breaks the 1..n sequence check.
            values.Add(int.TryParse(raw,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int number) ? number : -1);
        }
        return values;
    }
}
