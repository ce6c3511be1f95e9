/*
 * Validates AI-generated drafts of question-family materials before they are accepted. A guardrail
 * is selected by CanValidate on material type alone. The base Validate rejects a blank
 * studentPage, otherwise runs the subclass ValidateCore. ValidateCore counts items with
 * line-anchored regexes, records the detected counts and calls Error for each broken rule. Every
 * Error code is blocking, so any error marks the shared result invalid and fills in a full-output
 * repair recommendation.
 */
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Ai.Validation;

public sealed class QuestionsToTextOutputQualityGuardrail
    : QuestionsFamilyGuardrailBase
{
    protected override string MaterialType =>
        Models.MaterialTypeIds.QuestionsToText.Value;
    protected override string ValidatorName => "QuestionsToText";

    protected override void ValidateCore(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result)
    {
        // Only lines that start with a number plus "." or ")" and end in "?" count as questions;
        // group 2 holds the question text, whitespace-normalized so duplicates compare reliably.
        List<string> questions = NumberedQuestionRegex.Matches(draft.StudentPage ?? string.Empty)
            .Select(match => Normalize(match.Groups[2].Value)).ToList();
        // The solution side is counted more loosely: any numbered line with text after the marker
        // counts, whether or not it ends in "?".
        int model = NumberedLineRegex.Matches(draft.Solution ?? string.Empty).Count;

        result.DetectedStudentItemCount = questions.Count;
        result.DetectedSolutionItemCount = model;
        RequireCount(request, result, questions.Count, model);
        if (questions.Count == 0) Error(result, "QuestionsMissing", "studentPage must contain numbered questions.");
        // Duplicates are compared case-insensitively after normalization, so "What is X?" and
        // "what   is x?" collide.
        if (questions.Distinct(StringComparer.OrdinalIgnoreCase).Count() != questions.Count)
            Error(result, "DuplicateQuestions", "studentPage contains duplicate questions.");
        if (AnswerLeakRegex.IsMatch(draft.StudentPage ?? string.Empty))
            Error(result, "AnswersVisibleInStudentPage", "studentPage appears to reveal answers or a solution key.");
        // The option threshold is at least two. With RequestedItemCount 5, five A–D lettered lines
        // are needed to flag; with 0 or 1, two such lines suffice.
        if (OptionRegex.Matches(draft.StudentPage ?? string.Empty).Count >= Math.Max(2, request.RequestedItemCount))
            Error(result, "WrongTaskFormatMultipleChoice", "open/source questions must not contain Multiple Choice option sets.");
        // BlankRegex is not line-anchored, so three underscores, "[ ]" or "()" anywhere in the
        // page trigger this error.
        if (BlankRegex.IsMatch(draft.StudentPage ?? string.Empty))
            Error(result, "WrongTaskFormatGapFill", "questions material must not contain Gap Fill blanks.");
        RequireSource(request, result);
    }
}

public sealed class ClaimCheckOutputQualityGuardrail
    : QuestionsFamilyGuardrailBase
{
    private static readonly Regex ClaimRegex = new(@"(?im)^\s*(\d+)[\.\)]\s*Claim\s*:\s*(.+)$", RegexOptions.Compiled);
    private static readonly Regex SolutionStatusRegex = new(@"(?im)^\s*(\d+)[\.\)]\s*(Supported|Contradicted|Not\s+stated)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a whole "Decision: &lt;status&gt;" line, i.e. a status already chosen rather than a
    /// blank to fill.
    /// </summary>
    private static readonly Regex SelectedStatusRegex = new(@"(?im)^\s*Decision\s*:\s*(Supported|Contradicted|Not\s+stated)\s*$", RegexOptions.Compiled);

    protected override string MaterialType =>
        Models.MaterialTypeIds.ClaimCheckAgainstSource.Value;
    protected override string ValidatorName => "ClaimCheck";

    protected override void ValidateCore(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result)
    {
        int claims = ClaimRegex.Matches(draft.StudentPage ?? string.Empty).Count;
        int solutions = SolutionStatusRegex.Matches(draft.Solution ?? string.Empty).Count;
        result.DetectedStudentItemCount = claims;
        result.DetectedSolutionItemCount = solutions;
        RequireCount(request, result, claims, solutions);
        if (claims == 0) Error(result, "ClaimsMissing", "studentPage must contain numbered Claim items.");
        if (SelectedStatusRegex.IsMatch(draft.StudentPage ?? string.Empty))
            Error(result, "ClaimStatusVisibleInStudentPage", "studentPage selects a claim status in advance.");
        // Any "Decision:" text on the student page must come with the exact, case-sensitive option
        // list "Supported / Contradicted / Not stated".
        if ((draft.StudentPage ?? string.Empty).Contains("Decision:", StringComparison.OrdinalIgnoreCase) &&
            !(draft.StudentPage ?? string.Empty).Contains("Supported / Contradicted / Not stated", StringComparison.Ordinal))
            Error(result, "InvalidClaimStatusSet", "studentPage must offer only the invariant three claim statuses.");
        // Requires at least one "Evidence:" line with content somewhere in the solution, not one
        // per claim; skipped when solutions were not requested.
        if (request.IncludeSolutions &&
            !Regex.IsMatch(draft.Solution ?? string.Empty, @"(?im)^\s*Evidence\s*:\s*\S"))
            Error(result, "ClaimEvidenceMissing", "solution must contain source evidence.");
        RequireSource(request, result);
    }
}

public sealed class QuestionCardsOutputQualityGuardrail
    : QuestionsFamilyGuardrailBase
{
    /// <summary>
    /// A card label must stand alone on its line, e.g. "Card 3" or "Card 3:", with no text after
    /// it.
    /// </summary>
    private static readonly Regex CardRegex = new(@"(?im)^\s*Card\s+(\d+)\s*:?\s*$", RegexOptions.Compiled);
    private static readonly Regex MainQuestionRegex = new(@"(?im)^\s*Question\s*:\s*(.+\?)\s*$", RegexOptions.Compiled);

    protected override string MaterialType =>
        Models.MaterialTypeIds.QuestionCards.Value;
    protected override string ValidatorName => "QuestionCards";

    protected override void ValidateCore(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result)
    {
        // Labels are kept as strings and compared ordinally, so "Card 01" and "Card 1" count as
        // different labels.
        List<string> labels = CardRegex.Matches(draft.StudentPage ?? string.Empty)
            .Select(m => m.Groups[1].Value)
            .ToList();
        List<string> questions = MainQuestionRegex.Matches(draft.StudentPage ?? string.Empty)
            .Select(m => Normalize(m.Groups[1].Value))
            .ToList();
        result.DetectedStudentItemCount = labels.Count;
        // Solutions are counted by the same Card label pattern, so each solution entry needs its
        // own "Card n" line.
        result.DetectedSolutionItemCount = CardRegex.Matches(draft.Solution ?? string.Empty).Count;

        if (labels.Count == 0)
            Error(result, "QuestionCardsMissing", "studentPage must contain stable Card labels.");
        if (labels.Distinct(StringComparer.Ordinal).Count() != labels.Count)
            Error(result, "DuplicateCardLabels", "card labels must be unique.");
        // Only totals are compared; a card with two questions next to one with none still passes
        // this check.
        if (questions.Count != labels.Count)
            Error(result, "QuestionCardQuestionCountMismatch", "every card must contain exactly one main Question.");
        if (questions.Distinct(StringComparer.OrdinalIgnoreCase).Count() != questions.Count)
            Error(result, "DuplicateQuestionCards", "question cards must not duplicate one another.");
        if (AnswerLeakRegex.IsMatch(draft.StudentPage ?? string.Empty))
            Error(result, "AnswersVisibleInStudentPage", "student cards must not reveal their answers.");
        // Counts are checked here directly instead of through RequireCount, so the
        // UnexpectedSolution rule does not apply to cards.
        if (request.RequestedItemCount > 0 && labels.Count != request.RequestedItemCount)
            Error(result, "RequestedItemCountMismatch", $"expected {request.RequestedItemCount} cards, detected {labels.Count}.");
        if (request.IncludeSolutions && result.DetectedSolutionItemCount != labels.Count)
            Error(result, "SolutionCountMismatch", "solution must align to every card label.");
        // Source context is enforced only when QuestionsSourceRequired is "True",
        // case-insensitively.
        if (string.Equals(GetParameter(request, "QuestionsSourceRequired"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
            RequireSource(request, result);
    }
}

public sealed class SummaryTaskOutputQualityGuardrail
    : QuestionsFamilyGuardrailBase
{
    protected override string MaterialType =>
        Models.MaterialTypeIds.SummaryTask.Value;
    protected override string ValidatorName => "SummaryTask";

    protected override void ValidateCore(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result)
    {
        if (string.IsNullOrWhiteSpace(draft.StudentPage))
            Error(result, "SummaryTaskMissing", "studentPage must contain a summary assignment.");
        if (request.IncludeSolutions && string.IsNullOrWhiteSpace(draft.Solution))
            Error(result, "SummaryModelSolutionMissing", "a requested model summary or expectation horizon is missing.");
        // Flags a leak when the page has an answer-style label, or when the whole normalized model
        // solution appears verbatim inside the normalized student page.
        if (AnswerLeakRegex.IsMatch(draft.StudentPage ?? string.Empty) ||
            (!string.IsNullOrWhiteSpace(draft.Solution) &&
             Normalize(draft.StudentPage ?? string.Empty).Contains(
                Normalize(draft.Solution), StringComparison.OrdinalIgnoreCase)))
            Error(result, "SummarySolutionVisibleInStudentPage", "studentPage reveals the model summary.");
        // Mode strings are matched case-sensitively; any mode other than "bullet" or
        // "one-sentence" adds no format check.
        string mode = GetParameter(request, "SummaryMode") ?? "short-paragraph";
        if (mode == "bullet" && !Regex.IsMatch(draft.Solution ?? string.Empty, @"(?m)^\s*[-*]\s+\S"))
            Error(result, "SummaryFormatMismatch", "bullet mode requires bullet structure in solution.");
        if (mode == "one-sentence" && CountSentences(draft.Solution ?? string.Empty) > 1)
            Error(result, "SummaryFormatMismatch", "one-sentence mode requires one model-summary sentence.");
        RequireSource(request, result);
    }

    /// <summary>
    /// Counts ".", "!" or "?" followed by whitespace or end of text, so "Done. Really." gives 2.
    /// </summary>
    private static int CountSentences(string value) =>
        Regex.Matches(value, @"[.!?](?:\s|$)").Count;
}

/// <summary>
/// Shared pipeline and helpers. Subclasses supply the material type, the validator name and the
/// rule set; all results flow through Error into one result object.
/// </summary>
public abstract class QuestionsFamilyGuardrailBase : IAiOutputQualityGuardrail
{
    protected static readonly Regex NumberedQuestionRegex = new(@"(?m)^\s*(\d+)[\.\)]\s*(.+\?)\s*$", RegexOptions.Compiled);
    protected static readonly Regex NumberedLineRegex = new(@"(?m)^\s*(\d+)[\.\)]\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line that opens with an answer or solution label followed by a colon, in either of
    /// the listed spellings.
    /// </summary>
    protected static readonly Regex AnswerLeakRegex = new(@"(?im)^\s*(?:answer|solution|model answer|expected answer|loesung|lösung)\s*:", RegexOptions.Compiled);
    /// <summary>
    /// Matches lettered option lines A–D in the forms "a.", "B)" or "(c)", followed by text.
    /// </summary>
    protected static readonly Regex OptionRegex = new(@"(?m)^\s*(?:[A-Da-d][\.\)]|\([A-Da-d]\))\s+\S", RegexOptions.Compiled);
    protected static readonly Regex BlankRegex = new(@"_{3,}|\[\s*\]|\(\s*\)", RegexOptions.Compiled);

    protected abstract string MaterialType { get; }
    protected abstract string ValidatorName { get; }
    protected abstract void ValidateCore(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result);

    /// <summary>
    /// Matches on material type alone; taskKind does not influence selection.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind) =>
        string.Equals(materialType, MaterialType, StringComparison.OrdinalIgnoreCase);

    public Models.Ai.Validation.AiOutputQualityGuardrailResult Validate(
        Models.Ai.Structured.AiStructuredMaterialOutput draft,
        Models.Ai.AiTaskRequest request)
    {
        // Starts valid at Info severity; IsValid is recomputed from the blocking codes at the end,
        // so only Error calls can change the outcome.
        var result = new Models.Ai.Validation.AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = MaterialType,
            ValidatorsRun = [ValidatorName],
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount
        };

        // ValidateCore never sees a blank studentPage, so subclasses may assume it has content.
        if (string.IsNullOrWhiteSpace(draft.StudentPage))
            Error(result, "MissingStudentPage", "studentPage is required.");
        else
            ValidateCore(draft, request, result);

        // Any blocking code triggers a whole-output repair rather than a per-item one.
        if (result.BlockingReasonCodes.Count > 0)
        {
            result.RepairRecommended = true;
            result.RepairMode = "FullOutputRepair";
            result.RepairPromptIncludedOutputOptions = true;
            result.SuggestedRepairInstruction =
                "Return valid Material Draft JSON. Preserve valid source-grounded items, restore exact labels/counts, " +
                "keep studentPage and solution separated, and do not invent unsupported source claims or answers.";
        }
        result.IsValid = result.BlockingReasonCodes.Count == 0;
        return result;
    }

    /// <summary>
    /// Student items must equal RequestedItemCount when it is positive, and solutions must equal
    /// student items when solutions are requested. Example: requested 5, student 4, solution 4
    /// gives only RequestedItemCountMismatch.
    /// </summary>
    protected static void RequireCount(
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result,
        int student,
        int solution)
    {
        if (request.RequestedItemCount > 0 && student != request.RequestedItemCount)
            Error(result, "RequestedItemCountMismatch", $"expected {request.RequestedItemCount} student items, detected {student}.");
        if (request.IncludeSolutions && solution != student)
            Error(result, "SolutionCountMismatch", "every student item must have exactly one aligned solution.");
        // Any non-blank AllowUnexpectedSolution value, even "false", suppresses this check.
        if (!request.IncludeSolutions &&
            string.IsNullOrWhiteSpace(GetParameter(request, "AllowUnexpectedSolution")) &&
            solution > 0)
            Error(result, "UnexpectedSolution", "solution must be empty when solutions were not requested.");
    }

    protected static void RequireSource(
        Models.Ai.AiTaskRequest request,
        Models.Ai.Validation.AiOutputQualityGuardrailResult result)
    {
        // QuestionsSourceCount must parse to an integer of at least 1; a missing value, "abc" or
        // "0" all fail.
        if (!int.TryParse(GetParameter(request, "QuestionsSourceCount"), out int source) || source < 1)
            Error(result, "SourceRequired", "source-required material has no selected source context.");
    }

    /// <summary>
    /// Each code goes to both ReasonCodes and BlockingReasonCodes, so every error here blocks
    /// acceptance.
    /// </summary>
    protected static void Error(
        Models.Ai.Validation.AiOutputQualityGuardrailResult result,
        string code,
        string message)
    {
        result.ReasonCodes.Add(code);
        result.BlockingReasonCodes.Add(code);
        result.Messages.Add(message);
        result.Severity = "Error";
    }

    /// <summary>
    /// Trims and collapses each whitespace run to a single space, e.g. " a \n b " becomes "a b".
    /// </summary>
    protected static string Normalize(string value) =>
        Regex.Replace(value.Trim(), @"\s+", " ");

    /// <summary>
    /// Blank values are treated as absent and returned as null; other values come back trimmed.
    /// </summary>
    protected static string? GetParameter(Models.Ai.AiTaskRequest request, string key) =>
        request.Parameters.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}
