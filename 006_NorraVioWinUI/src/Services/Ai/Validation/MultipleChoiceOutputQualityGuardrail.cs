/*
 * Checks a generated multiple-choice draft and gathers warnings and errors into one guardrail
 * result. Validate splits the student page into numbered question blocks and counts the answer
 * options in each block. It compares the question, option and answer-key counts with the request,
 * then looks for repeated stems, repeated options, visible answers, German-heavy French exercises
 * and French inversion questions. Every finding goes through Add, which records the code and
 * message, keeps each blocking code once and only ever raises the severity. At the end of the main
 * path, IsValid is set from whether that severity reached Error.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

public sealed class MultipleChoiceOutputQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Matches a line starting with "1.", "2)", "(3)" or "[4]" that is followed by whitespace and
    /// then text.
    /// </summary>
    private static readonly Regex NumberedQuestionRegex = new(@"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches an option line with an optional "-" or "*" bullet, then a letter A–F in either case
    /// with ".", ")" or ":" or in brackets, then text.
    /// </summary>
    private static readonly Regex OptionLineRegex = new(@"(?m)^\s*(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|[\(\[]?[A-Fa-f][\)\]])\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches options sitting inside one line, such as "A) oui B) non". The option must be
    /// preceded by whitespace or the start of the text, and the colon form is not accepted.
    /// </summary>
    private static readonly Regex InlineOptionRegex = new(@"(?:^|\s)(?:[A-Fa-f][\.\)]|[\(\[]?[A-Fa-f][\)\]])\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches a one- or two-digit number, a separator (dot, parenthesis, colon or dash), then a
    /// single letter A–F in either case. For example "1. B" and "3 - c" both match.
    /// </summary>
    private static readonly Regex SolutionMappingRegex = new(@"(?i)(?:^|[\s,;])(?:\d{1,2})\s*(?:[\.\):\-–—])\s*([A-F])\b", RegexOptions.Compiled);
    /// <summary>
    /// Treats three or more underscores, three or more dots (so ellipses too) and empty square
    /// brackets or parentheses as gaps.
    /// </summary>
    private static readonly Regex BlankRegex = new(@"_{3,}|\.{3,}|\[\s*\]|\(\s*\)", RegexOptions.Compiled);
    private static readonly Regex CorrectAnswerRegex = new(@"(?i)\b(correct answer|answer key|lösung|loesung|solution|answer\s*:|correct\s*:)", RegexOptions.Compiled);
    /// <summary>
    /// Each hit of these common words counts as evidence of German text. The French list below
    /// plays the same role for French.
    /// </summary>
    private static readonly Regex GermanExerciseSignalRegex = new(@"(?i)\b(der|die|das|und|oder|nicht|kein|keine|ist|sind|geht|nimmt|fährt|faehrt|isst|macht|mit|zur|zum|im|am|um|weil|welche|welcher|welches|antwort)\b", RegexOptions.Compiled);
    private static readonly Regex FrenchExerciseSignalRegex = new(@"(?i)\b(le|la|les|un|une|des|et|ou|ne|pas|est|sont|va|prend|mange|avec|au|à|a|qui|que|où|pourquoi|comment|quelle|réponse|reponse)\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches any word followed by "-t-" and a subject pronoun, or one of the listed verbs
    /// hyphenated directly to il/elle/ils/elles.
    /// </summary>
    private static readonly Regex FrenchInversionQuestionRegex = new(@"(?i)\b\p{L}+-t-(?:il|elle|ils|elles)\b|\b(?:mange|va|prend|a|est|fait|habite|parle)-(?:il|elle|ils|elles)\b", RegexOptions.Compiled);
    // Matches the leading "N." or "N)" marker that starts each student-page question block.
    private static readonly Regex QuestionStartRegex = new(@"^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+", RegexOptions.Compiled);

    /// <summary>
    /// Uses a case-insensitive substring match, so "Multiple Choice" and "Single choice" both
    /// select this guardrail.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind)
        => materialType.Contains("multiple", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("choice", StringComparison.OrdinalIgnoreCase);

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        // Null page or solution becomes an empty string, so the regex and whitespace checks below
        // never receive null.
        var studentPage = draft.StudentPage?.Trim() ?? string.Empty;
        var solution = draft.Solution?.Trim() ?? string.Empty;
        var result = CreateBaseResult(request);
        var contentBearingParts = AiOutputPartOptions.FromRequest(request);

        // Without a student page there is nothing to split or count, so the result returns after
        // this one error and skips every other check.
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            Add(result, "Error", "MissingStudentPage", "student task appears incomplete.");
            return result;
        }

        var questionBlocks = SplitQuestionBlocks(studentPage);
        result.DetectedStudentItemCount = questionBlocks.Count;
        result.DetectedBlankCount = BlankRegex.Matches(studentPage).Count;
        var optionCounts = questionBlocks.Select(CountOptions).ToList();
        result.MultipleChoiceDetectedOptionCounts = string.Join(",", optionCounts);
        // Becomes 0 when the request has no expected option count or a non-positive one.
        result.MultipleChoiceExpectedOptionCount = request.SecondaryItemCount is > 0 ? request.SecondaryItemCount.Value : 0;
        var optionCount = optionCounts.Sum();

        if (questionBlocks.Count == 0)
        {
            Add(result, "Error", "MissingQuestions", "student page does not contain detectable multiple-choice questions.");
        }

        // Gaps with no detectable options suggest a fill-in-the-gap exercise was produced instead.
        if (result.DetectedBlankCount > 0 && optionCount == 0)
        {
            Add(result, "Error", "WrongTaskFormatFillInTheGap", "Generated output does not match the selected Multiple Choice format.");
        }

        if (questionBlocks.Count > 0)
        {
            if (optionCounts.Any(count => count == 0))
            {
                // Positions are 1-based, e.g. "2:0, 4:0". If the option-count check below finds
                // mismatches, its list replaces this value.
                result.DetectedOptionCountIssues = string.Join(", ", optionCounts
                    .Select((count, index) => new { count, index })
                    .Where(item => item.count == 0)
                    .Select(item => $"{item.index + 1}:0"));
                Add(result, "Warning", "MissingAnswerOptions", "one or more multiple-choice questions do not contain detectable answer options.");
            }
        }

        // Compared only when both sides have questions, so a page with no detected questions
        // reports MissingQuestions alone.
        if (request.RequestedItemCount > 0 && questionBlocks.Count > 0 && questionBlocks.Count != request.RequestedItemCount)
        {
            Add(result, "Warning", "QuestionCountMismatch", $"expected {request.RequestedItemCount} questions, but detected {questionBlocks.Count}.");
        }

        if (request.SecondaryItemCount is > 0)
        {
            // Questions with zero options are left out here because MissingAnswerOptions already
            // covers them.
            var optionMismatches = DetectOptionCountIssues(questionBlocks, request.SecondaryItemCount.Value);
            if (optionMismatches.Count > 0)
            {
                result.DetectedOptionCountIssues = string.Join(", ", optionMismatches);
                Add(result, "Warning", "OptionCountMismatch", $"expected {request.SecondaryItemCount.Value} answer options per question, but some questions appear to have a different number.");
            }
        }

        if (contentBearingParts.IncludeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution))
            {
                Add(result, "Warning", "MissingSolution", "solution section is missing.");
            }
            else
            {
                // The same mapping count fills both result fields.
                result.DetectedSolutionItemCount = CountNumberedSolutionItems(solution);
                result.MultipleChoiceSolutionMappingCount = result.DetectedSolutionItemCount;
                // A key phrase such as "Solution" or "answer:" is enough to avoid the warning even
                // when no numbered mapping is found.
                if (result.DetectedSolutionItemCount == 0 && !CorrectAnswerRegex.IsMatch(solution))
                {
                    Add(result, "Warning", "MissingSolution", "solution section does not contain a detectable answer key.");
                }
                // A count of 0 is left to the check above, so this fires only for a non-empty key
                // of the wrong size.
                if (request.RequestedItemCount > 0 && result.DetectedSolutionItemCount > 0 && result.DetectedSolutionItemCount != request.RequestedItemCount)
                {
                    Add(result, "Warning", "SolutionCountMismatch", "solution answer key does not appear to match the requested question count.");
                }
            }
        }
        else if (string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        DetectDuplicateItems(result, questionBlocks);
        foreach (var question in questionBlocks)
        {
            // Only option lines are compared; inline options are not. Each option has its letter
            // marker removed and is normalized, and Trim also drops any '\r' left from the
            // Environment.NewLine joins.
            var optionMeanings = question
                .Split('\n', StringSplitOptions.None)
                .Where(line => OptionLineRegex.IsMatch(line))
                .Select(line => Regex.Replace(line.Trim(), @"^(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|[\(\[]?[A-Fa-f][\)\]])\s*", ""))
                .Select(NormalizeOptionMeaning)
                .ToList();
            var distinctOptions = optionMeanings.Distinct(StringComparer.Ordinal).Count();
            // Each question with a repeat adds its own entry, so the reason code can appear
            // several times in ReasonCodes but only once in BlockingReasonCodes.
            if (distinctOptions < optionMeanings.Count)
            {
                Add(result, "Error", "DuplicateMultipleChoiceOptions", "Multiple-choice alternatives repeat the same answer, including punctuation/unit variants.");
                result.RepairRecommended = true;
                result.SuggestedRepairInstruction = "Replace duplicated or semantically equivalent alternatives with distinct, plausible but incorrect distractors. Check each single-answer question has exactly one defensible correct answer. Keep question count and output schema.";
            }
        }

        // Any answer-key phrase on the student page, such as a "Solution" heading, counts as
        // revealing answers.
        if (CorrectAnswerRegex.IsMatch(studentPage))
        {
            Add(result, "Warning", "AnswersVisibleInStudentPage", "student page appears to reveal the correct answer.");
        }

        ValidateFrenchMultipleChoiceLanguage(result, request, questionBlocks);
        ValidateBeginnerFrenchQuestionForms(result, request, questionBlocks);
        // Error is the only severity that makes the draft invalid; warnings leave it valid.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Maps currency, decimal-comma and punctuation variants onto one form. Both "10,50 €" and "€
    /// 10,50" become "10.50 euro": the euro sign turns into the word, a euro placed before the
    /// number moves after it, a comma between digits becomes a dot, other symbols become spaces,
    /// and a trailing dot is removed.
    /// </summary>
    public static string NormalizeOptionMeaning(string value)
    {
        var normalized = value.ToLowerInvariant().Replace("€", " euro ");
        normalized = Regex.Replace(normalized, @"\beuros?\b", "euro");
        normalized = Regex.Replace(normalized, @"\beuro\s+(\d+(?:[.,]\d+)?)", "$1 euro");
        normalized = Regex.Replace(normalized, @"(?<=\d),(?=\d)", ".");
        normalized = Regex.Replace(normalized, @"[^\p{L}\p{N}.]+", " ");
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
        return normalized.TrimEnd('.');
    }

    private static void ValidateBeginnerFrenchQuestionForms(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        IReadOnlyList<string> questionBlocks)
    {
        if (questionBlocks.Count == 0 || !IsFrenchTarget(request))
        {
            return;
        }

        // Forms are counted once each, ignoring case, across all questions.
        var inversionForms = questionBlocks
            .SelectMany(block => FrenchInversionQuestionRegex.Matches(block).Select(match => match.Value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (inversionForms.Count == 0)
        {
            return;
        }

        var teacherMustNotHaveInversion = TeacherMustNotHaveInversion(request);
        var beginner = LooksLowerProfile(request) || LooksBeginnerLevel(request);
        // A teacher ban always makes this an Error. So do three or more distinct forms for a
        // beginner request. Anything else, including non-beginner requests, gets a Warning.
        var severity = teacherMustNotHaveInversion || (beginner && inversionForms.Count >= 3) ? "Error" : "Warning";
        Add(
            result,
            severity,
            teacherMustNotHaveInversion ? "TeacherMustNotHaveConstraintViolated" : "ProficiencyMismatchQuestionComplexity",
            teacherMustNotHaveInversion
                ? "teacher forbade inversion-like question forms, but detected: " + string.Join(", ", inversionForms.Take(5)) + "."
                : "student page uses question forms that may be too complex for the resolved profile: " + string.Join(", ", inversionForms.Take(5)) + ".");
        if (teacherMustNotHaveInversion)
        {
            result.TeacherMustNotHaveInversionDetected = true;
            result.TeacherConstraintViolationReasons = AppendReason(
                result.TeacherConstraintViolationReasons,
                "Must-not-have inversion violated: " + string.Join(", ", inversionForms.Take(5)));
        }
        else
        {
            result.ProficiencyMismatchReasons = AppendReason(
                result.ProficiencyMismatchReasons,
                "QuestionComplexity: " + string.Join(", ", inversionForms.Take(5)));
        }
        // Only the Error case asks for a repair.
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            result.RepairRecommended = true;
            result.RepairPromptIncludedOutputOptions = true;
            result.SuggestedRepairInstruction = "Keep the same task type, item count, source facts, options, and answer key. Rewrite student-facing wording to match the resolved proficiency profile and follow teacher must-have/must-not-have constraints. Return valid JSON only.";
        }
    }

    private static void ValidateFrenchMultipleChoiceLanguage(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        IReadOnlyList<string> questionBlocks)
    {
        // Skipped when the teacher explicitly asked for German questions or options.
        if (questionBlocks.Count == 0 || !IsFrenchTarget(request) || TeacherRequestedClassroomLanguageQuestions(request))
        {
            return;
        }

        var questionText = string.Join(Environment.NewLine, questionBlocks);
        var germanSignals = GermanExerciseSignalRegex.Matches(questionText).Count;
        var frenchSignals = FrenchExerciseSignalRegex.Matches(questionText).Count;
        // German must reach at least 5 hits and more than twice the French count. With 9 German
        // and 2 French, 9 ≥ 5 and 9 > 4, so the check continues.
        if (germanSignals < 5 || germanSignals <= frenchSignals * 2)
        {
            return;
        }

        // Continuing that example, 9 ≥ 8 and 2 ≤ 2 gives Error, while 6 German against 2 French
        // would give a Warning.
        var severity = germanSignals >= 8 && frenchSignals <= 2 ? "Error" : "Warning";
        Add(result, severity, "WrongExerciseLanguageForTargetSubject", "multiple-choice question stems/options appear mostly German for a French target/source task.");
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            result.RepairRecommended = true;
            result.RepairPromptIncludedOutputOptions = true;
            result.SuggestedRepairInstruction = "Rewrite the multiple-choice question stems and answer options in simple French based on the source. Instructions and solution labels may use the classroom language according to policy. Do not translate all options into German unless explicitly requested. Return valid JSON only.";
        }
    }

    private static bool IsFrenchTarget(AiTaskRequest request)
    {
        // string.Join writes null fields as empty text, so absent fields do not block the
        // substring checks.
        var text = string.Join(" ", request.Subject, request.ClassroomName, request.LearningObjective, GetParameter(request, "MaterialType"), GetParameter(request, "TextComprehensionTaskType"));
        return text.Contains("French", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Franz", StringComparison.OrdinalIgnoreCase)
            || text.Contains("français", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TeacherRequestedClassroomLanguageQuestions(AiTaskRequest request)
    {
        var instructionText = string.Join(" ", request.UserInstructions, request.ItemsText, request.MustHave);
        return instructionText.Contains("questions in German", StringComparison.OrdinalIgnoreCase)
            || instructionText.Contains("answer options in German", StringComparison.OrdinalIgnoreCase)
            || instructionText.Contains("auf Deutsch", StringComparison.OrdinalIgnoreCase)
            || instructionText.Contains("deutsche Fragen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lookahead accepts "year 1" but not "year 10" or "year 12".
    /// </summary>
    private static bool LooksBeginnerLevel(AiTaskRequest request)
    {
        var levelText = string.Join(" ", request.GradeLevel, request.PerformanceLevel, request.DifficultyLevel, request.TargetGroup, request.ApproximateAgeRange, request.UserInstructions, request.ItemsText, GetParameter(request, "LearningYear"), GetParameter(request, "ResolvedDifferentiationProfile"));
        return levelText.Contains("A1", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("beginner", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("easier", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("easy", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("einfach", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("leicht", StringComparison.OrdinalIgnoreCase)
            || levelText.Contains("foundation", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(levelText, @"year 1(?!\d)", RegexOptions.IgnoreCase)
            || levelText.Contains("1. lernjahr", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLowerProfile(AiTaskRequest request)
    {
        var profile = GetParameter(request, "ResolvedProficiencyProfileLabel");
        return string.Equals(profile, "VerySimple", StringComparison.OrdinalIgnoreCase)
            || string.Equals(profile, "Simple", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches the must-not-have list and the free-text instructions for a ban phrase in English,
    /// German or French; both apostrophe forms are covered.
    /// </summary>
    private static bool TeacherMustNotHaveInversion(AiTaskRequest request)
    {
        var text = string.Join(" ", request.MustNotHave, request.UserInstructions, request.ItemsText);
        return text.Contains("inversionsfrage", StringComparison.OrdinalIgnoreCase)
            || text.Contains("no inversion", StringComparison.OrdinalIgnoreCase)
            || text.Contains("avoid inversion", StringComparison.OrdinalIgnoreCase)
            || text.Contains("keine inversion", StringComparison.OrdinalIgnoreCase)
            || text.Contains("pas d'inversion", StringComparison.OrdinalIgnoreCase)
            || text.Contains("pas d’inversion", StringComparison.OrdinalIgnoreCase)
            || text.Contains("sans inversion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins reasons with "; " and starts fresh when the existing text is null or blank.
    /// </summary>
    private static string AppendReason(string existing, string reason)
        => string.IsNullOrWhiteSpace(existing)
            ? reason
            : existing + "; " + reason;

    private static AiOutputQualityGuardrailResult CreateBaseResult(AiTaskRequest request)
    {
        var contentBearingParts = AiOutputPartOptions.FromRequest(request);
        // Every check starts from a valid, Info-level result and may only escalate it through Add.
        return new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = contentBearingParts.RequiredPartsSummary,
            GuardrailOptionalParts = contentBearingParts.OptionalPartsSummary,
            ValidatorsRun = ["MultipleChoice"]
        };
    }

    private static List<string> SplitQuestionBlocks(string studentPage)
    {
        // Line endings are unified first so that splitting on '\n' works for both CRLF and LF
        // text.
        var lines = studentPage.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var blocks = new List<string>();
        var current = new List<string>();
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            // A new question always begins with a "N." or "N)" marker. Splitting only on
            // that marker keeps each question and its answer options together.
            if (QuestionStartRegex.IsMatch(line) && current.Count > 0)
            {
                blocks.Add(string.Join(Environment.NewLine, current).Trim());
                current.Clear();
            }

            // Lines before the first numbered line, such as a general instruction, are dropped.
            // Blank lines inside a block are kept and then trimmed off the block's ends.
            if (QuestionStartRegex.IsMatch(line) || current.Count > 0)
            {
                current.Add(line);
            }
        }

        if (current.Count > 0)
        {
            blocks.Add(string.Join(Environment.NewLine, current).Trim());
        }

        return blocks;
    }

    /// <summary>
    /// Lists mismatched questions as "position:count", e.g. "2:3" for a second question with three
    /// options when four were expected.
    /// </summary>
    private static List<string> DetectOptionCountIssues(IReadOnlyList<string> questionBlocks, int expectedOptionCount)
    {
        var issues = new List<string>();
        for (var i = 0; i < questionBlocks.Count; i++)
        {
            var count = CountOptions(questionBlocks[i]);
            if (count > 0 && count != expectedOptionCount)
            {
                issues.Add($"{i + 1}:{count}");
            }
        }

        return issues;
    }

    /// <summary>
    /// Options on separate lines take precedence. Inline matches are counted only when a block has
    /// no option lines at all.
    /// </summary>
    private static int CountOptions(string questionBlock)
    {
        var lineOptions = OptionLineRegex.Matches(questionBlock).Count;
        if (lineOptions > 0)
        {
            return lineOptions;
        }

        return InlineOptionRegex.Matches(questionBlock).Count;
    }

    private static int CountNumberedSolutionItems(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return 0;
        }

        // Recognize both a vertical answer key (one "N. A" per line) and a compact
        // comma/semicolon-separated list such as "1. A, 2. C, 3. B".
        var distinctMappings = SolutionMappingRegex.Matches(solution)
            .Select(match => match.Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        if (distinctMappings > 0)
        {
            return distinctMappings;
        }

        // Falls back to counting numbered lines for keys that give answers as text rather than
        // letters.
        return NumberedQuestionRegex.Matches(solution).Count;
    }

    private static void DetectDuplicateItems(AiOutputQualityGuardrailResult result, IReadOnlyList<string> questionBlocks)
    {
        if (questionBlocks.Count < 2)
        {
            return;
        }

        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new List<int>();
        for (var i = 0; i < questionBlocks.Count; i++)
        {
            var stem = NormalizeQuestionStem(questionBlocks[i]);
            // Stems under 16 characters after normalization are ignored, so short questions are
            // never reported as duplicates.
            if (stem.Length < 16)
            {
                continue;
            }

            // The first occurrence is kept and each later repeat is reported by its 1-based
            // position; the message shows at most five positions.
            if (seen.ContainsKey(stem))
            {
                duplicates.Add(i + 1);
            }
            else
            {
                seen[stem] = i + 1;
            }
        }

        if (duplicates.Count > 0)
        {
            Add(result, "Warning", "DuplicateMultipleChoiceFactWarning", "multiple-choice items may repeat the same fact or stem: " + string.Join(", ", duplicates.Take(5)) + ".");
        }
    }

    private static string NormalizeQuestionStem(string block)
    {
        // The stem is the first line of the block that is not an option line. Its number,
        // punctuation and case are removed so that small wording differences do not hide a repeat.
        var firstQuestionLine = block.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(line => !OptionLineRegex.IsMatch(line)) ?? string.Empty;
        firstQuestionLine = QuestionStartRegex.Replace(firstQuestionLine, string.Empty);
        firstQuestionLine = Regex.Replace(firstQuestionLine, @"\p{P}+", " ");
        firstQuestionLine = Regex.Replace(firstQuestionLine, @"\s+", " ");
        return firstQuestionLine.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Reason codes and messages are always appended. Blocking codes are kept once each, ignoring
    /// case, and only for Error. The severity only rises: a Warning after an Error leaves Error in
    /// place.
    /// </summary>
    private static void Add(AiOutputQualityGuardrailResult result, string severity, string reasonCode, string message)
    {
        result.ReasonCodes.Add(reasonCode);
        result.Messages.Add(message);
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase)
            && !result.BlockingReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
        {
            result.BlockingReasonCodes.Add(reasonCode);
        }
        if (IsHigherSeverity(severity, result.Severity))
        {
            result.Severity = severity;
        }
    }

    /// <summary>
    /// Safe to call repeatedly, because the code and the message are each added only once.
    /// </summary>
    private static void SuppressMissingSolution(AiOutputQualityGuardrailResult result)
    {
        result.MissingSolutionSuppressedBecauseSolutionsNotRequested = true;
        if (!result.SuppressedReasonCodes.Contains("MissingSolution", StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedReasonCodes.Add("MissingSolution");
        }
        if (!result.SuppressedMessages.Contains("MissingSolution suppressed because IncludeSolutions=false.", StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedMessages.Add("MissingSolution suppressed because IncludeSolutions=false.");
        }
    }

    private static bool IsHigherSeverity(string candidate, string current)
        => SeverityRank(candidate) > SeverityRank(current);

    /// <summary>
    /// Ranks Error above Warning above anything else. The match is exact, so the strings must use
    /// this casing.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "Error" => 2,
        "Warning" => 1,
        _ => 0
    };

    /// <summary>
    /// Returns null for a missing key and for a blank value alike, so callers treat both as absent.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
