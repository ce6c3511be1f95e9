/*
 * Checks whether a French-target exercise's student page or solution is written mostly or partly
 * in German or English, and records what it finds on a guardrail result. It also defines plain
 * result and context types for gap-fill validation. Validate first returns early unless the
 * request targets French and the teacher did not ask for German, English or translation content.
 * It then pulls candidate content lines from each part and scores them with keyword regexes in
 * ValidateTextChunk. That step reports through Add, which can only raise the shared Severity, and
 * it sets the repair fields. IsValid is derived from the final Severity.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System;

using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;


namespace NorraVio.WinUI.Services.Ai.Validation
{
    /// <summary>
    /// Request inputs, settable only while the object is being built through init accessors. Every
    /// text member is nullable, so callers may leave any of them unset.
    /// </summary>
    public sealed class FillInTheGapValidationContext
    {
        public int RequestedItemCount { get; init; }
        public bool IncludeSolutions { get; init; }
        public string? Subject { get; init; }
        public string? LearningObjective { get; init; }
        public string? UserInstructions { get; init; }
        public string? ItemsText { get; init; }
        public string? MustHave { get; init; }
        public string? MustNotHave { get; init; }
        public string? MaterialType { get; init; }
        public string? WizardId { get; init; }

        public string? ResolvedStudentTaskLanguage { get; init; }
        public string? ResolvedTargetLanguage { get; init; }
        public string? SubjectLanguage { get; init; }
        public string? ResolvedTeacherFacingLanguage { get; init; }
        public string? ResolvedInstructionLanguage { get; init; }
        public string? HintMode { get; init; }
    }

    /// <summary>
    /// The list and string members default to empty values, so readers see no nulls unless a caller
    /// sets one explicitly.
    /// </summary>
    public sealed class FillInTheGapValidationResult
    {
        public bool IsValid { get; init; }
        public FillInTheGapValidationSeverity Severity { get; init; }
        public IReadOnlyList<string> Reasons { get; init; } =
            Array.Empty<string>();
        public IReadOnlyList<string> BlockingReasons { get; init; } =
            Array.Empty<string>();
        public IReadOnlyList<string> WarningReasons { get; init; } =
            Array.Empty<string>();
        public int StudentItemCount { get; init; }
        public int BlankCount { get; init; }
        public int SolutionItemCount { get; init; }
        public bool NarrowGrammarTargetDetected { get; init; }
        public bool RegularVerbTargetDetected { get; init; }
        public string SuggestedRepairInstruction { get; init; } =
            string.Empty;
        public string FillInTheGapRequestedTarget { get; init; } =
            string.Empty;
        public string FillInTheGapValidAnswerTypes { get; init; } =
            string.Empty;
        public string FillInTheGapInvalidAnswerTypes { get; init; } =
            string.Empty;
        public string FillInTheGapRequiredTargets { get; init; } =
            string.Empty;
        public string FillInTheGapForbiddenTargets { get; init; } =
            string.Empty;
        public string FillInTheGapFocusItemsUsed { get; init; } =
            string.Empty;
        public string FillInTheGapFocusItemsMissing { get; init; } =
            string.Empty;
        public string FillInTheGapHintMode { get; init; } =
            string.Empty;

        /// <summary>
        /// Returns "None" when there are no reasons; otherwise duplicates collapse, so reasons A,
        /// B, A produce "A, B".
        /// </summary>
        public string ReasonSummary =>
            Reasons.Count == 0 ? "None" : string.Join(", ", Reasons.Distinct());
    }
    public sealed class ForeignLanguageStudentTaskLanguageGuardrail : IAiOutputQualityGuardrail
    {
        /// <summary>
        /// Any non-blank material type is enough on its own, whatever the task kind. Without one,
        /// the task kind must equal one of three enum names, ignoring case.
        /// </summary>
        public bool CanValidate(string? materialType, string? taskKind)
            => !string.IsNullOrWhiteSpace(materialType)
               || string.Equals(taskKind, AiTaskKind.MaterialDraft.ToString(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(taskKind, AiTaskKind.CreateText.ToString(), StringComparison.OrdinalIgnoreCase)
               || string.Equals(taskKind, AiTaskKind.FillInTheGap.ToString(), StringComparison.OrdinalIgnoreCase);

        public AiOutputQualityGuardrailResult Validate(
            AiStructuredMaterialOutput draft,
            AiTaskRequest request)
        {
            // The result starts valid at Info severity, so any path that returns early reports a
            // clean pass. ValidatorsRun names this guardrail even when no check runs.
            var result = new AiOutputQualityGuardrailResult
            {
                IsValid = true,
                Severity = "Info",
                MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
                RequestedItemCount = request.RequestedItemCount,
                RequestedSecondaryItemCount = request.SecondaryItemCount,
                GuardrailRequiredParts = AiOutputPartOptions.FromRequest(request).RequiredPartsSummary,
                GuardrailOptionalParts = AiOutputPartOptions.FromRequest(request).OptionalPartsSummary,
                ValidatorsRun = ["ForeignLanguageStudentTaskLanguage"]
            };

            // Non-French targets, and requests that explicitly ask for translation, bilingual or
            // German/English content, are never flagged.
            if (!IsFrenchStudentTaskTarget(request) ||
                TeacherExplicitlyRequestedGermanOrEnglishTaskContent(request))
            {
                return result;
            }

            // A null student page becomes an empty string and yields no lines.
            var studentTaskLines = ExtractStudentTaskContentLines(draft.StudentPage ?? string.Empty);
            // A single extracted line is not scored; at least two are needed. Math.Max keeps any
            // larger count that is already stored.
            if (studentTaskLines.Count >= 2)
            {
                result.DetectedStudentItemCount = Math.Max(result.DetectedStudentItemCount, studentTaskLines.Count);
                ValidateTextChunk(
                    result,
                    request,
                    string.Join(Environment.NewLine, studentTaskLines),
                    "student task content");
            }

            // The solution is scored only when the output options include solutions and the
            // solution text is not blank.
            if (AiOutputPartOptions.FromRequest(request).IncludeSolutions &&
                !string.IsNullOrWhiteSpace(draft.Solution))
            {
                var solutionLines = ExtractSolutionAnswerContentLines(draft.Solution);
                if (solutionLines.Count >= 2)
                {
                    result.DetectedSolutionItemCount = Math.Max(result.DetectedSolutionItemCount, solutionLines.Count);
                    ValidateTextChunk(
                        result,
                        request,
                        string.Join(Environment.NewLine, solutionLines),
                        "solution answer content");
                }
            }

            // Only an Error makes the result invalid; a Warning leaves it valid.
            result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
            return result;
        }

        private static void ValidateTextChunk(
            AiOutputQualityGuardrailResult result,
            AiTaskRequest request,
            string text,
            string label)
        {
            var germanMatches = GermanSignalRegex.Matches(text).Count;
            var englishMatches = EnglishSignalRegex.Matches(text).Count;
            var frenchMatches = FrenchSignalRegex.Matches(text).Count;
            // French matches count against the German and English total instead of being added to
            // it.
            var foreignSignalCount = germanMatches + englishMatches;

            // Flags only when there are at least 4 foreign hits and they exceed max(2, twice the
            // French hits). With 5 foreign and 2 French hits, 5 > 4, so the chunk is flagged. With
            // 5 foreign and 3 French hits, 5 <= 6, so it returns.
            if (foreignSignalCount < 4 || foreignSignalCount <= Math.Max(2, frenchMatches * 2))
            {
                return;
            }

            // With 8 foreign hits and 1 French hit the chunk is an Error. With 8 foreign and 3
            // French hits it passes the gate above (8 > 6), but it is only a Warning.
            var severeMixedLanguage = foreignSignalCount >= 7 && frenchMatches <= 2;
            var reasonCode = severeMixedLanguage ? "WrongStudentTaskLanguage" : "MixedExerciseLanguage";
            var severity = severeMixedLanguage ? "Error" : "Warning";
            Add(result, severity, reasonCode, severeMixedLanguage
                ? $"{label} appears mostly German/English for a French target-language exercise."
                : $"{label} appears to mix German/English with French without an explicit request.");
            // The two detection flags accumulate across the student and solution chunks through
            // |=. The repair fields below are plain assignments, so the last flagged chunk decides
            // them.
            result.WrongStudentTaskLanguageDetected |= severeMixedLanguage;
            result.MixedExerciseLanguageDetected |= !severeMixedLanguage;
            result.WrongLanguageRepairEligible = severeMixedLanguage;
            result.RepairRecommended = severeMixedLanguage;
            result.RepairMode = severeMixedLanguage ? "FullOutputRepair" : "None";
            result.PatchRepairAvailable = !severeMixedLanguage;
            // Patch repair is always reported as disabled here; the skipped reason is filled in
            // only for the non-severe case.
            result.PatchRepairEnabled = false;
            result.PatchRepairSkippedReason = severeMixedLanguage ? string.Empty : "DisabledAfterRegression";
            result.PatchRepairReasons = severeMixedLanguage ? string.Empty : reasonCode;
            // Keeps at most 800 characters of the scored text as the patch target.
            result.PatchRepairTargetItems = severeMixedLanguage ? string.Empty : Truncate(text, 800);
            result.PatchRepairPreservedExistingOutput = false;
            result.RepairPromptIncludedOutputOptions = true;
            result.SuggestedRepairInstruction = severeMixedLanguage ? BuildRepairInstruction(request) : string.Empty;
        }

        /// <summary>
        /// Builds the instruction without any list of affected items.
        /// </summary>
        private static string BuildRepairInstruction(AiTaskRequest request)
            => BuildRepairInstruction(request, Array.Empty<string>());

        private static string BuildRepairInstruction(
            AiTaskRequest request,
            IReadOnlyList<string> affectedLines)
        {
            // Takes the first non-blank value. The task kind's enum name is the last fallback, and
            // the target language falls back to a descriptive phrase.
            var taskType = FirstNonEmpty(
                GetParameter(request, "TextComprehensionTaskType"),
                GetParameter(request, "MaterialType"),
                request.TaskKind.ToString());
            var targetLanguage = FirstNonEmpty(
                GetParameter(request, "ResolvedStudentTaskLanguage"),
                GetParameter(request, "ResolvedTargetLanguage"),
                "the requested target language");
            // Names an explicit item count only when the request gives a positive one.
            var countRule = request.RequestedItemCount > 0
                ? $"Keep the same task type and create {request.RequestedItemCount} student-visible items."
                : "Keep the same task type and item count.";

            var lines = new List<string>
            {
                $"Target language: {targetLanguage}.",
                $"Task type: {taskType}.",
                $"Rewrite all student task content in simple {targetLanguage}.",
                $"Keep solution answer content in simple {targetLanguage} where answers are target-language answers.",
                countRule,
                "Do not translate into German or English.",
                "Do not copy German or English wording from the failed output."
            };

            // Gap-fill requests get extra lines about keeping blanks, answers and solution
            // numbering aligned.
            if (IsFillInTheGapRequest(request))
            {
                lines.Add($"The studentPage contains mixed-language gap-fill sentences. Rewrite the affected studentPage items so every exercise sentence is fully {targetLanguage}, while preserving the same answers where possible.");
                lines.Add("Do not insert classroom-language words or translated vocabulary into target-language sentences unless explicitly requested.");
                lines.Add("Keep exactly the requested number of items and visible blanks. Keep solution numbering aligned.");
            }

            // Affected lines are listed as dash bullets after a heading line.
            if (affectedLines.Count > 0)
            {
                lines.Add("Affected mixed-language items:");
                lines.AddRange(affectedLines.Select(line => $"- {line}"));
            }

            lines.Add("Return valid JSON only.");

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Splits on CR and LF, strips leading Markdown heading marks, and removes metadata or
        /// header lines before choosing the content lines.
        /// </summary>
        private static List<string> ExtractStudentTaskContentLines(string studentPage)
        {
            var lines = studentPage
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => Regex.Replace(line.Trim(), @"^#{1,6}\s*", string.Empty))
                .Where(line => !LooksLikeMetadataOrHeader(line))
                .ToList();

            // Lines that look like task items are preferred once there are at least two of them.
            var taskLines = lines.Where(LooksLikeTaskContentLine).ToList();
            if (taskLines.Count >= 2)
            {
                return taskLines;
            }

            // Fallback: drops the first remaining line as a probable title, then keeps up to 20
            // lines that have at least three words.
            return lines
                .Skip(Math.Min(1, lines.Count))
                .Where(line => CountWords(line) >= 3)
                .Take(20)
                .ToList();
        }

        /// <summary>
        /// Strips leading list markers such as "1.", "b)" or "(3)" so that only the answer wording
        /// is scored. Lines of fewer than three words are then dropped, and the result is capped at
        /// 20 lines.
        /// </summary>
        private static List<string> ExtractSolutionAnswerContentLines(string solution)
            => solution
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => Regex.Replace(
                    line.Trim(),
                    @"^\s*(?:[-*]\s*)?(?:\d+[\.\)]|[A-Ha-h][\.\):]|[\(\[]?[A-Ha-h0-9]+[\)\]])\s*",
                    string.Empty))
                .Where(line => !LooksLikeMetadataOrHeader(line))
                .Where(line => CountWords(line) >= 3)
                .Take(20)
                .ToList();

        /// <summary>
        /// A line counts as task content if it has an item marker, a blank, a label followed by a
        /// colon, or a question mark. A true/false word in French, English or German also counts,
        /// matched as a case-insensitive substring.
        /// </summary>
        private static bool LooksLikeTaskContentLine(string line)
            => NumberedOrLetteredTaskLineRegex.IsMatch(line)
               || BlankRegex.IsMatch(line)
               || NoteFieldRegex.IsMatch(line)
               || line.Contains("?", StringComparison.Ordinal)
               || line.Contains("Vrai", StringComparison.OrdinalIgnoreCase)
               || line.Contains("Faux", StringComparison.OrdinalIgnoreCase)
               || line.Contains("True", StringComparison.OrdinalIgnoreCase)
               || line.Contains("False", StringComparison.OrdinalIgnoreCase)
               || line.Contains("Richtig", StringComparison.OrdinalIgnoreCase)
               || line.Contains("Falsch", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A line of two words or fewer counts as a header unless it contains a blank. "Exercice 1"
        /// counts as one word, because digits are not letters.
        /// </summary>
        private static bool LooksLikeMetadataOrHeader(string line)
        {
            if (CountWords(line) <= 2 && !BlankRegex.IsMatch(line))
            {
                return true;
            }

            // Label prefixes such as name, date, class, title or solution followed by a colon mark
            // metadata lines in several languages.
            return Regex.IsMatch(line, @"(?i)^\s*(name|nom|date|datum|klasse|class|classe|titel|title)\s*:")
                   || Regex.IsMatch(line, @"(?i)^\s*(lösung|loesung|solution|answer key|teacher notes|didactic remarks)\s*:");
        }

        /// <summary>
        /// Joins several request fields and parameters, with null entries becoming empty, then does
        /// substring checks. So "French" appearing in the subject or the classroom name is enough.
        /// </summary>
        private static bool IsFrenchStudentTaskTarget(AiTaskRequest request)
        {
            var target = string.Join(" ", new[]
            {
                GetParameter(request, "ResolvedStudentTaskLanguage"),
                GetParameter(request, "ResolvedTargetLanguage"),
                request.Subject,
                request.ClassroomName,
                request.LearningObjective,
                GetParameter(request, "MaterialType"),
                GetParameter(request, "TextComprehensionTaskType")
            });

            return target.Contains("French", StringComparison.OrdinalIgnoreCase)
                   || target.Contains("Franz", StringComparison.OrdinalIgnoreCase)
                   || target.Contains("français", StringComparison.OrdinalIgnoreCase)
                   || target.Contains("franÃ§ais", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring matches over the instructions, the items text and MustHave, ignoring case.
        /// "translate", for example, also matches "translated".
        /// </summary>
        private static bool TeacherExplicitlyRequestedGermanOrEnglishTaskContent(AiTaskRequest request)
        {
            var teacherText = string.Join(" ", new[]
            {
                request.UserInstructions,
                request.ItemsText,
                request.MustHave
            });

            return teacherText.Contains("questions in German", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("answer options in German", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("questions in English", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("answer options in English", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("auf Deutsch", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("deutsche Fragen", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("German questions", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("English questions", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("translation", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("translate", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("übersetzung", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("Ã¼bersetzung", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("uebersetzung", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("mediation", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("sprachmittlung", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("bilingual", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("zweisprach", StringComparison.OrdinalIgnoreCase)
                   || teacherText.Contains("code-switch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any word containing "gap" in the joined context counts, as does the FillInTheGap task
        /// kind.
        /// </summary>
        private static bool IsFillInTheGapRequest(AiTaskRequest request)
        {
            var joinedUserContext = string.Join(" ", new[]
            {
                request.TaskKind.ToString(),
                request.UserInstructions,
                request.LearningObjective,
                request.ItemsText,
                GetParameter(request, "MaterialType"),
                GetParameter(request, "WizardId")
            });

            return request.TaskKind == AiTaskKind.FillInTheGap
                   || joinedUserContext.Contains("fill-in", StringComparison.OrdinalIgnoreCase)
                   || joinedUserContext.Contains("gap", StringComparison.OrdinalIgnoreCase)
                   || joinedUserContext.Contains("lÃ¼cke", StringComparison.OrdinalIgnoreCase)
                   || joinedUserContext.Contains("luecke", StringComparison.OrdinalIgnoreCase)
                   || joinedUserContext.Contains("cloze", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The reason code and message are always appended, so repeats are possible. The blocking
        /// list is deduplicated ignoring case, and Severity is only ever raised, never lowered.
        /// </summary>
        private static void Add(
            AiOutputQualityGuardrailResult result,
            string severity,
            string reasonCode,
            string message)
        {
            result.ReasonCodes.Add(reasonCode);
            result.Messages.Add(message);
            if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase) &&
                !result.BlockingReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
            {
                result.BlockingReasonCodes.Add(reasonCode);
            }
            if (SeverityRank(severity) > SeverityRank(result.Severity))
            {
                result.Severity = severity;
            }
        }

        /// <summary>
        /// Counts runs of letters and apostrophes, so "l'école" is one word and numbers count as
        /// none.
        /// </summary>
        private static int CountWords(string text)
            => Regex.Matches(text, @"[\p{L}']+").Count;

        /// <summary>
        /// Matching is case-sensitive, and any other value, including null, ranks 0.
        /// </summary>
        private static int SeverityRank(string? severity)
            => severity switch
            {
                "Error" => 2,
                "Warning" => 1,
                _ => 0
            };

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string when every value is blank
        /// or null.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank parameter values become null so that FirstNonEmpty skips them. Non-blank values
        /// are returned untrimmed.
        /// </summary>
        private static string? GetParameter(AiTaskRequest request, string key)
            => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value
                : null;

        /// <summary>
        /// An item marker followed by whitespace and text matches, for example "1. Il mange", "- b)
        /// ..." or "(c) ...".
        /// </summary>
        private static readonly Regex NumberedOrLetteredTaskLineRegex = new(
            @"^\s*(?:[-*]\s*)?(?:\d+[\.\)]|[A-Ha-h][\.\):]|[\(\[]?[A-Ha-h0-9]+[\)\]])\s+\S",
            RegexOptions.Compiled);

        /// <summary>
        /// Three or more underscores or dots (so an ellipsis counts), or empty brackets or
        /// parentheses.
        /// </summary>
        private static readonly Regex BlankRegex = new(
            @"_{3,}|\.{3,}|\[\s*\]|\(\s*\)",
            RegexOptions.Compiled);

        /// <summary>
        /// A letter, then 1 to 42 characters that are not colons, then a colon. The trailing group
        /// can match nothing, so "Réponse: il va" also matches.
        /// </summary>
        private static readonly Regex NoteFieldRegex = new(
            @"^\s*(?:[-*]\s*)?[\p{L}][^:\r\n]{1,42}:\s*(?:_{2,}|\.{2,}|\[\s*\]|\(\s*\)|\s*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Whole-word, case-insensitive counts are taken for each language. The French list
        /// includes very common short words such as "le", "est" and "je", so ordinary French
        /// sentences collect many hits.
        /// </summary>
        private static readonly Regex GermanSignalRegex = new(
            @"(?i)\b(wann|wo|was|welche|welcher|welches|warum|wer|mit wem|steht|nimmt|macht|unterricht|schueler|schüler|beantworten|beantworte|hören sie|hoeren sie|richtig|falsch|lösung|loesung|aufgabe|kreuze|ergänze|ergaenze|lücke|luecke)\b",
            RegexOptions.Compiled);

        private static readonly Regex EnglishSignalRegex = new(
            @"(?i)\b(what|when|where|who|which|why|answer|listen|choose|complete|true|false|because|question|statement|match|speaker|option|correct)\b",
            RegexOptions.Compiled);

        private static readonly Regex FrenchSignalRegex = new(
            @"(?i)\b(qui|que|quoi|quand|où|ou|pourquoi|comment|quel|quelle|vrai|faux|écoute|ecoute|choisis|complète|complete|associe|phrase|réponse|reponse|parce que|avec|dans|est|sont|prend|mange|dit|va|je|tu|il|elle|nous|vous|ils|elles|le|la|les|un|une|des)\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Trims the text, then cuts it so the result including "..." is exactly maxLength. A
        /// 1000-character text becomes 797 characters plus "...".
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            var clean = value.Trim();
            return clean.Length <= maxLength
                ? clean
                : clean[..Math.Max(0, maxLength - 3)] + "...";
        }
    }

    /// <summary>
    /// Unlike the fill-in-the-gap result, ReasonSummary does not remove duplicates and gives an
    /// empty string when there are no reasons.
    /// </summary>
    public sealed class GapFillPlanValidationResult
    {
        public bool IsValid { get; init; }

        public IReadOnlyList<GapFillPlanItem> ValidItems { get; init; } =
            Array.Empty<GapFillPlanItem>();

        public IReadOnlyList<string> Reasons { get; init; } =
            Array.Empty<string>();

        public string ReasonSummary =>
            string.Join(", ", Reasons);

        public string SuggestedRepairInstruction { get; init; } =
            string.Empty;
    }
}
