/*
 * Moves numbered question-and-answer lines that landed in a text-comprehension draft's solution
 * into its student page. TrySplitQuestionsFromSolution first checks that the request looks like
 * text comprehension, that the student page has no numbered question yet, and that a solution
 * exists. It then parses the solution line by line and rewrites the draft in place: questions go
 * to StudentPage, and answers go to Solution or are dropped when solutions were not requested. A
 * warning records the change, and the return value says whether anything changed.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai.Validation;

public static class TextComprehensionFieldRepair
{
    /// <summary>
    /// Matches a line starting with "1.", "1)", "(1)" or "[1]", then whitespace and text that
    /// contains a question mark; multiline, so any line of the page can match.
    /// </summary>
    private static readonly Regex NumberedQuestionRegex = new(
        @"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S.*\?",
        RegexOptions.Compiled);

    /// <summary>
    /// Applied to one trimmed line at a time and accepts only the "1." or "1)" forms. The greedy
    /// question group backtracks to the last "?" that still leaves an answer of at least two
    /// characters, so "2. Who wrote it? The author." gives number "2", question "Who wrote it?" and
    /// answer "The author.".
    /// </summary>
    private static readonly Regex NumberedQuestionAnswerLineRegex = new(
        @"^\s*(?<number>\d+)[\.\)]\s*(?<question>.+\?)\s*(?<answer>\S.+?)\s*$",
        RegexOptions.Compiled);

    public static bool TrySplitQuestionsFromSolution(
        AiStructuredMaterialOutput draft,
        AiTaskRequest request)
    {
        if (!IsTextComprehensionRequest(request) ||
            HasNumberedQuestion(draft.StudentPage) ||
            string.IsNullOrWhiteSpace(draft.Solution))
        {
            return false;
        }

        var pairs = ExtractQuestionAnswerPairs(draft.Solution);
        // A single pair is accepted only when exactly one item was requested; one pair with
        // RequestedItemCount 3 leaves the draft untouched.
        if (pairs.Count == 0 || (pairs.Count < 2 && request.RequestedItemCount != 1))
        {
            return false;
        }

        var questionLines = pairs
            .Select(pair => pair.Number + ". " + pair.Question.Trim())
            .ToList();
        var answerLines = pairs
            .Select(pair => pair.Number + ". " + pair.Answer.Trim())
            .ToList();

        // A short instruction-only page is kept as the intro; any longer page keeps its content and
        // gets a generic instruction appended; an empty page gets only the generic instruction.
        var intro = LooksLikeInstructionOnly(draft.StudentPage)
            ? draft.StudentPage.Trim()
            : string.IsNullOrWhiteSpace(draft.StudentPage)
                ? "Answer the questions about the text."
                : draft.StudentPage.Trim() + Environment.NewLine + Environment.NewLine + "Answer the questions about the text.";

        draft.StudentPage = string.IsNullOrWhiteSpace(intro)
            ? string.Join(Environment.NewLine, questionLines)
            : intro + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, questionLines);

        draft.Solution = request.IncludeSolutions
            ? string.Join(Environment.NewLine, answerLines)
            : string.Empty;

        draft.Warnings ??= [];

        var warning = request.IncludeSolutions
            ? "Quality check: Text Comprehension Q+A pairs were split from solution into student questions and answer key."
            : "Quality check: Text Comprehension questions were moved from solution into studentPage; solution was cleared because solutions were not requested.";

        // Case-insensitive check so repeated runs on the same draft add the warning only once.
        if (!draft.Warnings.Any(existing => string.Equals(existing, warning, StringComparison.OrdinalIgnoreCase)))
        {
            draft.Warnings.Add(warning);
        }

        return true;
    }

    internal static IReadOnlyList<QuestionAnswerPair> ExtractQuestionAnswerPairs(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return Array.Empty<QuestionAnswerPair>();
        }

        // Splits on both CR and LF and drops blank lines, so CRLF text yields no empty entries.
        // Lines that fail the pattern are skipped silently, and pairs with a question under 8
        // characters or an answer under 2 are discarded.
        return solution
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => NumberedQuestionAnswerLineRegex.Match(line))
            .Where(match => match.Success)
            .Select(match => new QuestionAnswerPair(
                match.Groups["number"].Value,
                match.Groups["question"].Value.Trim(),
                match.Groups["answer"].Value.Trim()))
            .Where(pair => pair.Question.Length >= 8 && pair.Answer.Length >= 2)
            .ToList();
    }

    internal sealed record QuestionAnswerPair(string Number, string Question, string Answer);

    internal static bool HasNumberedQuestion(string studentPage)
    {
        return !string.IsNullOrWhiteSpace(studentPage) && NumberedQuestionRegex.IsMatch(studentPage);
    }

    internal static bool LooksLikeInstructionOnly(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return false;
        }

        // Counts runs of letters, so digits and punctuation are not words: "Read the text
        // carefully." counts as 4. The page qualifies at 28 words or fewer if it has no numbered
        // question.
        var wordCount = Regex.Matches(studentPage, @"\p{L}+").Count;
        return wordCount <= 28 && !HasNumberedQuestion(studentPage);
    }

    internal static bool IsTextComprehensionRequest(AiTaskRequest request)
    {
        // Joins every non-blank field into one space-separated string; the checks below are
        // case-insensitive substring tests, so a match in any single field qualifies the request.
        var signal = string.Join(" ", new[]
        {
            request.OutputFormat,
            request.UserInstructions,
            request.ItemsText,
            request.LearningObjective,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "TextComprehensionTaskType")
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return signal.Contains("text-comprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("text comprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("listening-comprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("listening comprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("ListeningComprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("source text comprehension", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("questions to text", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("questions-to-text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing or blank parameters come back as null so the join above filters them out.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
