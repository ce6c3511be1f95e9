/*
 * Guards multiple-choice drafts in the sectioned plain-text format. CanValidate claims any
 * material type that mentions "multiple" or "choice". Validate, however, only checks a request
 * whose parameters name the multiple-choice-test skeleton; any other request gets a valid Info
 * result back. For a matching request it parses the student page line by line into numbered
 * questions with lettered options, reads the answer key from the solution text, and flags missing
 * parts, repeated options and copied source sentences. Every finding goes through Add, which only
 * ever raises the severity. Validity is then just whether the severity reached Error.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Checks sectioned plain-text multiple-choice tests (the multiple-choice-test skeletons). Missing
/// questions or options mark the output incomplete. Repeated options are only a warning unless
/// they make the answer ambiguous (the keyed option repeats, or most options are the same), which
/// asks for a repair. A copied block of the primary source on the student page asks for a repair
/// unless the teacher allowed the source to be reprinted.
/// </summary>
public sealed class SectionedPlainTextMultipleChoiceGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// A question starts with 1 to 3 digits, a "." or ")", whitespace and text, as in "12) Which…".
    /// The number is kept as a string, so "03" and "3" are different keys.
    /// </summary>
    private static readonly Regex QuestionStartRegex = new(@"^\s*(\d{1,3})[\.\)]\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// An option line has an optional "-" or "*" bullet, an optional "(", a letter A–F in either
    /// case, then ".", ")" or ":" and the text. For example, "- (b) Paris" gives B and "Paris".
    /// </summary>
    private static readonly Regex OptionRegex = new(@"^\s*(?:[-*]\s*)?\(?([A-Fa-f])[\.\):]\s+(.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches key lines such as "3. b", "3) B" or "3 - a" at the start of any line. The \b after
    /// the letter keeps "3. Berlin" from being read as answer B.
    /// </summary>
    private static readonly Regex SolutionRegex = new(@"(?m)^\s*(\d{1,3})\s*[\.\):\-]\s*([A-Fa-f])\b", RegexOptions.Compiled);

    public static bool IsSectionedPlainTextMultipleChoiceRequest(AiTaskRequest request)
    {
        // Joins five parameters into one string, with missing ones joined as empty, and searches
        // it for either spelling of the skeleton name.
        var signal = string.Join(" ", new[] { "IntendedSkeletonId", "SkeletonId", "MaterialType", "WizardId", "LiveWizardId" }
            .Select(key => request.Parameters.GetValueOrDefault(key)));
        return signal.Contains("multiple-choice-test", StringComparison.OrdinalIgnoreCase)
            || signal.Contains("Multiple-Choice Test", StringComparison.OrdinalIgnoreCase);
    }

    public bool CanValidate(string materialType, string taskKind)
        => materialType.Contains("multiple", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("choice", StringComparison.OrdinalIgnoreCase);

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        var parts = AiOutputPartOptions.FromRequest(request);
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = request.Parameters.GetValueOrDefault("MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = parts.RequiredPartsSummary,
            GuardrailOptionalParts = parts.OptionalPartsSummary,
            ValidatorsRun = ["SectionedPlainTextMultipleChoice"]
        };
        // A request that does not name the skeleton keeps the base result: valid, severity Info,
        // and no detected counts.
        if (!IsSectionedPlainTextMultipleChoiceRequest(request))
        {
            return result;
        }

        var studentPage = draft.StudentPage ?? string.Empty;
        var questions = SplitQuestions(studentPage);
        // Each question needs SecondaryItemCount options when that count is positive, and three
        // otherwise. Extra options are not an error.
        var expectedOptions = request.SecondaryItemCount is > 0 ? request.SecondaryItemCount.Value : 3;
        result.DetectedStudentItemCount = questions.Count;
        // When the key repeats a number, the first answer wins; for example, "2. A" and then "2.
        // C" keys question 2 as A.
        var keyed = SolutionRegex.Matches(draft.Solution ?? string.Empty)
            .GroupBy(match => match.Groups[1].Value)
            .ToDictionary(group => group.Key, group => char.ToUpperInvariant(group.First().Groups[2].Value[0]));
        result.DetectedSolutionItemCount = keyed.Count;
        // Any one of these marks the test incomplete: no parsed questions, fewer questions than
        // requested (when a count was requested), a question short of options, or, when solutions
        // are included, fewer keyed numbers than questions.
        if (questions.Count == 0
            || (request.RequestedItemCount > 0 && questions.Count < request.RequestedItemCount)
            || questions.Any(question => question.Options.Count < expectedOptions)
            || (parts.IncludeSolutions && keyed.Count < questions.Count))
        {
            result.SectionedPlainTextOutputIncomplete = true;
            Add(result, "Error", "SectionedPlainTextOutputIncomplete", "The multiple-choice test is missing questions, options or answers.");
        }

        CheckDuplicateOptions(result, questions, keyed);
        CheckSourceReprint(result, request, studentPage, questions);
        // Validity follows severity alone. A result with only warnings stays valid. An Error makes
        // it invalid and forces RepairRecommended, while a warning that set RepairRecommended
        // keeps it set.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        result.RepairRecommended = result.RepairRecommended || !result.IsValid;
        return result;
    }

    private static void CheckDuplicateOptions(AiOutputQualityGuardrailResult result, IReadOnlyList<Question> questions, IReadOnlyDictionary<string, char> keyed)
    {
        var affected = new List<string>();
        var damaged = false;
        foreach (var question in questions)
        {
            // Options are grouped by normalized text, so "Paris." and " paris" fall into the same
            // group.
            var groups = question.Options.GroupBy(option => Normalize(option.Text)).Where(group => group.Count() > 1).ToList();
            if (groups.Count == 0)
            {
                continue;
            }

            affected.Add(question.Number);
            // A repeat is ambiguous when the keyed letter is among the repeated options. A
            // question with no key is never ambiguous.
            var ambiguous = keyed.TryGetValue(question.Number, out var key) && groups.Any(group => group.Any(option => option.Letter == key));
            // More than half the options share one text. With four options, three alike qualify (6
            // > 4) but a pair does not (4 > 4 is false). With three options, a pair already
            // qualifies (4 > 3).
            var mostSame = groups.Max(group => group.Count()) * 2 > question.Options.Count;
            result.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer |= ambiguous;
            result.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame |= mostSame;
            damaged |= ambiguous || mostSame;
        }

        if (affected.Count == 0)
        {
            return;
        }

        result.DuplicateMultipleChoiceOptionsDetected = true;
        result.DuplicateMultipleChoiceOptionsQuestionNumbers = string.Join(",", affected);
        // Plain repeats stay a Warning and leave the result valid. Ambiguous or mostly-same
        // repeats are logged as Error, which makes Validate mark the output invalid.
        result.DuplicateMultipleChoiceOptionsSeverity = damaged ? "RepairCandidate" : "Warning";
        Add(result, damaged ? "Error" : "Warning", "DuplicateMultipleChoiceOptions", $"Questions {result.DuplicateMultipleChoiceOptionsQuestionNumbers} repeat an answer option.");
        if (damaged)
        {
            result.RepairRecommended = true;
            result.SuggestedRepairInstruction = "Rewrite the repeated options as distinct plausible distractors. Each question must have exactly one best answer.";
        }
    }

    private static void CheckSourceReprint(AiOutputQualityGuardrailResult result, AiTaskRequest request, string studentPage, IReadOnlyList<Question> questions)
    {
        // The check is skipped when no excerpt is given or when the reprint parameter equals
        // "True" in any case.
        var excerpt = request.Parameters.GetValueOrDefault("SectionedPlainTextPrimarySourceExcerptForGuardrail");
        if (string.IsNullOrWhiteSpace(excerpt)
            || string.Equals(request.Parameters.GetValueOrDefault("StudentPageSourceReprintAllowed"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The preamble is the page text before the first question's line, or the whole page when
        // no question was parsed. Math.Max keeps a negative index from producing a bad range.
        var firstQuestion = questions.Count == 0 ? studentPage.Length : studentPage.IndexOf(questions[0].FirstLine, StringComparison.Ordinal);
        var preamble = Normalize(studentPage[..Math.Max(0, firstQuestion)]);
        // The excerpt is split after ".", "!" or "?" followed by whitespace. Only normalized
        // sentences of 40 or more characters count, so short common phrases are ignored. One such
        // sentence found in the normalized preamble is enough.
        var copied = Regex.Split(excerpt, @"(?<=[\.\!\?])\s+")
            .Select(Normalize)
            .Where(sentence => sentence.Length >= 40)
            .Any(sentence => preamble.Contains(sentence, StringComparison.Ordinal));
        if (copied)
        {
            // This is only a Warning, so the output stays valid, but a repair is still
            // recommended.
            Add(result, "Warning", "SourceTextReprintedInStudentPage", "The student page reprints the source text although no reading text was requested.");
            result.RepairRecommended = true;
        }
    }

    private static List<Question> SplitQuestions(string studentPage)
    {
        var questions = new List<Question>();
        // Splits lines after turning CRLF into LF. Option lines before the first question are
        // dropped, and lines matching neither pattern, such as wrapped option text, are skipped.
        foreach (var line in studentPage.Replace("\r\n", "\n").Split('\n'))
        {
            var start = QuestionStartRegex.Match(line);
            if (start.Success)
            {
                // The question's first line is kept so that CheckSourceReprint can find where the
                // preamble ends.
                questions.Add(new Question(start.Groups[1].Value, line, new List<Option>()));
                continue;
            }

            var option = OptionRegex.Match(line);
            if (option.Success && questions.Count > 0)
            {
                questions[^1].Options.Add(new Option(char.ToUpperInvariant(option.Groups[1].Value[0]), option.Groups[2].Value));
            }
        }

        return questions;
    }

    /// <summary>
    /// Trims, strips trailing ".", "!" and "?", lowercases and collapses whitespace; for example, "
    /// The  End! " becomes "the end".
    /// </summary>
    private static string Normalize(string value)
        => Regex.Replace(value.Trim().TrimEnd('.', '!', '?').ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// Severity only rises. Error sticks and also records a blocking code, a later Warning or Info
    /// cannot lower it, and a Warning after Info replaces Info.
    /// </summary>
    private static void Add(AiOutputQualityGuardrailResult result, string severity, string reasonCode, string message)
    {
        result.ReasonCodes.Add(reasonCode);
        result.Messages.Add(message);
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            result.BlockingReasonCodes.Add(reasonCode);
            result.Severity = "Error";
        }
        else if (!string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            result.Severity = severity;
        }
    }

    private sealed record Question(string Number, string FirstLine, List<Option> Options);

    private sealed record Option(char Letter, string Text);
}
