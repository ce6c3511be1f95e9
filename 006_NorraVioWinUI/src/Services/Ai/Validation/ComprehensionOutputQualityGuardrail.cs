/*
 * Checks an AI-generated reading or listening comprehension draft against the teacher's request
 * and reports what is wrong with it. Validate counts student items with a set of static regexes,
 * reads the requested task type as free text, and sends the draft through the format checks that
 * match that type. Every check writes into one shared AiOutputQualityGuardrailResult through Add,
 * which collects reason codes and only ever raises Severity. The repair helpers add a repair
 * instruction: RecommendRepairIfSourceAvailable keeps the first one written, while MarkPatchRepair
 * and several direct assignments replace it. IsValid is set last, from the highest severity that
 * was reached.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Holds no instance state. Every helper is static, and each Validate call builds and returns a
/// fresh result object.
/// </summary>
public sealed class ComprehensionOutputQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Matches a line that starts with a numeric item marker such as "1.", "2)", "(3)" or "[4]",
    /// followed by whitespace and then text. "1.5 km" does not match, because "5" follows the dot
    /// instead of whitespace. This is the main item counter, and SplitNumberedItems uses it as its
    /// split point.
    /// </summary>
    private static readonly Regex NumberedItemRegex = new(
        @"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a "?" or an interrogative or instruction word in English or German. The pattern has
    /// a word boundary only after each word, so a word that merely ends in one of them, such as
    /// "somehow", also matches.
    /// </summary>
    private static readonly Regex QuestionSignalRegex = new(
        @"(?i)(\?|who\b|what\b|when\b|where\b|why\b|how\b|which\b|explain\b|describe\b|compare\b|find\b|mark\b|answer\b|frage\b|fragen\b|beantworte\b|nenne\b|erkläre\b|erklaere\b)",
        RegexOptions.Compiled);

    /// <summary>
    /// Each match counts as one blank: a run of three or more underscores, three or more dots (so a
    /// plain "..." also counts), or an empty pair of square or round brackets.
    /// </summary>
    private static readonly Regex BlankRegex = new(
        @"_{3,}|\.{3,}|\[\s*\]|\(\s*\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Recognises worksheet header labels such as name, class or date followed by a colon.
    /// IsHeaderOnlyLabel and LooksLikeBlankTemplate use it to tell header lines apart from real
    /// fields.
    /// </summary>
    private static readonly Regex HeaderOnlyLabelRegex = new(
        @"(?i)\b(nom|name|classe|class|date|datum|prenom|prénom|vorname|nachname)\s*:",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches paired labels such as "true/false", "vrai ou faux" or "richtig / falsch". Besides
    /// detecting labels, LooksLikeQuestionItem uses it as a split point to isolate the statement in
    /// front of the label.
    /// </summary>
    private static readonly Regex TrueFalseLabelRegex = new(
        @"(?i)\b(?:true\s*(?:/|or)\s*false|vrai\s*(?:/|ou)\s*faux|richtig\s*(?:/|oder)\s*falsch|wahr\s*(?:/|oder)\s*falsch|correct\s*(?:/|or)\s*incorrect)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a single answer word. Because "correct" is in the list, ordinary prose that contains
    /// that word also counts as an answer.
    /// </summary>
    private static readonly Regex TrueFalseAnswerRegex = new(
        @"(?i)\b(?:true|false|vrai|faux|richtig|falsch|wahr|correct|incorrect)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Only the "false" words. It selects the solution entries whose correction text is then
    /// checked.
    /// </summary>
    private static readonly Regex FalseAnswerRegex = new(
        @"(?i)\b(?:faux|false|falsch)\b",
        RegexOptions.Compiled);

    private static readonly Regex CorrectionMarkerRegex = new(
        @"(?i)\b(?:correct|correction|en réalité|en realite|dans le texte|actually|in fact|richtig ist|korrekt ist|mais|but)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// German function words and common verbs. The language checks count their matches as German
    /// evidence and weigh the total against FrenchExerciseSignalRegex.
    /// </summary>
    private static readonly Regex GermanExerciseSignalRegex = new(
        @"(?i)\b(der|die|das|und|oder|nicht|kein|keine|ist|sind|geht|nimmt|fährt|faehrt|isst|macht|mit|zur|zum|im|am|um|weil|welche|welcher|welches|antwort)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// French function words, including the single letters "a" and "à". Their match count is the
    /// French side of the language comparisons.
    /// </summary>
    private static readonly Regex FrenchExerciseSignalRegex = new(
        @"(?i)\b(le|la|les|un|une|des|et|ou|ne|pas|est|sont|va|prend|mange|avec|au|à|a|qui|que|où|pourquoi|comment|quelle|réponse|reponse)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a word of two or more letters, a hyphen, an optional "t-", and a subject pronoun, as
    /// in "prend-il" or "va-t-elle". Each match counts as one inversion-style question form.
    /// </summary>
    private static readonly Regex FrenchInversionQuestionRegex = new(
        @"(?i)\b[\p{L}]{2,}-(?:t-)?(?:il|elle|on|ils|elles|tu|vous|nous)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// English function words and question words. Their count is added to the German count to give
    /// the foreign-language evidence.
    /// </summary>
    private static readonly Regex EnglishExerciseSignalRegex = new(
        @"(?i)\b(the|and|or|not|does|do|is|are|with|where|when|who|what|which|why|how|answer|option|goes|takes|eats|says)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// A line starting with a letter from A to H followed by ".", ")", "," or ":", or a bracketed
    /// letter, then whitespace and text. CountStudentQuestions falls back to this when no numbered
    /// items exist.
    /// </summary>
    private static readonly Regex LetteredItemRegex = new(
        @"(?m)^\s*(?:[A-Ha-h][\.\),:]|[\(\[]?[A-Ha-h][\)\]])\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Like LetteredItemRegex, but only letters A to F are accepted, and a "-" or "*" bullet may
    /// come first. It recognises multiple-choice option lines.
    /// </summary>
    private static readonly Regex OptionLineRegex = new(
        @"(?m)^\s*(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|[\(\[]?[A-Fa-f][\)\]])\s+\S",
        RegexOptions.Compiled);

    /// <summary>
    /// Either a speaker word in one of the three languages, or two words of three or more
    /// characters joined by a slash. A match counts as evidence of speaker labels or a speaker
    /// mapping.
    /// </summary>
    private static readonly Regex SpeakerNameListRegex = new(
        @"(?i)\b(?:speakers?|personnes?|sprecher|personnages?)\b|(?:\b[A-Z][\p{L}'-]{2,}\b\s*/\s*\b[A-Z][\p{L}'-]{2,}\b)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches speaker choices such as "Speaker 2", "S1", "Person B" or a role word, or two words
    /// joined by a slash. ValidateSpeakerMatchingFormat takes a match as a visible speaker label.
    /// </summary>
    private static readonly Regex SpeakerChoiceRegex = new(
        @"(?i)\b(?:speaker\s*(?:\d+|[A-H])|s\d+|person\s*[A-H]|personne\s*[A-H]|sprecher\s*[A-H]|interviewer|student|teacher)\b|(?:\b[A-Z][\p{L}'-]{1,}\b\s*/\s*\b[A-Z][\p{L}'-]{1,}\b)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a "qui dit" item, with an optional item number and quote mark, followed by at least
    /// three more characters.
    /// </summary>
    private static readonly Regex QuiDitItemRegex = new(
        @"(?im)^\s*(?:(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*)?qui\s+dit\s*:?\s*[""«']?.{3,}",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches an item with an optional number followed either by quoted text of three or more
    /// characters or by "qui dit". CountSpeakerMatchingItems uses the larger of this count and the
    /// QuiDitItemRegex count.
    /// </summary>
    private static readonly Regex QuotedUtteranceItemRegex = new(
        @"(?im)^\s*(?:(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*)?(?:[""«].{3,}[""»]|qui\s+dit)",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a line that holds only an item number and one speaker label, such as "1: Speaker 2"
    /// or "3) B". OutputHasSpeakerMappings needs at least two such lines.
    /// </summary>
    private static readonly Regex SpeakerMappingLineRegex = new(
        @"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]]|\d+)\s*:?\s*(?:[A-Z][\p{L}'-]{1,}|Speaker\s*\d+|S\d+|Person\s*[A-Z]|[A-Z])\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a pipe-table row: at least four characters of text, a "|", then one final cell. The
    /// trailing \S+ alternative lets any single-token last cell qualify, not only a blank or a
    /// speaker word.
    /// </summary>
    private static readonly Regex SpeakerTableLineRegex = new(
        @"(?m)^\s*\S.{3,}\|\s*(?:_{2,}|\.{2,}|speaker|personne|sprecher|\S+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a bullet, lettered or numbered line whose text after the marker runs to six or more
    /// characters. CountSequencingEventLines additionally rejects lines containing "?".
    /// </summary>
    private static readonly Regex SequencingEventLineRegex = new(
        @"(?m)^\s*(?:[-*]\s+|[A-Ha-h][\.\),:]\s+|[\(\[]?[A-Ha-h][\)\]]\s+|\d+[\.\)]\s+)\S.{5,}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches an order keyword, an optional colon, and a chain of at least two letters or numbers
    /// joined by ",", "&gt;" or "-". For example, "Solution: B, D, A, C" matches.
    /// </summary>
    private static readonly Regex SolutionOrderRegex = new(
        @"(?i)\b(?:order|ordre|reihenfolge|solution|answer|correct)\b\s*:?\s*(?:[A-H](?:\s*[,>-]\s*[A-H]){1,}|\d+(?:\s*[,>-]\s*\d+){1,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a line made up only of three or more letters or numbers with separators, and an
    /// optional final period. "B - A - C" matches; "1, 2" does not, because it has only two
    /// elements.
    /// </summary>
    private static readonly Regex BareSolutionOrderRegex = new(
        @"(?im)^\s*(?:[A-H](?:\s*[,>\-]\s*[A-H]){2,}|\d+(?:\s*[,>\-]\s*\d+){2,})\s*\.?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a field line: a short label of 2 to 43 letters (or a lettered label), a colon, and
    /// then nothing, a blank, or a single token. "Heure : ____" and "Transport : bus" match.
    /// "Transport : le bus" does not, because its value has two tokens; CountNoteTakingFieldsInLine
    /// then falls back to its plain colon rule.
    /// </summary>
    private static readonly Regex NoteTakingFieldRegex = new(
        @"(?im)^\s*(?:[-*]\s*)?(?:[\p{L}][\p{L}\s'/-]{1,42}|[A-Ha-h][\.\)]\s*[\p{L}][^:\r\n]{1,42})\s*:\s*(?:_{2,}|\.{2,}|\[\s*\]|\(\s*\)|\S+)?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a numbered sentence with at least four colon-free characters before a run of two or
    /// more underscores. CountNoteTakingFieldsInLine uses it to keep numbered gap sentences out of
    /// the field count.
    /// </summary>
    private static readonly Regex NoteTakingClozeSentenceRegex = new(
        @"(?m)^\s*\d+[\.\)]\s+[^:\r\n]{4,}_{2,}[^:\r\n]*[\.!?]?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches section headings for global or detail comprehension. LooksLikeMixedListeningItemLine
    /// uses it so that headings are not counted as items.
    /// </summary>
    private static readonly Regex MixedSectionHeadingRegex = new(
        @"(?i)\b(?:compr[eé]hension\s+globale|global(?:e)?\s+(?:understanding|comprehension)|globales\s+verstehen|d[eé]tails?|details?|detailverstehen)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Any of these marks a line as task-like: a "?", a true/false label pair, an instruction verb
    /// such as "choisis" or "complete", or two or more underscores.
    /// </summary>
    private static readonly Regex MixedListeningTaskSignalRegex = new(
        @"(?i)(\?|vrai\s*/\s*faux|vrai\s+ou\s+faux|true\s*/\s*false|richtig\s*/\s*falsch|\bchoisis\b|\bchoisissez\b|\bcompl[eè]te\b|\bcomplete\b|\bassocie\b|\br[eé]ponds\b|\brepondez\b|_{2,})",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches an ordering instruction whose order word comes within 40 characters, the fixed
    /// phrases "ordre correct", "correct order" or "reihenfolge:", or a chain of three letters such
    /// as "B, A, C". It is used only to spot note-taking output that was written as a sequencing
    /// task.
    /// </summary>
    private static readonly Regex SequencingMarkerRegex = new(
        @"(?i)\b(?:mets|mettre|remets|remettre|put|ordne|ordnet)\b.{0,40}\b(?:ordre|order|reihenfolge)\b|\bordre\s+correct\b|\bcorrect\s+order\b|\breihenfolge\s*:|\b[A-H]\s*[,>-]\s*[A-H]\s*[,>-]\s*[A-H]\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Phrases that, when found in the teacher's input, switch on the RequestedStructureMissing
    /// check. The list holds only English and German phrases.
    /// </summary>
    private static readonly string[] RequestedSectionFragments =
    [
        "global comprehension",
        "detail comprehension",
        "detailed comprehension",
        "language focus",
        "globales verstehen",
        "detailverstehen",
        "sprachfokus"
    ];

    /// <summary>
    /// Claims any material type that contains one of these substrings, ignoring case. taskKind is
    /// never read.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind)
    {
        return materialType.Contains("comprehension", StringComparison.OrdinalIgnoreCase) ||
               materialType.Contains("TextComprehension", StringComparison.OrdinalIgnoreCase) ||
               materialType.Contains("source text", StringComparison.OrdinalIgnoreCase) ||
               materialType.Contains("questions", StringComparison.OrdinalIgnoreCase) ||
               materialType.Contains("listening", StringComparison.OrdinalIgnoreCase) ||
               materialType.Contains("reading", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs in a fixed order: it derives counts and task flags, picks at most one structural error
    /// for the student page, checks where questions were placed, runs the format checks for the
    /// task type, checks the solution and the source, and finally computes IsValid. The order
    /// matters: RecommendRepairIfSourceAvailable keeps the first instruction written, whereas the
    /// direct assignments and MarkPatchRepair replace it, so moving a check can change which repair
    /// text wins.
    /// </summary>
    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        // Null parts become empty strings, and trimming makes a whitespace-only page empty, so the
        // later IsNullOrWhiteSpace tests catch both cases.
        var studentPage = draft.StudentPage?.Trim() ?? string.Empty;
        var solution = draft.Solution?.Trim() ?? string.Empty;
        // outputParts decides whether a solution is expected at all, and it selects the "keep
        // solution empty" wording in every repair text.
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // Joins the non-blank teacher notes and didactic remarks. The joined text is used only to
        // detect teacher notes standing in for an empty student page.
        var teacherSideText = string.Join(
            Environment.NewLine,
            new[] { draft.TeacherNotes, draft.DidacticRemarks }.Where(static value => !string.IsNullOrWhiteSpace(value)));
        // The result starts valid with severity Info. Add can only raise the severity, and IsValid
        // is recomputed at the end.
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = outputParts.RequiredPartsSummary,
            GuardrailOptionalParts = outputParts.OptionalPartsSummary,
            ValidatorsRun = ["Comprehension"]
        };

        // The task type is free text, and every flag below is a substring test on it, so more than
        // one flag can be true. For example, a type containing "matching table" sets both the
        // speaker-matching and the note-taking flag.
        var requestedTaskType = GetParameter(request, "TextComprehensionTaskType") ?? string.Empty;
        var sequencingTask = IsSequencingTaskType(requestedTaskType);
        var noteTakingTableTask = IsNoteTakingTableTaskType(requestedTaskType);
        var speakerMatchingTask = IsSpeakerMatchingTaskType(requestedTaskType);
        // The mixed flag needs both a listening request and a "mixed" type. In every other case
        // the mixed counts stay at zero.
        var mixedListeningTask = IsListeningComprehensionRequest(request) && IsMixedListeningTaskType(requestedTaskType);
        var mixedListeningInfo = mixedListeningTask
            ? AnalyzeMixedListeningStudentPage(studentPage)
            : new MixedListeningItemInfo(0, 0, 0, false, false);
        // The generic count comes first. Each task-specific counter can only raise it, because
        // Math.Max never lowers a value. The else-if order puts sequencing first, then
        // note-taking, speaker matching and mixed, so only the first matching flag contributes.
        var studentQuestionCount = CountStudentQuestions(studentPage);
        if (sequencingTask)
        {
            studentQuestionCount = Math.Max(studentQuestionCount, CountSequencingEventLines(studentPage));
        }
        else if (noteTakingTableTask)
        {
            studentQuestionCount = Math.Max(studentQuestionCount, CountNoteTakingFields(studentPage));
        }
        else if (speakerMatchingTask)
        {
            studentQuestionCount = Math.Max(studentQuestionCount, CountSpeakerMatchingItems(studentPage));
        }
        else if (mixedListeningTask)
        {
            studentQuestionCount = Math.Max(studentQuestionCount, mixedListeningInfo.ItemCount);
        }

        result.DetectedStudentItemCount = studentQuestionCount;
        // The mixed-listening counts are stored even when they are all zero, so the result always
        // carries them.
        result.MixedListeningItemCount = mixedListeningInfo.ItemCount;
        result.MixedListeningGlobalItemCount = mixedListeningInfo.GlobalItemCount;
        result.MixedListeningDetailItemCount = mixedListeningInfo.DetailItemCount;
        // Counts every blank match on the whole page, not blank lines.
        // LooksLikeWrongFillInTheGapFormat later compares this number with the item count.
        result.DetectedBlankCount = BlankRegex.Matches(studentPage).Count;
        // The number of question-answer pairs the shared extractor finds in the solution. A
        // non-zero value combined with no student items means the questions ended up in the
        // solution.
        var solutionQuestionPairCount = TextComprehensionFieldRepair.ExtractQuestionAnswerPairs(solution).Count;
        // GetIntParameter returns null when the key is missing or not an integer. Null behaves
        // differently from 0: only an explicit 0 triggers MissingSourceText, and the repair
        // helpers' "is <= 0" test lets null through, so repairs are still recommended when the
        // parameter is absent.
        var usableSourceContextCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount");
        var primarySourceExcerptLength = GetIntParameter(request, "TextComprehensionPrimarySourceExcerptLength");
        // With zero detected items, a page of 28 words or fewer counts as instruction-only. The
        // reason detail is recorded only for diagnostics.
        var instructionOnly = LooksLikeInstructionOnly(studentPage, studentQuestionCount);
        if (instructionOnly)
        {
            result.StudentPageOnlyInstructionReasonDetail =
                BuildStudentPageOnlyInstructionReason(studentPage, studentQuestionCount, requestedTaskType, mixedListeningInfo);
        }
        // LooksLikeBlankTemplate also requires zero detected items, so any detected item rules out
        // both this flag and the instruction-only flag.
        var blankTemplateOnly = LooksLikeBlankTemplate(studentPage, studentQuestionCount);
        var trueFalseTask = IsTrueFalseTaskType(requestedTaskType);
        var listeningTask = IsListeningComprehensionRequest(request);
        // The numbered items are split once here and reused by the True/False check.
        var numberedItems = SplitNumberedItems(studentPage);
        var fullSentenceSolutionCheckNeeded = ShouldCheckFullSentenceAnswers(request, requestedTaskType);
        var guardrailRequirements = MaterialGenerationRequirementsResolver.Resolve(request);

        // This chain adds at most one structural error, in the priority order empty, blank
        // template, instruction-only, no items. A short page with zero items that is only "Nom :
        // ____ Classe : ____" is both a blank template and instruction-only, but it gets only the
        // blank-template code because that branch comes first.
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            // An empty page gets a note-taking code, a missing-questions code, or a plain
            // missing-page code, depending on the task flag and on whether the resolved
            // requirements demand student tasks.
            var missingStudentPageCode = noteTakingTableTask
                ? "NoteTakingTableMissingFields"
                : guardrailRequirements.RequiresStudentTasks
                    ? "MissingStudentQuestions"
                    : "MissingStudentPage";
            Add(
                result,
                "Error",
                missingStudentPageCode,
                sequencingTask
                    ? "sequencing task appears incomplete."
                    : noteTakingTableTask
                        ? "note-taking table appears incomplete."
                        : guardrailRequirements.RequiresStudentTasks
                            ? "student task appears incomplete."
                            : "student reading text is missing.");
            // Note-taking tasks get the table-specific repair text. All other tasks get the
            // generic student-page repair, which restates the requested parts and item count.
            if (noteTakingTableTask)
            {
                RecommendNoteTakingRepair(result, request, outputParts);
            }
            else
            {
                RecommendStudentPageRepair(result, request, outputParts, "studentPage is empty and contains no student tasks.");
            }
        }
        else if (blankTemplateOnly)
        {
            Add(
                result,
                "Error",
                noteTakingTableTask ? "NoteTakingTableBlankTemplateOnly" : "StudentPageBlankTemplate",
                noteTakingTableTask
                    ? "note-taking table contains only a blank name/header template and no completion fields."
                    : "studentPage contains only a blank name/header template and no student tasks.");
            if (noteTakingTableTask)
            {
                RecommendNoteTakingRepair(result, request, outputParts);
            }
            else
            {
                RecommendStudentPageRepair(result, request, outputParts, "studentPage contains only a blank name/header template and no student tasks.");
            }
        }
        else if (instructionOnly)
        {
            Add(
                result,
                "Error",
                noteTakingTableTask ? "NoteTakingTableMissingFields" : "StudentPageOnlyInstruction",
                noteTakingTableTask
                    ? "note-taking table contains only a heading or instruction and no completion fields."
                    : "student page contains only a heading or instruction.");
            if (noteTakingTableTask)
            {
                RecommendNoteTakingRepair(result, request, outputParts);
            }
            else
            {
                RecommendStudentPageRepair(result, request, outputParts, "studentPage only contains a header/name line or generic instruction and no student tasks.");
            }
        }
        else if (guardrailRequirements.RequiresStudentTasks && studentQuestionCount == 0 && !sequencingTask && !noteTakingTableTask)
        {
            // Sequencing and note-taking are left out of this branch because their own validators
            // report missing events or fields under their own codes.
            Add(
                result,
                "Error",
                "MissingStudentQuestions",
                "student page does not contain detectable student-facing questions or tasks.");
            RecommendStudentPageRepair(result, request, outputParts, "studentPage does not contain detectable student-facing questions or tasks.");
        }

        // Fires only when the page has no items but the solution has question-answer pairs. It
        // adds two error codes and sets a full-output repair directly, without the source check,
        // so the instruction applies even when no source is available and it replaces any earlier
        // instruction.
        if (studentQuestionCount == 0 && solutionQuestionPairCount > 0 && !noteTakingTableTask)
        {
            Add(result, "Error", "QuestionsOnlyInSolution", "questions appear only in the solution section.");
            Add(result, "Error", "SolutionContainsQuestionsAndAnswers", "solution section appears to contain full question-and-answer pairs.");
            result.RepairRecommended = true;
            result.RepairMode = "FullOutputRepair";
            result.RepairPromptIncludedOutputOptions = true;
            result.SuggestedRepairInstruction =
                outputParts.IncludeSolutions
                    ? "The previous JSON is invalid because studentPage does not contain the numbered comprehension questions. Move the existing questions into studentPage and keep only the corresponding answers in solution. Return valid JSON only using the same schema."
                    : "The previous JSON is invalid because studentPage does not contain the numbered comprehension questions. Move the existing questions into studentPage and keep solution empty because solutions were not requested. Return valid JSON only using the same schema.";
        }
        else if (solutionQuestionPairCount > 0 && solution.Contains("?", StringComparison.Ordinal))
        {
            // When the student page does have items, question-answer pairs in a solution that
            // contains "?" only produce a warning.
            Add(result, "Warning", "SolutionContainsQuestionsAndAnswers", "solution section appears to include questions as well as answers.");
        }

        // Note-taking tables are exempt because their blanks are the expected format.
        if (!noteTakingTableTask && LooksLikeWrongFillInTheGapFormat(studentPage, studentQuestionCount, result.DetectedBlankCount))
        {
            Add(result, "Error", "WrongTaskFormatFillInTheGap", "Text Comprehension output appears to use fill-in-the-gap blanks instead of comprehension questions/tasks.");
            // The error is recorded whatever the task type is. Only the repair recommendation is
            // skipped when the type names cloze or gap-fill.
            if (!IsGapFillTaskType(requestedTaskType))
            {
                RecommendRepairIfSourceAvailable(
                    result,
                    request,
                    "The previous JSON created gap-fill blanks, but the requested Text Comprehension task was not cloze/gap-fill. Rewrite as numbered comprehension questions/statements according to the selected task type. Return valid JSON only.");
            }
        }

        // The format checks are mutually exclusive and the first match wins. A type naming both
        // true/false and multiple choice is checked only as True/False.
        if (trueFalseTask)
        {
            ValidateTrueFalseFormat(result, request, outputParts, studentPage, solution, numberedItems);
        }
        else if (requestedTaskType.Contains("multiple choice", StringComparison.OrdinalIgnoreCase))
        {
            ValidateMultipleChoiceFormat(result, request, outputParts, studentPage);
            // The French-language check for multiple choice runs right after the option check and
            // has its own early exits.
            ValidateFrenchMultipleChoiceLanguage(result, request, studentPage);
        }
        else if (noteTakingTableTask)
        {
            ValidateNoteTakingTableFormat(result, request, outputParts, studentPage, solution);
        }

        if (listeningTask)
        {
            // Only listening requests get the transcript, language, separation, speaker and
            // sequencing checks, and the subtype shape check.
            ValidateListeningComprehensionOutput(result, request, outputParts, studentPage, solution, requestedTaskType);
            ValidateListeningSubtypeShape(result, request, studentPage, requestedTaskType);
        }

        // Both of these always run; each returns early when its preconditions do not hold.
        ValidateBeginnerFrenchQuestionForms(result, request, studentPage, trueFalseTask);
        ValidateQuestionStyleConstraints(result, request, studentPage, requestedTaskType);

        // This adds to the missing-page error that was already recorded when teacher notes exist
        // but the student page is empty.
        if (string.IsNullOrWhiteSpace(studentPage) && !string.IsNullOrWhiteSpace(teacherSideText))
        {
            Add(result, "Error", "TeacherNotesOnlyOutput", "teacher notes appear to replace the student task.");
        }

        // Solution checks run only when solutions were requested. An unrecognised answer key is
        // only a warning, unless a note-taking solution shows at least two fields.
        if (outputParts.IncludeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution))
            {
                Add(result, "Warning", "MissingSolution", "solution section is missing.");
            }
            else if (!LooksLikeAnswerKey(solution) &&
                     !(noteTakingTableTask && CountNoteTakingFields(solution) >= 2))
            {
                Add(result, "Warning", "MissingExpectedAnswers", "solution section does not appear to contain expected answers.");
            }
            else
            {
                // At least 1 once an answer key is recognised. This runs after the format checks,
                // so it replaces any solution count that ValidateTrueFalseFormat stored.
                result.DetectedSolutionItemCount = Math.Max(NumberedItemRegex.Matches(solution).Count, 1);
            }

            if (fullSentenceSolutionCheckNeeded)
            {
                ValidateFullSentenceSolutions(result, request, solution);
            }
        }
        else if (string.IsNullOrWhiteSpace(solution))
        {
            // When solutions were not requested and none came back, a suppression is recorded
            // instead of a warning. A non-empty solution in that case produces nothing here.
            SuppressMissingSolution(result);
        }

        // Only an explicit 0 counts as "no source"; a missing parameter skips both warnings. An
        // excerpt of 1 to 159 characters produces the short-source warning.
        if (usableSourceContextCount is 0)
        {
            Add(
                result,
                "Warning",
                "MissingSourceText",
                listeningTask
                    ? "No usable transcript/listening script was available. Add or select a transcript or listening text first."
                    : "No usable source text was available. Add or select a text source first.");
        }
        else if (primarySourceExcerptLength is > 0 and < 160)
        {
            Add(
                result,
                "Warning",
                "SourceTooShort",
                listeningTask
                    ? "transcript/listening script appears too short for robust listening-comprehension tasks."
                    : "source text appears too short for robust comprehension tasks.");
        }

        // The tolerance is max(2, requested/2) using integer division. With 10 requested, the
        // tolerance is 5, so 4 or fewer items, or 16 or more, produce the warning. With 3
        // requested, the tolerance is 2, so only 6 or more items warn. A page with zero items
        // never gets this warning.
        if (request.RequestedItemCount > 0 &&
            studentQuestionCount > 0 &&
            Math.Abs(studentQuestionCount - request.RequestedItemCount) > Math.Max(2, request.RequestedItemCount / 2))
        {
            Add(result, "Warning", "RequestedItemCountMismatch", "student task count is far from the requested item count.");
        }

        // This runs only if the teacher's text named sections such as global, detail and language
        // focus. The page must then mention all three groups.
        if (RequestedStructuredParts(request) && !StudentPageContainsRequestedStructure(studentPage))
        {
            Add(result, "Warning", "RequestedStructureMissing", "requested comprehension structure is not clearly visible in the student page.");
        }

        // Validity depends only on the final severity, so any single Error anywhere makes the
        // draft invalid, and warnings never do.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Returns early when the student page has no numbered items, so unnumbered True/False output
    /// skips every check here, including the label check and the answer-key check. Otherwise it
    /// replaces the student item count with the number of numbered items.
    /// </summary>
    private static void ValidateTrueFalseFormat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution,
        IReadOnlyList<string> numberedItems)
    {
        if (numberedItems.Count == 0)
        {
            return;
        }

        result.DetectedStudentItemCount = numberedItems.Count;
        // The error needs at least one question-like item, and either all items question-like or
        // more than a quarter of them (integer division). With 8 items, 3 question-like items
        // trigger it and 2 do not. With 3 items, a single question-like item is enough, because
        // 3/4 is 0.
        var questionLikeItemCount = numberedItems.Count(LooksLikeQuestionItem);
        if (questionLikeItemCount > 0 &&
            (questionLikeItemCount == numberedItems.Count || questionLikeItemCount > numberedItems.Count / 4))
        {
            Add(result, "Error", "WrongTaskFormatQuestionsInsteadOfTrueFalse", "selected True/False task produced ordinary questions instead of declarative statements.");
            RecommendRepairIfSourceAvailable(result, request, BuildTrueFalseRepairInstruction(outputParts));
        }

        // Answers are counted only when solutions were requested. Without solutions, the labels
        // have to appear in the student page itself.
        var detectedAnswerCount = outputParts.IncludeSolutions
            ? CountTrueFalseAnswers(solution)
            : 0;
        var hasLabels = TrueFalseLabelRegex.IsMatch(studentPage) || detectedAnswerCount > 0;
        if (!hasLabels)
        {
            Add(result, "Error", "MissingTrueFalseLabels", "True/False output does not show clear True/False, Vrai/Faux, Richtig/Falsch, or equivalent labels in studentPage or solution.");
            RecommendRepairIfSourceAvailable(result, request, BuildTrueFalseRepairInstruction(outputParts));
        }

        if (!outputParts.IncludeSolutions)
        {
            return;
        }

        result.DetectedSolutionItemCount = detectedAnswerCount;

        // With no answers found, this warns. Otherwise the tolerance is max(1, requested/3): with
        // 6 requested, 4 to 8 answers pass, and 3 or 9 produce a warning.
        if (detectedAnswerCount == 0)
        {
            Add(result, "Warning", "MissingExpectedAnswers", "solution does not contain detectable true/false answers.");
        }
        else if (request.RequestedItemCount > 0 &&
                 Math.Abs(detectedAnswerCount - request.RequestedItemCount) > Math.Max(1, request.RequestedItemCount / 3))
        {
            Add(result, "Warning", "SolutionCountMismatch", "solution true/false answer key does not appear to match the requested item count.");
        }

        // Correction quality is checked only when solutions were requested, because the method
        // returned earlier otherwise.
        ValidateFalseAnswerCorrections(result, request, solution);
    }

    /// <summary>
    /// Reports a source warning passed in by the caller, checks whether the transcript was dumped
    /// into the page, checks the task language and where the task was placed, and then runs the
    /// speaker-matching and sequencing checks when the task type asks for them.
    /// </summary>
    private static void ValidateListeningComprehensionOutput(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution,
        string requestedTaskType)
    {
        // The parameter text becomes the warning message verbatim.
        var sourceWarning = GetParameter(request, "TextComprehensionSourceWarning");
        if (!string.IsNullOrWhiteSpace(sourceWarning))
        {
            Add(result, "Warning", "SourceNotClearlyTranscript", sourceWarning);
        }

        // A dumped transcript is only a warning, but it still recommends a repair when a source is
        // available.
        if (LooksLikeTranscriptDump(studentPage))
        {
            Add(result, "Warning", "TranscriptAppearsInStudentPage", "Transcript appears in student version; this may defeat listening comprehension.");
            RecommendRepairIfSourceAvailable(
                result,
                request,
                "The previous JSON appears to dump the transcript in studentPage. Rewrite studentPage as listening tasks only, without the full transcript, unless the teacher explicitly requested a printed transcript. Keep output options unchanged and return valid JSON only.");
        }

        ValidateListeningExerciseLanguage(result, request, studentPage);
        ValidateListeningTaskSeparation(result, request, outputParts, studentPage, solution, requestedTaskType);
        if (IsSpeakerMatchingTaskType(requestedTaskType))
        {
            // The pre-pass flags count as true only when the parameter text equals "True",
            // ignoring case; any other value, or a missing one, is false.
            var prepassEnabled = string.Equals(GetParameter(request, "SpeakerPrepassEnabled"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
            var prepassCanBuild = string.Equals(GetParameter(request, "SpeakerPrepassCanCreateWhoSaysWhat"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
            var prepassMode = GetParameter(request, "SpeakerPrepassMode") ?? string.Empty;
            // The suggested labels come first and the detected speakers second, so the second is
            // used only when the first is missing or blank.
            var prepassLabels = GetParameter(request, "SpeakerPrepassSuggestedSpeakerLabels")
                ?? GetParameter(request, "SpeakerPrepassDetectedSpeakers")
                ?? string.Empty;
            // Speaker cues count as present when the pre-pass can build the task, or when the
            // source parameter says so.
            var sourceHasSpeakerCues = prepassCanBuild ||
                                       string.Equals(
                                           GetParameter(request, "TextComprehensionPrimarySourceHasSpeakerCues"),
                                           bool.TrueString,
                                           StringComparison.OrdinalIgnoreCase);
            var primarySourceExcerptLength = GetIntParameter(request, "TextComprehensionPrimarySourceExcerptLength") ?? 0;
            // The detector metrics are computed once, stored on the result, and passed to
            // ValidateSpeakerMatchingFormat so that it does not analyse the page again.
            var whoSaysWhatMetrics = WhoSaysWhatShapeDetector.Analyze(studentPage, solution, outputParts.IncludeSolutions);
            var candidateCount = GetIntParameter(request, "WhoSaysWhatCandidateCount") ?? 0;
            // Requires both valid student items and solution mappings from the detector, whether
            // or not solutions were requested.
            var acceptedAsValidWhoSaysWhat = whoSaysWhatMetrics.HasValidStudentItems &&
                                             whoSaysWhatMetrics.HasSolutionMappings;
            ApplyWhoSaysWhatMetrics(
                result,
                request,
                outputParts,
                whoSaysWhatMetrics,
                candidateCount,
                prepassCanBuild);
            result.SpeakerCueSourceTextAvailable = primarySourceExcerptLength > 0;
            // Without source cues, the outcome is downgraded to a warning when the output itself
            // looks usable: the detector accepted it, the page reads like a dialogue, or the
            // solution has two or more mapping lines. Otherwise it is an error. Every field set
            // below is derived from that one severity so that they stay consistent.
            if (!sourceHasSpeakerCues)
            {
                var optionalSeverity = acceptedAsValidWhoSaysWhat ||
                                       LooksLikeDialogue(studentPage) ||
                                       OutputHasSpeakerMappings(solution)
                    ? "Warning"
                    : "Error";
                result.SpeakerMatchingNoSpeakerCuesSeverity = optionalSeverity;
                result.SpeakerCueFlexModeUsed = string.Equals(optionalSeverity, "Warning", StringComparison.OrdinalIgnoreCase)
                    ? "WeakOrGenericSpeakerCuesAccepted"
                    : "NoDistinguishableSpeakers";
                // In warning mode, the mode is "OutputOnly" when the detector accepted the shape,
                // and "AlternatingInferred" when only the dialogue or mapping heuristics did.
                result.SpeakerCueMode = string.Equals(optionalSeverity, "Warning", StringComparison.OrdinalIgnoreCase)
                    ? acceptedAsValidWhoSaysWhat ? "OutputOnly" : "AlternatingInferred"
                    : "None";
                result.SpeakerCueBlockReason = string.Equals(optionalSeverity, "Error", StringComparison.OrdinalIgnoreCase)
                    ? "WhoSaysWhatImpossibleNoDistinguishableSpeakers"
                    : string.Empty;
                Add(
                    result,
                    optionalSeverity,
                    string.Equals(optionalSeverity, "Warning", StringComparison.OrdinalIgnoreCase)
                        ? "SpeakerCuesWeakWarning"
                        : "WhoSaysWhatImpossibleNoDistinguishableSpeakers",
                    string.Equals(optionalSeverity, "Warning", StringComparison.OrdinalIgnoreCase)
                        ? "source speaker cues were not confidently detected, but the generated speaker-matching task and mapping appear internally usable."
                        : "speaker matching was requested but no distinguishable speakers or turns were available.");
                // A repair that switches to another format is suggested only in the error case.
                if (string.Equals(optionalSeverity, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    RecommendRepairIfSourceAvailable(
                        result,
                        request,
                        "Speaker matching was requested, but the source has no clear speaker cues. Choose another listening format supported by the transcript, such as True/False, multiple choice, or detail understanding. Return valid JSON only.");
                }
            }
            else
            {
                // With cues, there is no no-cue severity. The mode and labels come from the
                // pre-pass when it is enabled, and otherwise from a fixed mode and the
                // DetectedSpeakers parameter.
                result.SpeakerMatchingNoSpeakerCuesSeverity = "None";
                result.SpeakerCueMode = prepassEnabled ? prepassMode : "NamedOrGeneric";
                result.DetectedSpeakerLabels = prepassEnabled ? prepassLabels : GetParameter(request, "DetectedSpeakers") ?? string.Empty;
                // Labels inferred from alternating turns are still reported as weak cues, even
                // when the output was accepted.
                if (prepassEnabled && string.Equals(prepassMode, "AlternatingInferred", StringComparison.OrdinalIgnoreCase) && acceptedAsValidWhoSaysWhat)
                {
                    result.SpeakerMatchingNoSpeakerCuesSeverity = "Warning";
                    result.SpeakerCueFlexModeUsed = "AlternatingInferredSpeakerPrepassAccepted";
                    Add(
                        result,
                        "Warning",
                        "SpeakerCuesWeakWarning",
                        "speaker labels were inferred from alternating dialogue turns, but the generated speaker-matching task and mapping appear internally usable.");
                }
            }
            // The shape check runs in every speaker-matching case, including after the no-cue
            // error.
            ValidateSpeakerMatchingFormat(result, request, outputParts, studentPage, solution, whoSaysWhatMetrics);
        }
        // Sequencing format is checked only on this listening path; reading requests with a
        // sequencing type never reach it.
        if (IsSequencingTaskType(requestedTaskType))
        {
            ValidateSequencingFormat(result, request, outputParts, studentPage, solution);
        }
    }

    /// <summary>
    /// Passes when any line starts with an option marker such as "A.", "b)" or "C /", or when an
    /// option keyword such as "option" or "choix" appears anywhere. Otherwise it reports missing
    /// options.
    /// </summary>
    private static void ValidateMultipleChoiceFormat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return;
        }

        if (Regex.IsMatch(studentPage, @"(?im)^\s*(?:[A-D][\.\)]|[a-d][\.\)]|[A-D]\s*/|[a-d]\s*/)\s+\S") ||
            Regex.IsMatch(studentPage, @"(?i)\b(?:a\)|b\)|c\)|d\)|option|answer choices|choix|antwortmoglichkeiten|antwortmöglichkeiten)\b"))
        {
            return;
        }

        Add(result, "Error", "MissingMultipleChoiceOptions", "multiple-choice comprehension output does not show visible answer options.");
        RecommendRepairIfSourceAvailable(
            result,
            request,
            outputParts.IncludeSolutions
                ? "The previous JSON requested multiple choice but studentPage lacks visible answer options. Rewrite each item with a short stem and clear answer options, and keep solution as a matching answer key. Return valid JSON only."
                : "The previous JSON requested multiple choice but studentPage lacks visible answer options. Rewrite each item with a short stem and clear answer options, and keep solution empty because solutions were not requested. Return valid JSON only.");
    }

    /// <summary>
    /// Applies only to French-target requests where the teacher did not ask for German questions.
    /// It counts German plus English function words in the task lines against French ones.
    /// </summary>
    private static void ValidateListeningExerciseLanguage(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage) || !IsFrenchTarget(request) || TeacherRequestedClassroomLanguageQuestions(request))
        {
            return;
        }

        var taskLines = ExtractStudentTaskLines(studentPage);
        // Fewer than two task lines give too little evidence, so nothing is reported.
        if (taskLines.Count < 2)
        {
            return;
        }

        var combined = string.Join(Environment.NewLine, taskLines);
        var germanSignals = GermanExerciseSignalRegex.Matches(combined).Count;
        var englishSignals = EnglishExerciseSignalRegex.Matches(combined).Count;
        var frenchSignals = FrenchExerciseSignalRegex.Matches(combined).Count;
        var foreignSignals = germanSignals + englishSignals;
        // A report needs at least 5 foreign signals, and more than twice the French count. It
        // becomes an error at 8 or more foreign signals with at most 2 French. For example, 9
        // foreign and 2 French gives an error; 6 foreign and 2 French gives a warning.
        if (foreignSignals < 5 || foreignSignals <= frenchSignals * 2)
        {
            return;
        }

        var severity = foreignSignals >= 8 && frenchSignals <= 2
            ? "Error"
            : "Warning";
        Add(
            result,
            severity,
            "WrongExerciseLanguageForListeningTask",
            "listening task items/stems/options/statements appear mostly German or English for a French target/source task.");
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            RecommendRepairIfSourceAvailable(
                result,
                request,
                "Rewrite student task items, stems, options, and statements in simple French. Keep instructions according to the language policy. Return valid JSON only.");
        }
    }

    /// <summary>
    /// Reports an error only when the student page has fewer than two visible items but the
    /// solution has them. The repair is set directly, so it replaces any earlier instruction and
    /// does not depend on a source being available.
    /// </summary>
    private static void ValidateListeningTaskSeparation(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution,
        string requestedTaskType)
    {
        if (HasVisibleListeningTaskItems(studentPage))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(solution))
        {
            return;
        }

        var suspiciousSolutionItems = HasVisibleListeningTaskItems(solution);
        if (!suspiciousSolutionItems)
        {
            return;
        }

        Add(result, "Error", "ListeningTaskOnlyInSolution", "listening task appears only in the solution section.");
        result.RepairRecommended = true;
        result.RepairMode = "FullOutputRepair";
        result.RepairPromptIncludedOutputOptions = true;
        // Speaker-matching tasks get a wording that names the speaker choices and statements, and
        // the method returns before the generic text below.
        if (IsSpeakerMatchingTaskType(requestedTaskType))
        {
            result.SuggestedRepairInstruction =
                outputParts.IncludeSolutions
                    ? "The selected task type is Speaker Matching, but studentPage does not contain the matching items. Create the student-visible speaker matching task in studentPage: instruction, speaker choices, and numbered/lettered statements to match. Keep only the correct mapping in solution. Return valid JSON only."
                    : "The selected task type is Speaker Matching, but studentPage does not contain the matching items. Create the student-visible speaker matching task in studentPage: instruction, speaker choices, and numbered/lettered statements to match. Keep solution empty because solutions were not requested. Return valid JSON only.";
            return;
        }

        result.SuggestedRepairInstruction =
            outputParts.IncludeSolutions
                ? $"The previous JSON put the {requestedTaskType} task in solution instead of studentPage. Move or recreate the student-visible task items in studentPage and keep only the answer key in solution. Return valid JSON only."
                : $"The previous JSON put the {requestedTaskType} task in solution instead of studentPage. Move or recreate the student-visible task items in studentPage and keep solution empty because solutions were not requested. Return valid JSON only.";
    }

    /// <summary>
    /// Accepts the shape in one of three ways: the detector's own verdict, two or more non-question
    /// task lines or table rows together with a visible speaker label, or two or more "qui dit" or
    /// quote items together with a mapping. Only when all three fail is an error recorded.
    /// </summary>
    private static void ValidateSpeakerMatchingFormat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution,
        WhoSaysWhatShapeMetrics? knownMetrics = null)
    {
        // Reuses the metrics passed in from ValidateListeningComprehensionOutput, and analyses the
        // page only when none were supplied.
        var whoSaysWhatMetrics = knownMetrics ?? WhoSaysWhatShapeDetector.Analyze(studentPage, solution, outputParts.IncludeSolutions);
        // Lines that read as questions ("?" before any true/false label) are not counted as
        // statements to match.
        var taskLines = ExtractStudentTaskLines(studentPage).Where(line => !LooksLikeQuestionItem(line)).Count();
        var hasStudentItems = taskLines >= 2;
        var hasQuiDitItems = whoSaysWhatMetrics.QuiDitItemCount >= 2 || CountSpeakerMatchingItems(studentPage) >= 2;
        var hasTableItems = SpeakerTableLineRegex.Matches(studentPage).Count >= 2;
        var hasSpeakerLabel = SpeakerNameListRegex.IsMatch(studentPage) ||
                              SpeakerChoiceRegex.IsMatch(studentPage) ||
                              LooksLikeDialogue(studentPage);
        // Mapping evidence needs a non-empty solution with detector mappings, two numbered lines,
        // speaker words, or two mapping lines.
        var hasMapping = !string.IsNullOrWhiteSpace(solution) &&
                         (whoSaysWhatMetrics.SolutionMappingCount >= 1 ||
                          NumberedItemRegex.Matches(solution).Count >= 2 ||
                          SpeakerNameListRegex.IsMatch(solution) ||
                          OutputHasSpeakerMappings(solution));

        // The && binds tighter than ||, so the first clause is HasValidStudentItems together with
        // (mappings present or no solutions requested).
        if (whoSaysWhatMetrics.HasValidStudentItems && (whoSaysWhatMetrics.HasSolutionMappings || !outputParts.IncludeSolutions) ||
            ((hasStudentItems || hasTableItems) && hasSpeakerLabel) ||
            (hasQuiDitItems && (hasMapping || !outputParts.IncludeSolutions)))
        {
            result.WhoSaysWhatAcceptedAsValidShape = true;
            return;
        }

        Add(result, "Error", "SpeakerMatchingMissingStudentItems", "speaker matching studentPage does not include clear speakers and statements to match.");
        // The repair wording depends on whether a mapping already exists in the solution.
        RecommendRepairIfSourceAvailable(
            result,
            request,
            hasMapping
                ? "Create the speaker matching items in studentPage: include a short instruction, speaker choices, and numbered statements to match. Keep only the numbered speaker mapping in solution. Return valid JSON only."
                : "Rewrite as a speaker matching task in studentPage with speaker choices and numbered source-based statements to match. Put only the mapping in solution if solutions were requested. Return valid JSON only.");
    }

    /// <summary>
    /// Checks, in order, for questions used instead of events, too few events, an event count that
    /// differs from the request, a missing solution order, and an answer order that leaked into the
    /// student page.
    /// </summary>
    private static void ValidateSequencingFormat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        var taskLines = ExtractStudentTaskLines(studentPage);
        var questionLines = taskLines.Count(line => line.Contains("?", StringComparison.Ordinal));
        // Triggers when lines with "?" reach max(2, half the task lines). With 6 task lines, 3
        // questions trigger it; with 3 task lines, 2 are needed.
        if (taskLines.Count > 0 && questionLines >= Math.Max(2, taskLines.Count / 2))
        {
            Add(result, "Error", "SequencingQuestionsInsteadOfEvents", "sequencing task contains ordinary questions instead of orderable events/actions.");
            RecommendSequencingRepair(result, request);
        }

        var eventLineCount = CountSequencingEventLines(studentPage);
        result.SequencingRequestedEventCount = request.RequestedItemCount;
        result.SequencingDetectedEventCount = eventLineCount;
        // Fewer than three event lines cannot form a meaningful order, so this is an error.
        if (eventLineCount < 3)
        {
            Add(result, "Error", "SequencingMissingEvents", "sequencing task does not contain enough orderable event/action statements.");
            RecommendSequencingRepair(result, request);
        }

        // The mismatch is always reported as a warning. The two flags record whether the caller's
        // source warning text mentions "source".
        if (request.RequestedItemCount > 0 && eventLineCount > 0 && eventLineCount != request.RequestedItemCount)
        {
            var insufficientSource = (GetParameter(request, "TextComprehensionSourceWarning") ?? string.Empty)
                .Contains("source", StringComparison.OrdinalIgnoreCase);
            result.SourceInsufficientForRequestedEventsWarning = insufficientSource;
            result.SequencingEventCountToleranceApplied = insufficientSource;
            Add(
                result,
                insufficientSource ? "Warning" : "Warning",
                "SequencingEventCountMismatch",
                $"sequencing requested {request.RequestedItemCount} events but detected {eventLineCount}.");
        }

        // Any order line, a bare order chain, or two or more lettered lines count as a solution
        // order.
        if (outputParts.IncludeSolutions && !LooksLikeSequencingSolution(solution))
        {
            Add(result, "Warning", "SequencingMissingSolutionOrder", "sequencing solution does not show a clear correct order.");
        }

        ValidateSequencingAnswerLeakage(result, request, studentPage, solution);
    }

    /// <summary>
    /// Reports a leak when the student page contains an order chain. It then compares that chain
    /// with the solution's order after NormalizeOrder, so "Solution: B, A, C" and "Ordre : B &gt; A
    /// &gt; C" both reduce to "BAC" and count as equal.
    /// </summary>
    private static void ValidateSequencingAnswerLeakage(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage,
        string solution)
    {
        var studentOrder = ExtractSequencingOrder(studentPage);
        if (string.IsNullOrWhiteSpace(studentOrder))
        {
            return;
        }

        Add(result, "Error", "SequencingAnswerLeakedInStudentPage", "sequencing studentPage reveals the correct order.");
        var sequencingOrder = ExtractSequencingOrder(solution);
        // A mismatch is reported only when the solution also has an order; an empty solution order
        // never counts as a conflict.
        var orderMismatch = !string.IsNullOrWhiteSpace(sequencingOrder) &&
                            !string.Equals(NormalizeOrder(studentOrder), NormalizeOrder(sequencingOrder), StringComparison.OrdinalIgnoreCase);
        if (orderMismatch)
        {
            Add(result, "Error", "SequencingSolutionOrderMismatch", "sequencing answer order in studentPage conflicts with solution order.");
        }

        MarkPatchRepair(
            result,
            orderMismatch
                ? "SequencingAnswerLeakedInStudentPage, SequencingSolutionOrderMismatch"
                : "SequencingAnswerLeakedInStudentPage",
            orderMismatch
                ? $"studentPage leaked order: {studentOrder}{Environment.NewLine}solution order: {sequencingOrder}"
                : $"studentPage leaked order: {studentOrder}",
            "The material is mostly valid. Remove any 'Ordre correct' / answer order from studentPage and keep the unordered event items unchanged. Ensure solution contains one answer order only. If the correct chronology cannot be verified from the source, add a warning: Sequencing order may need teacher review. Return the full JSON.");
    }

    /// <summary>
    /// The checks run in a fixed order, and each blocking case returns at once: a blank template,
    /// sequencing-shaped output, or fewer than two fields. Placeholders, field count and solution
    /// alignment are checked only after those pass.
    /// </summary>
    private static void ValidateNoteTakingTableFormat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        var studentFieldCount = CountNoteTakingFields(studentPage);
        var solutionFieldCount = CountNoteTakingFields(solution);
        var hasNoteTakingPlaceholders = BlankRegex.IsMatch(studentPage);
        var blankTemplateOnly = LooksLikeBlankTemplate(studentPage, studentFieldCount);
        result.DetectedNoteTakingFieldCount = studentFieldCount;
        result.DetectedNoteTakingSolutionFieldCount = solutionFieldCount;
        // Math.Max lets the field count raise the student item count but never lower it.
        result.DetectedStudentItemCount = Math.Max(result.DetectedStudentItemCount, studentFieldCount);

        if (blankTemplateOnly)
        {
            Add(result, "Error", "NoteTakingTableBlankTemplateOnly", "note-taking table contains only a blank header/template and no usable completion fields.");
            RecommendNoteTakingRepair(result, request, outputParts);
            return;
        }

        var sequencingMarkers = SequencingMarkerRegex.IsMatch(studentPage);
        var sequencingLikeCount = CountSequencingEventLines(studentPage);
        // Order markers, or three or more event lines, with fewer than three fields mean the
        // output was built as a sequencing task.
        if ((sequencingMarkers || sequencingLikeCount >= 3) && studentFieldCount < 3)
        {
            Add(result, "Error", "NoteTakingTableRoutedAsSequencing", "note-taking table request appears to have been generated as a sequencing/order task instead of information completion.");
            RecommendNoteTakingRepair(result, request, outputParts);
            return;
        }

        // With fewer than two student fields, the code depends on where the fields are: two or
        // more in the solution means the table ended up only in the solution.
        if (studentFieldCount < 2)
        {
            Add(
                result,
                "Error",
                solutionFieldCount >= 2 ? "NoteTakingTableOnlyInSolution" : "NoteTakingTableMissingFields",
                solutionFieldCount >= 2
                    ? "note-taking table task appears only in the solution section."
                    : "note-taking table does not contain enough student-visible completion fields.");
            RecommendNoteTakingRepair(result, request, outputParts);
            return;
        }

        // Fields without any blank pattern only produce a warning, because value-style fields such
        // as "Heure :" still count.
        if (!hasNoteTakingPlaceholders)
        {
            Add(result, "Warning", "NoteTakingTableMissingFields", "note-taking table fields do not show clear blanks/placeholders for students to complete.");
        }

        // Differences of 1 are tolerated. Larger ones become an error once they exceed max(2,
        // requested/2). With 6 requested, 4, 8, 3 or 9 fields give a warning, and 2 or 10 give an
        // error.
        if (request.RequestedItemCount > 0 &&
            studentFieldCount > 0 &&
            Math.Abs(studentFieldCount - request.RequestedItemCount) > 1)
        {
            var severity = Math.Abs(studentFieldCount - request.RequestedItemCount) > Math.Max(2, request.RequestedItemCount / 2)
                ? "Error"
                : "Warning";
            Add(result, severity, "NoteTakingTableFieldCountMismatch", "note-taking table field count does not match the requested item count.");
            if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
            {
                RecommendNoteTakingRepair(result, request, outputParts);
            }
        }

        // A blank solution only warns, and skips the alignment check below.
        if (outputParts.IncludeSolutions && solutionFieldCount < 2 && string.IsNullOrWhiteSpace(solution))
        {
            Add(result, "Warning", "MissingExpectedAnswers", "solution does not contain completed note-taking table field values.");
            return;
        }

        // Student and solution field counts may differ by at most one before a warning.
        if (outputParts.IncludeSolutions &&
            solutionFieldCount > 0 &&
            studentFieldCount > 0 &&
            Math.Abs(solutionFieldCount - studentFieldCount) > 1)
        {
            Add(result, "Warning", "SolutionCountMismatch", "note-taking solution field count does not align with student fields.");
        }
    }

    /// <summary>
    /// Checks that global, detailed and mixed listening tasks show the balance of gist and detail
    /// items their type implies. Speaker, sequencing and note-taking types are skipped because
    /// their shape is checked elsewhere.
    /// </summary>
    private static void ValidateListeningSubtypeShape(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage,
        string requestedTaskType)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return;
        }

        if (IsSpeakerMatchingTaskType(requestedTaskType) ||
            IsSequencingTaskType(requestedTaskType) ||
            IsNoteTakingTableTaskType(requestedTaskType))
        {
            return;
        }

        var taskLines = ExtractStudentTaskLines(studentPage);
        if (taskLines.Count < 2)
        {
            return;
        }

        var globalSignals = taskLines.Count(IsGlobalListeningLine);
        var detailSignals = taskLines.Count(IsDetailedListeningLine);
        // A global type is too detailed when detail lines reach max(2, half the task lines) and no
        // line has a gist keyword. With 4 task lines, 2 detail lines and 0 global lines give the
        // warning.
        if (IsGlobalUnderstandingTaskType(requestedTaskType) &&
            detailSignals >= Math.Max(2, taskLines.Count / 2) &&
            globalSignals == 0)
        {
            Add(result, "Warning", "GlobalUnderstandingTooDetailed", "global understanding listening task appears to focus mostly on concrete detail/time questions.");
            MarkPatchRepair(
                result,
                "GlobalUnderstandingTooDetailed",
                string.Join(Environment.NewLine, taskLines.Where(IsDetailedListeningLine).Take(3)),
                "The material is mostly valid. Rewrite only the overly detailed Global Understanding items as broad gist questions about topic, situation, speakers, purpose, or main idea. Keep item count, solution alignment, output language contract, and JSON schema.");
            return;
        }

        // This mirrors the global check. Note-taking types that contain "information" never get
        // here because of the early return above.
        if (IsDetailedUnderstandingTaskType(requestedTaskType) &&
            globalSignals >= Math.Max(2, taskLines.Count / 2) &&
            detailSignals == 0)
        {
            Add(result, "Warning", "DetailedUnderstandingTooGeneral", "detailed understanding listening task appears to contain only generic gist questions.");
            MarkPatchRepair(
                result,
                "DetailedUnderstandingTooGeneral",
                string.Join(Environment.NewLine, taskLines.Where(IsGlobalListeningLine).Take(3)),
                "The material is mostly valid. Rewrite only the too-general Detailed Understanding items as concrete source-based detail questions about times, people, transport, activities, days, or sequence. Keep item count, solution alignment, output language contract, and JSON schema.");
            return;
        }

        // The page is re-analysed here, and the counts are merged with Math.Max so that earlier
        // values are never lowered.
        if (IsMixedListeningTaskType(requestedTaskType) &&
            taskLines.Count >= 3)
        {
            var mixedInfo = AnalyzeMixedListeningStudentPage(studentPage);
            result.MixedListeningItemCount = Math.Max(result.MixedListeningItemCount, mixedInfo.ItemCount);
            result.MixedListeningGlobalItemCount = Math.Max(result.MixedListeningGlobalItemCount, mixedInfo.GlobalItemCount);
            result.MixedListeningDetailItemCount = Math.Max(result.MixedListeningDetailItemCount, mixedInfo.DetailItemCount);
            // The balance warning needs at least three items and no items at all on one of the two
            // sides.
            if (mixedInfo.GlobalItemCount == 0 || mixedInfo.DetailItemCount == 0)
            {
                if (mixedInfo.ItemCount >= 3)
                {
                    Add(result, "Warning", "MixedListeningMissingBalance", "mixed listening task does not show a clear global/detail balance.");
                    MarkPatchRepair(
                        result,
                        "MixedListeningMissingBalance",
                        $"GistItems={mixedInfo.GlobalItemCount}; DetailItems={mixedInfo.DetailItemCount}",
                        "The material is mostly valid. Adjust only the listening item mix so studentPage has Section A: Comprehension globale and Section B: Details, with at least one gist/global item and at least one concrete detail item. Keep item count, solution alignment, output language contract, and JSON schema.");
                }
            }
        }
    }

    /// <summary>
    /// Both wordings ask for plain underscore blanks rather than escaped ones, matching the
    /// unescaping done in CountNoteTakingFields.
    /// </summary>
    private static void RecommendNoteTakingRepair(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts)
    {
        RecommendRepairIfSourceAvailable(
            result,
            request,
            outputParts.IncludeSolutions
                ? "The selected task type is Note-Taking Table / Information Completion, but studentPage does not contain usable completion fields. Rewrite studentPage as a simple line-based completion table, not Sequencing and not a Markdown pipe table: include an instruction, person/topic labels, and at least three fields with plain blanks such as _____. Do not use 'Mets dans le bon ordre', 'Ordre correct', or event-order items. Keep solution as completed field values. Do not escape underscores. Return valid JSON only."
                : "The selected task type is Note-Taking Table / Information Completion, but studentPage does not contain usable completion fields. Rewrite studentPage as a simple line-based completion table, not Sequencing and not a Markdown pipe table: include an instruction, person/topic labels, and at least three fields with plain blanks such as _____. Do not use 'Mets dans le bon ordre', 'Ordre correct', or event-order items. Keep solution empty because solutions were not requested. Do not escape underscores. Return valid JSON only.");
    }

    /// <summary>
    /// Goes through RecommendRepairIfSourceAvailable, so it does not replace an instruction that is
    /// already set.
    /// </summary>
    private static void RecommendSequencingRepair(AiOutputQualityGuardrailResult result, AiTaskRequest request)
    {
        RecommendRepairIfSourceAvailable(
            result,
            request,
            "Rewrite the selected Sequencing listening task as orderable event/action statements from the transcript, not questions. studentPage should include a short instruction, lettered unordered events using A., B., C., and an empty order line. solution should give the correct chronological order if requested. Return valid JSON only.");
    }

    /// <summary>
    /// Finds the solution entries that carry a "false" word and whose remaining text has three or
    /// fewer words. For "2. Faux – il prend le bus", four words remain, so the entry passes; "2.
    /// Faux – il prend" and a bare "3. Faux" count as weak.
    /// </summary>
    private static void ValidateFalseAnswerCorrections(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string solution)
    {
        if (string.IsNullOrWhiteSpace(solution) || !FalseAnswerRegex.IsMatch(solution))
        {
            return;
        }

        var weakCorrections = SplitSolutionEntries(solution)
            .Where(entry => FalseAnswerRegex.IsMatch(entry))
            .Where(IsWeakFalseCorrection)
            .ToList();
        if (weakCorrections.Count == 0)
        {
            return;
        }

        Add(result, "Warning", "WeakFalseStatementCorrection", "one or more false True/False answers have weak or vague corrections.");
        // RepairRecommended is set here whether or not localized patch repair is enabled.
        // RepairMode and the instruction change only inside MarkPatchRepair, and only when it is
        // enabled.
        result.RepairRecommended = true;
        result.RepairPromptIncludedOutputOptions = true;
        MarkPatchRepair(
            result,
            "WeakFalseStatementCorrection",
            string.Join(Environment.NewLine, weakCorrections.Take(4)),
            "The material is mostly valid. Rewrite only the weak True/False solution correction lines. For each false item, give the correct fact from the source; do not repeat the false statement or use vague fragments such as 'il prend'. Keep studentPage unchanged and return the full JSON.");
    }

    /// <summary>
    /// Numbered items come first. Otherwise the solution is split on line breaks and semicolons,
    /// and then each piece on commas. "Vrai; Faux, il va au collège" yields "Vrai", "Faux" and "il
    /// va au collège", so the label ends up separated from its correction.
    /// </summary>
    private static IReadOnlyList<string> SplitSolutionEntries(string solution)
    {
        var numbered = SplitNumberedItems(solution);
        if (numbered.Count > 0)
        {
            return numbered;
        }

        return solution
            .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SelectMany(static line => line.Contains(',', StringComparison.Ordinal) ? line.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [line])
            .ToList();
    }

    private static bool IsWeakFalseCorrection(string entry)
    {
        // Only the first "false" word is removed, and the trim strips surrounding spaces and
        // punctuation before the letter runs are counted.
        var afterLabel = FalseAnswerRegex.Replace(entry.Trim(), string.Empty, 1).Trim(' ', '.', ':', '-', '(', ')');
        return Regex.Matches(afterLabel, @"\p{L}+").Count <= 3;
    }

    /// <summary>
    /// Like the listening language check, but it counts only German signals, over the whole page
    /// including instructions, against French. The same 5/8/2 thresholds apply.
    /// </summary>
    private static void ValidateFrenchMultipleChoiceLanguage(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage) || !IsFrenchTarget(request) || TeacherRequestedClassroomLanguageQuestions(request))
        {
            return;
        }

        var germanSignals = GermanExerciseSignalRegex.Matches(studentPage).Count;
        var frenchSignals = FrenchExerciseSignalRegex.Matches(studentPage).Count;
        if (germanSignals < 5 || germanSignals <= frenchSignals * 2)
        {
            return;
        }

        var severity = germanSignals >= 8 && frenchSignals <= 2
            ? "Error"
            : "Warning";
        Add(result, severity, "WrongExerciseLanguageForTargetSubject", "multiple-choice question stems/options appear mostly German for a French target/source task.");
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            RecommendRepairIfSourceAvailable(
                result,
                request,
                "Rewrite the multiple-choice question stems and answer options in simple French based on the source. Instructions and solution labels may use the classroom language according to policy. Do not translate all options into German unless explicitly requested. Return valid JSON only.");
        }
    }

    /// <summary>
    /// Substring tests over subject, class name, objective, material type and task type. "Franz"
    /// covers the German name of the subject.
    /// </summary>
    private static bool IsFrenchTarget(AiTaskRequest request)
    {
        var combined = string.Join(" ",
            request.Subject,
            request.ClassroomName,
            request.LearningObjective,
            GetParameter(request, "MaterialType"),
            GetParameter(request, "TextComprehensionTaskType"));
        return combined.Contains("French", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("Franz", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("français", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any of these phrases in the teacher's input turns off the French-language checks.
    /// </summary>
    private static bool TeacherRequestedClassroomLanguageQuestions(AiTaskRequest request)
    {
        var combined = string.Join(" ",
            request.UserInstructions,
            request.ItemsText,
            request.MustHave);
        return combined.Contains("questions in German", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("answer options in German", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("auf Deutsch", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("deutsche Fragen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the two lowest profile labels count; a missing label does not.
    /// </summary>
    private static bool IsLowerResolvedProfile(AiTaskRequest request)
    {
        var resolved = GetParameter(request, "ResolvedProficiencyProfileLabel");
        return string.Equals(resolved, "VerySimple", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(resolved, "Simple", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins reasons with "; " and starts a new list when there is none yet.
    /// </summary>
    private static string AppendReason(string existing, string reason)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return reason;
        }

        return existing + "; " + reason;
    }

    /// <summary>
    /// For French targets, it records every inversion-style form it finds, even when there are
    /// none, and then picks a severity. Teacher prohibitions are always an error; for beginner
    /// profiles, True/False tasks or three or more forms are an error; every other case is a
    /// warning.
    /// </summary>
    private static void ValidateBeginnerFrenchQuestionForms(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage,
        bool trueFalseTask)
    {
        if (!IsFrenchTarget(request) || string.IsNullOrWhiteSpace(studentPage))
        {
            return;
        }

        var advancedForms = FrenchInversionQuestionRegex.Matches(studentPage)
            .Select(static match => match.Value)
            .ToList();
        result.TooAdvancedQuestionFormCount = advancedForms.Count;
        result.TooAdvancedQuestionFormExamples = string.Join(", ", advancedForms.Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        if (advancedForms.Count == 0)
        {
            return;
        }

        var requestedTaskType = GetParameter(request, "TextComprehensionTaskType") ?? string.Empty;
        // True for listening requests whose type mentions multiple choice. It selects the patch
        // text that also keeps the options and the answer key.
        var openQuestionTask = IsListeningComprehensionRequest(request) &&
                               requestedTaskType.Contains("multiple choice", StringComparison.OrdinalIgnoreCase);
        var teacherForbidInversion = TeacherMustNotHaveInversion(request);
        result.TeacherMustNotHaveInversionDetected = teacherForbidInversion;
        var beginnerProfile = IsLowerResolvedProfile(request) ||
                              GenerationLevelPolicy.Evaluate(request, false).IsEarlyForeignLanguageLearner;
        // Never below 1, so the half-count bound stays meaningful on a page where no items were
        // detected.
        var studentQuestionCount = Math.Max(1, CountStudentQuestions(studentPage));
        // The second bound is never below 3, so this is true exactly when three or more forms were
        // found.
        var multipleAdvanced = advancedForms.Count >= 3 || advancedForms.Count >= Math.Max(3, (studentQuestionCount / 2) + 1);
        var questionLikeTask = IsShortOrOpenQuestionTaskType(requestedTaskType);
        // Example: with a beginner profile on a question task, 2 forms give a warning and 3 give
        // an error. Without a beginner profile or a teacher prohibition, the result is always a
        // warning.
        var severity = teacherForbidInversion ||
                       (beginnerProfile && (trueFalseTask || multipleAdvanced || (!questionLikeTask && advancedForms.Count >= 3)))
            ? "Error"
            : "Warning";
        result.TooAdvancedQuestionFormSeverity = severity;
        Add(
            result,
            severity,
            teacherForbidInversion ? "TeacherMustNotHaveConstraintViolated" : "ProficiencyMismatchQuestionComplexity",
            (teacherForbidInversion
                ? "teacher forbade inversion-like question forms, but detected: "
                : "student page uses question forms that may be too complex for the resolved profile: ")
                + string.Join(", ", advancedForms.Take(5))
                + ".");
        // The reason is recorded under the teacher-constraint list or the proficiency list,
        // matching the reason code chosen above.
        if (teacherForbidInversion)
        {
            result.TeacherConstraintViolationReasons = AppendReason(result.TeacherConstraintViolationReasons, "Must-not-have inversion violated: " + string.Join(", ", advancedForms.Take(5)));
        }
        else
        {
            result.ProficiencyMismatchReasons = AppendReason(result.ProficiencyMismatchReasons, "QuestionComplexity: " + string.Join(", ", advancedForms.Take(5)));
        }
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            MarkPatchRepair(
                result,
                teacherForbidInversion ? "TeacherMustNotHaveConstraintViolated" : "ProficiencyMismatchQuestionComplexity",
                BuildAdvancedFormTargetSummary(studentPage, advancedForms),
                openQuestionTask
                    ? "Keep the same task type, item count, source facts, options, and answer key. Rewrite student-facing wording to match the resolved proficiency profile and follow teacher must-have/must-not-have constraints. Return the full JSON."
                    : "Keep the same task type, item count, source facts, and solution alignment. Rewrite student-facing wording to match the resolved proficiency profile and follow teacher must-have/must-not-have constraints. Return the full JSON.");
            // When patch repair is disabled, MarkPatchRepair only records that a patch is
            // available, so a full-output repair is set here and replaces any earlier instruction.
            if (!AiRepairOptions.EnableLocalizedPatchRepair)
            {
                result.RepairRecommended = true;
                result.RepairMode = "FullOutputRepair";
                result.RepairPromptIncludedOutputOptions = true;
                result.SuggestedRepairInstruction =
                    "Keep the same task type and item count. Keep the same source facts. Rewrite student-facing wording to match the resolved proficiency profile. Follow teacher must-have and must-not-have constraints. Return valid JSON only.";
            }
        }
    }

    /// <summary>
    /// Runs only for question-style task types, and does not check for a French target. The
    /// inversion rule can therefore be reported here as well as by
    /// ValidateBeginnerFrenchQuestionForms; Add keeps one blocking entry per code.
    /// </summary>
    private static void ValidateQuestionStyleConstraints(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage,
        string requestedTaskType)
    {
        if (!IsShortOrOpenQuestionTaskType(requestedTaskType) || string.IsNullOrWhiteSpace(studentPage))
        {
            return;
        }

        var mustHaveEstCeQue = TeacherMustHaveEstCeQue(request);
        var mustNotHaveInversion = TeacherMustNotHaveInversion(request);
        result.TeacherMustHaveEstCeQueDetected = mustHaveEstCeQue;
        result.TeacherMustNotHaveInversionDetected = result.TeacherMustNotHaveInversionDetected || mustNotHaveInversion;

        // Only lines containing "?" are checked as question stems.
        var lines = studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line => line.Contains("?", StringComparison.Ordinal))
            .ToList();

        if (mustHaveEstCeQue && lines.Count > 0)
        {
            var missing = lines.Count(line =>
                !line.Contains("est-ce que", StringComparison.OrdinalIgnoreCase) &&
                !line.Contains("est ce que", StringComparison.OrdinalIgnoreCase));
            if (missing > 0)
            {
                // An error if no question line uses est-ce que; a warning if only some lines are
                // missing it.
                var severity = missing == lines.Count ? "Error" : "Warning";
                Add(result, severity, "TeacherMustHaveConstraintViolated", "Some question stems do not follow the requested est-ce que form.");
                result.TeacherConstraintViolationReasons = AppendReason(result.TeacherConstraintViolationReasons, $"Must-have est-ce que missing in {missing} question(s).");
                if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase))
                {
                    RecommendRepairIfSourceAvailable(
                        result,
                        request,
                        "Rewrite the question stems using est-ce que and keep item count and answers aligned. Return valid JSON only.");
                }
            }
        }

        if (mustNotHaveInversion && FrenchInversionQuestionRegex.IsMatch(studentPage))
        {
            Add(result, "Error", "TeacherMustNotHaveConstraintViolated", "teacher forbade inversion questions, but inversion forms appear in studentPage.");
            result.TeacherConstraintViolationReasons = AppendReason(result.TeacherConstraintViolationReasons, "Must-not-have inversion violated.");
            RecommendRepairIfSourceAvailable(
                result,
                request,
                "Rewrite the question stems to follow the teacher must-have and must-not-have constraints. Keep item count and answers aligned. Return valid JSON only.");
        }
    }

    /// <summary>
    /// Works on the part of the page that StudentTaskTextScope.Extract returns. The priority is
    /// numbered items, then lettered items, then lines with question signals. A page with 5
    /// numbered items and 8 lettered options counts 5, because lettered lines are ignored once
    /// numbered ones exist.
    /// </summary>
    private static int CountStudentQuestions(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return 0;
        }

        studentPage = StudentTaskTextScope.Extract(studentPage);

        var numbered = NumberedItemRegex.Matches(studentPage).Count;
        if (numbered > 0)
        {
            return numbered;
        }

        var lettered = LetteredItemRegex.Matches(studentPage).Count;
        if (lettered > 0)
        {
            return lettered;
        }

        return studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => QuestionSignalRegex.IsMatch(line));
    }

    /// <summary>
    /// Walks the lines in order. A heading switches the current section and is not counted. Each
    /// item line is counted, and then classed as global (global section or gist keyword) or detail
    /// (detail section or detail keyword). Items that fit neither count only toward ItemCount.
    /// </summary>
    private static MixedListeningItemInfo AnalyzeMixedListeningStudentPage(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return new MixedListeningItemInfo(0, 0, 0, false, false);
        }

        var itemCount = 0;
        var globalCount = 0;
        var detailCount = 0;
        var inGlobalSection = false;
        var inDetailSection = false;
        var hasGlobalSection = false;
        var hasDetailSection = false;
        foreach (var line in studentPage.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (IsGlobalSectionHeading(trimmed))
            {
                inGlobalSection = true;
                inDetailSection = false;
                hasGlobalSection = true;
                continue;
            }

            if (IsDetailSectionHeading(trimmed))
            {
                inDetailSection = true;
                inGlobalSection = false;
                hasDetailSection = true;
                continue;
            }

            if (LooksLikeMixedListeningItemLine(trimmed))
            {
                itemCount++;
                // The global test comes first, so a line in the detail section that contains a
                // gist keyword such as "sujet" is counted as global.
                if (inGlobalSection || IsGlobalListeningLine(trimmed))
                {
                    globalCount++;
                }
                else if (inDetailSection || IsDetailedListeningLine(trimmed))
                {
                    detailCount++;
                }
            }
        }

        return new MixedListeningItemInfo(itemCount, globalCount, detailCount, hasGlobalSection, hasDetailSection);
    }

    /// <summary>
    /// Short labels and headings are never items. A lettered line without a task signal still
    /// counts through OptionLineRegex when its letter is A to F.
    /// </summary>
    private static bool LooksLikeMixedListeningItemLine(string line)
    {
        if (IsShortInstructionOrLabel(line) || MixedSectionHeadingRegex.IsMatch(line))
        {
            return false;
        }

        return NumberedItemRegex.IsMatch(line) ||
               (LetteredItemRegex.IsMatch(line) && MixedListeningTaskSignalRegex.IsMatch(line)) ||
               OptionLineRegex.IsMatch(line) ||
               MixedListeningTaskSignalRegex.IsMatch(line);
    }

    /// <summary>
    /// This is checked before the detail heading, so a line naming both kinds of section becomes a
    /// global heading.
    /// </summary>
    private static bool IsGlobalSectionHeading(string line)
    {
        return Regex.IsMatch(line, @"(?i)\b(?:compr[eé]hension\s+globale|global(?:e)?\s+(?:understanding|comprehension)|globales\s+verstehen)\b");
    }

    /// <summary>
    /// Any line containing the word "détail", "detail" or "details", even a numbered item, is taken
    /// as a detail heading and skipped.
    /// </summary>
    private static bool IsDetailSectionHeading(string line)
    {
        return Regex.IsMatch(line, @"(?i)\b(?:d[eé]tails?|details?|detailverstehen|detail\s+(?:understanding|comprehension))\b");
    }

    /// <summary>
    /// Only diagnostic text: mixed types report their section counts, and other types report the
    /// item count and task type.
    /// </summary>
    private static string BuildStudentPageOnlyInstructionReason(
        string studentPage,
        int studentQuestionCount,
        string requestedTaskType,
        MixedListeningItemInfo mixedListeningInfo)
    {
        var lineCount = string.IsNullOrWhiteSpace(studentPage)
            ? 0
            : studentPage.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        return IsMixedListeningTaskType(requestedTaskType)
            ? $"Mixed listening item detection found {mixedListeningInfo.ItemCount} items, {mixedListeningInfo.GlobalItemCount} global, {mixedListeningInfo.DetailItemCount} detail, lineCount={lineCount}."
            : $"DetectedStudentItemCount={studentQuestionCount}; lineCount={lineCount}; requestedTaskType={requestedTaskType}.";
    }

    /// <summary>
    /// Keeps lines of at least 8 characters that carry an item marker, a table pipe, a task signal
    /// or a "?", and that are not short instructions or labels. Most of the shape and language
    /// checks work on this list.
    /// </summary>
    private static IReadOnlyList<string> ExtractStudentTaskLines(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return Array.Empty<string>();
        }

        return studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line => line.Length >= 8)
            .Where(static line =>
                NumberedItemRegex.IsMatch(line) ||
                LetteredItemRegex.IsMatch(line) ||
                OptionLineRegex.IsMatch(line) ||
                SequencingEventLineRegex.IsMatch(line) ||
                SpeakerTableLineRegex.IsMatch(line) ||
                MixedListeningTaskSignalRegex.IsMatch(line) ||
                line.Contains("?", StringComparison.Ordinal))
            .Where(static line => !IsShortInstructionOrLabel(line))
            .ToList();
    }

    /// <summary>
    /// Event lines are marked lines without "?" that are not short labels.
    /// </summary>
    private static int CountSequencingEventLines(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return 0;
        }

        return studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(static line => SequencingEventLineRegex.IsMatch(line) &&
                                  !line.Contains("?", StringComparison.Ordinal) &&
                                  !IsShortInstructionOrLabel(line));
    }

    /// <summary>
    /// Turns escaped underscores into plain ones and non-breaking spaces into ordinary spaces, so
    /// that blanks written as "\_\_\_" are still counted, and then sums the field count of each
    /// line.
    /// </summary>
    private static int CountNoteTakingFields(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return text.Replace("\\_", "_", StringComparison.Ordinal)
            .Replace("\u00A0", " ", StringComparison.Ordinal)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Sum(CountNoteTakingFieldsInLine);
    }

    /// <summary>
    /// Returns the number of fields on one line. Examples: "Heure : ____ Lieu : ____" counts 2, one
    /// per blank; "1. Il prend le ____ à 8 h." counts 0 because it is a cloze sentence without a
    /// colon; "Transport : bus" counts 1.
    /// </summary>
    private static int CountNoteTakingFieldsInLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line) ||
            IsHeaderOnlyLabel(line) ||
            IsShortInstructionOrLabel(line))
        {
            return 0;
        }

        var blankCount = BlankRegex.Matches(line).Count;
        if (blankCount > 0)
        {
            return NoteTakingClozeSentenceRegex.IsMatch(line) && !line.Contains(':', StringComparison.Ordinal)
                ? 0
                : blankCount;
        }

        if (NoteTakingFieldRegex.IsMatch(line))
        {
            return 1;
        }

        // Fallback: any line of up to 90 characters that contains a colon counts as one field.
        return line.Contains(':', StringComparison.Ordinal) && line.Length <= 90 ? 1 : 0;
    }

    /// <summary>
    /// A header label on a line with four words or fewer, such as "Nom : ____ Classe : ____", is a
    /// header and not a field.
    /// </summary>
    private static bool IsHeaderOnlyLabel(string line)
    {
        return HeaderOnlyLabelRegex.IsMatch(line) &&
               Regex.Matches(line, @"\p{L}+").Count <= 4;
    }

    /// <summary>
    /// Uses the larger count rather than the sum, because "qui dit" lines match both regexes.
    /// </summary>
    private static int CountSpeakerMatchingItems(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return 0;
        }

        return Math.Max(
            QuiDitItemRegex.Matches(studentPage).Count,
            QuotedUtteranceItemRegex.Matches(studentPage).Count);
    }

    /// <summary>
    /// Two or more bare number-to-speaker lines count as a mapping.
    /// </summary>
    private static bool OutputHasSpeakerMappings(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) &&
               SpeakerMappingLineRegex.Matches(text).Count >= 2;
    }

    /// <summary>
    /// Any one of these four signals reaching two is enough to call the text task-like.
    /// </summary>
    private static bool HasVisibleListeningTaskItems(string? text)
    {
        return ExtractStudentTaskLines(text ?? string.Empty).Count >= 2 ||
               NumberedItemRegex.Matches(text ?? string.Empty).Count >= 2 ||
               LetteredItemRegex.Matches(text ?? string.Empty).Count >= 2 ||
               CountSpeakerMatchingItems(text ?? string.Empty) >= 2;
    }

    /// <summary>
    /// Lines of more than five words are never labels. The substrings are not anchored, so "Nombre
    /// d'élèves : ____" contains "nom" and is treated as a label, and it yields no field.
    /// </summary>
    private static bool IsShortInstructionOrLabel(string line)
    {
        if (Regex.Matches(line, @"\p{L}+").Count > 5)
        {
            return false;
        }

        return line.Contains("listen", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("ecoute", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("hor", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("name", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("nom", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("solution", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("vrai/faux", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("vrai / faux", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also accepts two or more lettered lines as an order, so a solution that repeats the lettered
    /// events passes.
    /// </summary>
    private static bool LooksLikeSequencingSolution(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return false;
        }

        return SolutionOrderRegex.IsMatch(solution) ||
               BareSolutionOrderRegex.IsMatch(solution) ||
               Regex.IsMatch(solution, @"(?m)^\s*(?:ordre|order|reihenfolge)\s*:?\s*(?:[A-H](?:\s*[,>-]\s*[A-H]){1,}|\d+(?:\s*[,>-]\s*\d+){1,})", RegexOptions.IgnoreCase) ||
               LetteredItemRegex.Matches(solution).Count >= 2;
    }

    /// <summary>
    /// Tries the keyword form first, then a bare chain, and returns the trimmed match or an empty
    /// string.
    /// </summary>
    private static string ExtractSequencingOrder(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var match = SolutionOrderRegex.Match(text);
        if (match.Success)
        {
            return match.Value.Trim();
        }

        match = BareSolutionOrderRegex.Match(text);
        return match.Success ? match.Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Removes order keywords and every character outside A–H and the digits, keeping case, so
    /// "correct : B, A, C" becomes "BAC".
    /// </summary>
    private static string NormalizeOrder(string order)
    {
        return Regex.Replace(order, @"(?i)\b(?:ordre|order|reihenfolge|solution|answer|correct|correcte|correct)\b|[^A-H0-9]+", string.Empty);
    }

    /// <summary>
    /// Any type containing "matching" counts as speaker matching, whatever is being matched.
    /// </summary>
    private static bool IsSpeakerMatchingTaskType(string taskType)
    {
        return taskType.Contains("speaker", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("who says what", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("qui dit quoi", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("matching", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring tests, so a type naming both "global" and "detail" is treated as both kinds.
    /// </summary>
    private static bool IsGlobalUnderstandingTaskType(string taskType)
    {
        return taskType.Contains("global", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("gist", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("overall", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("main idea", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "information" also matches note-taking types, but ValidateListeningSubtypeShape leaves those
    /// out before it gets here.
    /// </summary>
    private static bool IsDetailedUnderstandingTaskType(string taskType)
    {
        return taskType.Contains("detail", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("detailed", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("information", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMixedListeningTaskType(string taskType)
    {
        return taskType.Contains("mixed", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("gemischt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gist keywords, mostly French; any one of them marks the line as global.
    /// </summary>
    private static bool IsGlobalListeningLine(string line)
    {
        return line.Contains("de quoi", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("thème", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("theme", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("sujet", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("idée principale", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("idee principale", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("main idea", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("topic", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("situation", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("probablement", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("parlent", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detail keywords plus clock times such as "8 h" or "10 heures".
    /// </summary>
    private static bool IsDetailedListeningLine(string line)
    {
        return line.Contains("quelle heure", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("à quelle heure", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("a quelle heure", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("quand", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("combien", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("comment", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("où", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("ou ", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("bus", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("collège", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("college", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("midi", StringComparison.OrdinalIgnoreCase) ||
               Regex.IsMatch(line, @"\b\d{1,2}\s*h\b|\b\d{1,2}\s*heures?\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Substring tests; in Validate's counting branch this type is tested before the others.
    /// </summary>
    private static bool IsSequencingTaskType(string taskType)
    {
        return taskType.Contains("order", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("sequence", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("sequencing", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("ordre", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("reihenfolge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "table" and "notes" on their own are enough, so any type containing "table" is handled as a
    /// note-taking table.
    /// </summary>
    private static bool IsNoteTakingTableTaskType(string taskType)
    {
        return taskType.Contains("note-taking", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("note taking", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("notes", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("information completion", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("complete information", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("table completion", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("complete the table", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("notiztabelle", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("tabelle", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("prise de notes", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("compléter le tableau", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("table", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Because "questions" alone qualifies, types such as "Multiple choice questions" are also
    /// subject to the question-style checks.
    /// </summary>
    private static bool IsShortOrOpenQuestionTaskType(string taskType)
    {
        return taskType.Contains("short answer", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("open question", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("questions to text", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("questions to transcript", StringComparison.OrdinalIgnoreCase) ||
               taskType.Contains("questions", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any mention of est-ce que in these fields counts as a requirement.
    /// </summary>
    private static bool TeacherMustHaveEstCeQue(AiTaskRequest request)
    {
        var combined = string.Join(" ", request.MustHave, request.UserInstructions, request.ItemsText);
        return combined.Contains("est-ce que", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("est ce que", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for inversion bans in several languages, including both apostrophe forms of the French
    /// phrase.
    /// </summary>
    private static bool TeacherMustNotHaveInversion(AiTaskRequest request)
    {
        var combined = string.Join(" ", request.MustNotHave, request.UserInstructions, request.ItemsText);
        return combined.Contains("inversionsfrage", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("no inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("avoid inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("keine inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("pas d'inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("pas d’inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("sans inversion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Assumes the caller passes the page's item count. With zero items, 28 letter runs or fewer
    /// count as instruction-only; "Écoute le dialogue et réponds." has five.
    /// </summary>
    private static bool LooksLikeInstructionOnly(string studentPage, int studentQuestionCount)
    {
        if (studentQuestionCount > 0)
        {
            return false;
        }

        var text = studentPage;
        return Regex.Matches(text, @"\p{L}+").Count <= 28;
    }

    /// <summary>
    /// All four conditions must hold: no question signal, a header label, a blank-heavy page, and
    /// at most 16 words. "Nom : ____________ Classe : ________" qualifies through the 12-character
    /// underscore run.
    /// </summary>
    private static bool LooksLikeBlankTemplate(string studentPage, int studentQuestionCount)
    {
        if (string.IsNullOrWhiteSpace(studentPage) || studentQuestionCount > 0)
        {
            return false;
        }

        var text = studentPage.Replace("\\_", "_", StringComparison.Ordinal)
            .Replace("\u00A0", " ", StringComparison.Ordinal)
            .Trim();
        var nonWhitespaceChars = text.Count(character => !char.IsWhiteSpace(character));
        if (nonWhitespaceChars == 0)
        {
            return true;
        }

        // Underscores as a share of non-space characters. "Nom: ____" has 8 non-space characters,
        // 4 of them underscores, which gives 0.5 and meets the 0.40 threshold.
        var underscoreRatio = (double)text.Count(character => character == '_') / nonWhitespaceChars;
        var wordCount = Regex.Matches(text, @"\p{L}+").Count;
        var headerOrTemplateLabels = HeaderOnlyLabelRegex.IsMatch(text);
        var hasQuestionSignals = QuestionSignalRegex.IsMatch(text);
        var hasLongBlankRun = Regex.IsMatch(text, @"(?:_|\\_){12,}");
        return !hasQuestionSignals &&
            headerOrTemplateLabels &&
            (underscoreRatio >= 0.40 || hasLongBlankRun) &&
            wordCount <= 16;
    }

    /// <summary>
    /// True with two or more blanks when no items were found, or when blank lines outnumber items.
    /// Three items with five blank lines is true; five items with one blank each is false.
    /// </summary>
    private static bool LooksLikeWrongFillInTheGapFormat(string studentPage, int studentQuestionCount, int blankCount)
    {
        if (string.IsNullOrWhiteSpace(studentPage) || blankCount == 0)
        {
            return false;
        }

        var blankLines = studentPage.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(static line => BlankRegex.IsMatch(line));
        return blankCount >= 2 && (studentQuestionCount == 0 || blankLines > studentQuestionCount);
    }

    /// <summary>
    /// Each item runs from its marker to the next marker or to the end, so options and labels stay
    /// with their item, and any text before the first marker is dropped.
    /// </summary>
    private static IReadOnlyList<string> SplitNumberedItems(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return Array.Empty<string>();
        }

        var matches = NumberedItemRegex.Matches(studentPage);
        if (matches.Count == 0)
        {
            return Array.Empty<string>();
        }

        var items = new List<string>();
        for (var index = 0; index < matches.Count; index++)
        {
            var start = matches[index].Index;
            var end = index + 1 < matches.Count ? matches[index + 1].Index : studentPage.Length;
            items.Add(studentPage[start..end].Trim());
        }

        return items;
    }

    /// <summary>
    /// Only the text in front of the first true/false label is checked for "?". "1. Il prend le bus
    /// ? Vrai / Faux" is question-like; "1. Il prend le bus. Vrai/Faux" is not.
    /// </summary>
    private static bool LooksLikeQuestionItem(string item)
    {
        if (string.IsNullOrWhiteSpace(item))
        {
            return false;
        }

        var split = TrueFalseLabelRegex.Split(item, 2);
        var beforeLabel = split[0];
        return beforeLabel.Contains("?", StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs at least 500 characters and four or more speaker turns, and the turns must be at least
    /// as many as the item signals. Each question-signal match adds to that signal count, not each
    /// item.
    /// </summary>
    private static bool LooksLikeTranscriptDump(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage) || studentPage.Length < 500)
        {
            return false;
        }

        var lines = studentPage.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var speakerTurns = CountSpeakerTurns(lines);
        var itemCount = NumberedItemRegex.Matches(studentPage).Count + QuestionSignalRegex.Matches(studentPage).Count;
        return speakerTurns >= 4 && speakerTurns >= itemCount;
    }

    /// <summary>
    /// Copies the detector metrics onto the result. PrepassCanBuild and FallbackEligible are both
    /// true when the pre-pass can build the task or candidates exist.
    /// </summary>
    private static void ApplyWhoSaysWhatMetrics(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        WhoSaysWhatShapeMetrics metrics,
        int candidateCount,
        bool prepassCanBuild)
    {
        result.WhoSaysWhatValidationActive = true;
        result.WhoSaysWhatStudentItemCount = metrics.StudentItemCount;
        result.WhoSaysWhatDetectedQuoteItemCount = metrics.QuoteItemCount;
        result.WhoSaysWhatDetectedQuiDitItemCount = metrics.QuiDitItemCount;
        result.WhoSaysWhatDetectedWhoSaysItemCount = metrics.WhoSaysItemCount;
        result.WhoSaysWhatDetectedStatementMatchingItemCount = metrics.StatementMatchingItemCount;
        result.WhoSaysWhatNumberedUtteranceCount = metrics.NumberedUtteranceCount;
        result.WhoSaysWhatSolutionMappingCount = metrics.SolutionMappingCount;
        result.WhoSaysWhatRequestedItemCount = request.RequestedItemCount;
        result.WhoSaysWhatSolutionsRequested = outputParts.IncludeSolutions;
        result.WhoSaysWhatDetectedFormat = metrics.DetectedFormat;
        result.WhoSaysWhatInstructionDetected = metrics.InstructionPresent;
        result.WhoSaysWhatInstructionLedUtteranceListDetected = metrics.InstructionLedUtteranceListDetected;
        result.WhoSaysWhatAcceptedByInstructionLedFormat = metrics.AcceptedByInstructionLedFormat;
        result.WhoSaysWhatCandidateCount = candidateCount;
        result.WhoSaysWhatPrepassCanBuild = prepassCanBuild || candidateCount > 0;
        result.WhoSaysWhatFallbackEligible = prepassCanBuild || candidateCount > 0;
        result.WhoSaysWhatValidationMode = "WhoSaysWhat";
    }

    private static bool LooksLikeDialogue(string text)
    {
        var detection = DetectSpeakerCues(text);
        return detection.HasSpeakerCues;
    }

    /// <summary>
    /// Counts lines that have a colon at position 1 to 24 with only letters, digits, spaces, "-",
    /// "." or apostrophes before it. Field lines such as "Heure : 8 h" count as turns too.
    /// </summary>
    private static int CountSpeakerTurns(IEnumerable<string> lines)
    {
        return lines
            .Select(StripMarkdownEmphasis)
            .Count(line =>
        {
            var colon = line.IndexOf(':');
            return colon > 0 &&
                   colon <= 24 &&
                   line[..colon].All(character => char.IsLetterOrDigit(character) || char.IsWhiteSpace(character) || character is '-' or '.' or '\'');
        });
    }

    /// <summary>
    /// Collects labels in front of a colon, either followed by text or alone on a line, and tallies
    /// them ignoring case. Two distinct labels are enough for HasSpeakerCues, so note-style lines
    /// such as "Heure : ..." and "Lieu : ..." also qualify, as do alternating turns.
    /// </summary>
    private static SpeakerCueDetectionResult DetectSpeakerCues(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new SpeakerCueDetectionResult(0, false);
        }

        var candidates = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = StripMarkdownEmphasis(rawLine);
            var match = Regex.Match(line, @"^\s*(?<speaker>(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|S\d+|[A-Z]|[\p{L}][\p{L}'\-. ]{0,23}?))\s*:\s+");
            if (!match.Success)
            {
                match = Regex.Match(line, @"^\s*(?<speaker>(?:Speaker\s*\d+|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Sprecher\s*(?:\d+|[A-Z])|Interviewer|Student|Teacher|S\d+|[A-Z]|[\p{L}][\p{L}'\-. ]{0,23}?))\s*:\s*$");
            }

            if (!match.Success)
            {
                continue;
            }

            var speaker = Regex.Replace(match.Groups["speaker"].Value.Trim(), @"\s+", " ");
            // Labels of more than three words are not treated as speakers.
            if (speaker.Length == 0 || speaker.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 3)
            {
                continue;
            }

            candidates[speaker] = candidates.TryGetValue(speaker, out var count) ? count + 1 : 1;
        }

        var totalCueCount = candidates.Values.Sum();
        var recurringCueCount = candidates.Count(pair => pair.Value >= 2);
        var alternatingTurnsDetected = HasAlternatingDialogueTurns(text);
        // When alternating turns are found, the cue count is raised to at least 2 so that it
        // agrees with HasSpeakerCues.
        return new SpeakerCueDetectionResult(
            alternatingTurnsDetected ? Math.Max(totalCueCount, 2) : totalCueCount,
            (candidates.Count >= 2 && (recurringCueCount >= 2 || totalCueCount >= 2)) || alternatingTurnsDetected);
    }

    /// <summary>
    /// True with four or more lines that start with "- ", a quote mark, or a capital letter
    /// followed by "." or ")", or with four or more quoted strings of at least four characters.
    /// Lettered lines such as "A. ..." to "D. ..." also count as turns.
    /// </summary>
    private static bool HasAlternatingDialogueTurns(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var alternatingTurns = lines.Count(static line =>
            Regex.IsMatch(line, @"^\s*(?:-\s+|[""']|[A-Z]\s*[\.\)]\s+)\S.{4,}$"));
        var quotedTurns = Regex.Matches(text, @"""[^""]{4,}""|(?<!\p{L})'[^']{4,}'(?!\p{L})").Count;
        return alternatingTurns >= 4 || quotedTurns >= 4;
    }

    /// <summary>
    /// Removes every "**" and "__", so underscore blanks also shrink or vanish in the lines being
    /// examined.
    /// </summary>
    private static string StripMarkdownEmphasis(string value)
    {
        return value.Replace("**", string.Empty, StringComparison.Ordinal)
            .Replace("__", string.Empty, StringComparison.Ordinal)
            .Trim();
    }

    private sealed record SpeakerCueDetectionResult(int CueCount, bool HasSpeakerCues);

    /// <summary>
    /// Prefers numbered lines that contain an answer word. Otherwise every answer word is counted,
    /// so "Vrai, Faux, Vrai" gives 3, and a correction containing "correct" adds one more.
    /// </summary>
    private static int CountTrueFalseAnswers(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return 0;
        }

        var numberedAnswerCount = solution.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => NumberedItemRegex.IsMatch(line) && TrueFalseAnswerRegex.IsMatch(line));
        if (numberedAnswerCount > 0)
        {
            return numberedAnswerCount;
        }

        return TrueFalseAnswerRegex.Matches(solution).Count;
    }

    /// <summary>
    /// The German and French words are matched as substrings, so any type containing "richtig" or
    /// "wahr" counts.
    /// </summary>
    private static bool IsTrueFalseTaskType(string requestedTaskType)
    {
        return requestedTaskType.Contains("true/false", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("true false", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("vrai", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("richtig", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("wahr", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGapFillTaskType(string requestedTaskType)
    {
        return requestedTaskType.Contains("cloze", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("gap", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("luecken", StringComparison.OrdinalIgnoreCase) ||
               requestedTaskType.Contains("lücken", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A listening request is recognised from free-text fields and wizard parameters, in English or
    /// German spellings.
    /// </summary>
    private static bool IsListeningComprehensionRequest(AiTaskRequest request)
    {
        var combined = string.Join(" ",
            request.UserInstructions,
            request.ItemsText,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"),
            GetParameter(request, "GeneratedMaterialType"),
            GetParameter(request, "TextComprehensionComprehensionMode"));
        return combined.Contains("listening-comprehension", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("listening comprehension", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("ListeningComprehension", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("hoerverstehen", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("hörverstehen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The two texts differ only in what they say about the solution.
    /// </summary>
    private static string BuildTrueFalseRepairInstruction(AiOutputPartOptions outputParts)
    {
        if (!outputParts.IncludeSolutions)
        {
            return "The previous JSON is invalid because the selected task type is True/False but studentPage contains ordinary questions or lacks clear labels. Rewrite studentPage as numbered source-based declarative statements followed by Vrai/Faux or True/False. Do not use question marks. Keep solution empty because solutions were not requested. Return valid JSON only.";
        }

        return "The previous JSON is invalid because the selected task type is True/False but studentPage contains ordinary questions or lacks clear labels. Rewrite studentPage as numbered source-based declarative statements followed by Vrai/Faux or True/False. Do not use question marks. Keep solution aligned with item numbers and true/false answers. Return valid JSON only.";
    }

    /// <summary>
    /// Any numbered line, any answer word, or any of the keywords is enough to count as an answer
    /// key.
    /// </summary>
    private static bool LooksLikeAnswerKey(string solution)
    {
        return NumberedItemRegex.IsMatch(solution) ||
               TrueFalseAnswerRegex.IsMatch(solution) ||
               solution.Contains("answer", StringComparison.OrdinalIgnoreCase) ||
               solution.Contains("solution", StringComparison.OrdinalIgnoreCase) ||
               solution.Contains("lösung", StringComparison.OrdinalIgnoreCase) ||
               solution.Contains("loesung", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs the full-sentence flag. After that, the check applies unless a closed format is named,
    /// and justification keywords turn it back on. "True/False with justification" is checked;
    /// "True/False" alone is not.
    /// </summary>
    private static bool ShouldCheckFullSentenceAnswers(AiTaskRequest request, string requestedTaskType)
    {
        if (!request.RequireFullSentenceAnswers)
        {
            return false;
        }

        var combined = string.Join(" ",
            requestedTaskType,
            request.UserInstructions,
            request.ItemsText,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "MaterialType"));

        return (!combined.Contains("multiple choice", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("true/false", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("vrai", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("faux", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("richtig", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("speaker", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("who says what", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("matching", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("sequencing", StringComparison.OrdinalIgnoreCase) &&
                !combined.Contains("sequence", StringComparison.OrdinalIgnoreCase)) ||
               combined.Contains("justify", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("justification", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("begr", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("explique", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// It is an error when fragments reach max(2, ceil(60% of the lines)). With 5 answers, 3
    /// fragments give an error and 2 give a warning; with a single answer, a fragment is only a
    /// warning.
    /// </summary>
    private static void ValidateFullSentenceSolutions(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string solution)
    {
        var answerLines = ExtractAnswerLines(solution);
        if (answerLines.Count == 0)
        {
            result.SolutionFullSentenceGuardrailResult = "No solution answer lines detected.";
            return;
        }

        var fragmentaryAnswers = answerLines
            .Where(LooksLikeFragmentAnswer)
            .ToList();
        result.SolutionFullSentenceGuardrailResult =
            $"Checked={answerLines.Count}; Fragmentary={fragmentaryAnswers.Count}; RequireFullSentenceAnswers=true.";

        if (fragmentaryAnswers.Count == 0)
        {
            return;
        }

        var severity = fragmentaryAnswers.Count >= Math.Max(2, (int)Math.Ceiling(answerLines.Count * 0.6))
            ? "Error"
            : "Warning";
        Add(result, severity, "SolutionNotFullSentences", "Expected full-sentence answers, but solution answers appear fragmentary.");
        MarkPatchRepair(
            result,
            "SolutionNotFullSentences",
            string.Join(Environment.NewLine, fragmentaryAnswers.Take(5)),
            "The material is mostly valid. Rewrite only the listed solution answers as complete, simple sentences while keeping the student questions unchanged. Use source vocabulary and beginner-appropriate grammar. Preserve numbering and return the full JSON.");
    }

    /// <summary>
    /// Strips the leading bullet and the number or letter marker. Lines such as a "Solution:"
    /// heading stay in the list and are checked as answers.
    /// </summary>
    private static IReadOnlyList<string> ExtractAnswerLines(string solution)
    {
        return solution
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static line => Regex.Replace(line, @"^\s*(?:[-*]\s*)?(?:\d+[\.\)]|[\(\[]\d+[\)\]]|[A-Ha-h][\.\)])\s*", string.Empty))
            .Select(static line => line.Trim())
            .Where(static line => line.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Bare option letters and short true/false answers are fragments, and so are answers of two
    /// words or fewer. Answers of up to seven words without a recognised finite verb are fragments
    /// too, so "Au collège avec sa mère" counts as one.
    /// </summary>
    private static bool LooksLikeFragmentAnswer(string answer)
    {
        var trimmed = answer.Trim();
        // && binds tighter than ||, so the word limit applies only to the true/false clause.
        if (Regex.IsMatch(trimmed, @"^[A-Ha-h](?:[\.\)]|\s*$)") ||
            TrueFalseAnswerRegex.IsMatch(trimmed) && CountWords(trimmed) <= 3)
        {
            return true;
        }

        var words = Regex.Matches(trimmed, @"[\p{L}']+")
            .Select(static match => match.Value)
            .ToList();
        if (words.Count == 0)
        {
            return true;
        }

        if (words.Count <= 2)
        {
            return true;
        }

        var hasFiniteVerb = words.Any(IsLikelyFiniteVerb);
        if (!hasFiniteVerb && words.Count <= 7)
        {
            return true;
        }

        var hasSentenceEnding = trimmed.EndsWith(".", StringComparison.Ordinal) ||
                                trimmed.EndsWith("!", StringComparison.Ordinal) ||
                                trimmed.EndsWith("?", StringComparison.Ordinal);
        if (hasSentenceEnding)
        {
            return !hasFiniteVerb && words.Count <= 5;
        }

        return !hasFiniteVerb && words.Count <= 8;
    }

    /// <summary>
    /// A fixed list of verbs plus suffix rules. The "-es" and "-ent" suffixes also accept many
    /// nouns and adverbs, so "heures" counts as a verb.
    /// </summary>
    private static bool IsLikelyFiniteVerb(string word)
    {
        var normalized = word.ToLowerInvariant();
        return normalized is "is" or "are" or "was" or "were" or "has" or "have" or
                   "est" or "sont" or "ont" or "ist" or "sind" or "war" or "waren" or "hat" or "haben" or
                   "va" or "vont" or "geht" or "prend" or "prennent" or "nimmt" or
                   "mange" or "mangent" or "isst" or "habite" or "a" or "aime" or "takes" or
                   "lives" or "eats" or "goes" or "says" or "fahrt" or "faehrt" or "macht" ||
               normalized.EndsWith("ed", StringComparison.Ordinal) ||
               normalized.EndsWith("ing", StringComparison.Ordinal) ||
               normalized.EndsWith("es", StringComparison.Ordinal) ||
               normalized.EndsWith("ait", StringComparison.Ordinal) ||
               normalized.EndsWith("ent", StringComparison.Ordinal);
    }

    private static int CountWords(string text)
    {
        return Regex.Matches(text, @"[\p{L}']+").Count;
    }

    /// <summary>
    /// Turns the reason, task type, requested parts and item count into one repair prompt. When no
    /// count was requested, it uses a phrase instead of a number.
    /// </summary>
    private static string BuildStudentPageRepairInstruction(AiTaskRequest request, AiOutputPartOptions outputParts, string invalidReason)
    {
        var requestedCount = request.RequestedItemCount > 0
            ? request.RequestedItemCount.ToString(CultureInfo.InvariantCulture)
            : "the requested number of";
        var taskType = GetParameter(request, "TextComprehensionTaskType") ?? "Text Comprehension";
        return string.Join(Environment.NewLine, [
            $"The previous JSON is invalid because {invalidReason}",
            "Rewrite the JSON using the same schema.",
            $"Task type: {taskType}.",
            $"Requested output parts: StudentPage={outputParts.IncludeStudentPage}; Solution={outputParts.IncludeSolutions}; TeacherNotes={outputParts.IncludeTeacherNotes}; DidacticRemarks={outputParts.IncludeDidacticRemarks}.",
            $"studentPage must contain {requestedCount} numbered source-based comprehension questions/tasks.",
            "Use the provided source text. Do not invent unsupported facts.",
            "Do not create only a name/class/date header.",
            "Do not fill studentPage with underscores.",
            "Do not create a blank worksheet template.",
            "A short Name/Date line is allowed only if it is followed by real numbered tasks.",
            outputParts.IncludeSolutions ? "solution must contain matching expected answers using the same numbering." : "solution may be empty because solutions were not requested. Do not include solution answers.",
            outputParts.IncludeTeacherNotes ? "Include teacherNotes." : "Keep teacherNotes empty because teacher notes were not requested.",
            outputParts.IncludeDidacticRemarks ? "Include didacticRemarks." : "Keep didacticRemarks empty because didactic remarks were not requested.",
            "Return valid JSON only."]);
    }

    /// <summary>
    /// Skips only when the source parameter is 0 or negative; when it is absent, the repair is
    /// still set. It replaces any existing instruction and sets the only-instruction flag for every
    /// caller, including the empty-page case.
    /// </summary>
    private static void RecommendStudentPageRepair(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string invalidReason)
    {
        var usableSourceContextCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount");
        if (usableSourceContextCount is <= 0)
        {
            return;
        }

        result.RepairRecommended = true;
        result.RepairMode = "FullOutputRepair";
        result.RepairAttemptedBecauseStudentPageOnlyInstruction = true;
        result.RepairPromptIncludedOutputOptions = true;
        result.SuggestedRepairInstruction = BuildStudentPageRepairInstruction(request, outputParts, invalidReason);
    }

    /// <summary>
    /// Leaves an existing PatchRepair mode alone and keeps the first instruction written, so
    /// earlier checks take precedence over later ones.
    /// </summary>
    private static void RecommendRepairIfSourceAvailable(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string instruction)
    {
        var usableSourceContextCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount");
        if (usableSourceContextCount is <= 0)
        {
            return;
        }

        result.RepairRecommended = true;
        if (!string.Equals(result.RepairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase))
        {
            result.RepairMode = "FullOutputRepair";
        }

        result.RepairPromptIncludedOutputOptions = true;
        if (string.IsNullOrWhiteSpace(result.SuggestedRepairInstruction))
        {
            result.SuggestedRepairInstruction = instruction;
        }
    }

    /// <summary>
    /// Always records that a patch is available, along with the reasons (skipping a reason already
    /// present as a substring) and the target lines. Only when localized patch repair is enabled
    /// does it switch the mode to PatchRepair and replace the instruction.
    /// </summary>
    private static void MarkPatchRepair(
        AiOutputQualityGuardrailResult result,
        string reason,
        string? targetItems,
        string instruction)
    {
        result.PatchRepairAvailable = true;
        result.PatchRepairEnabled = AiRepairOptions.EnableLocalizedPatchRepair;
        result.PatchRepairSkippedReason = AiRepairOptions.EnableLocalizedPatchRepair
            ? string.Empty
            : "DisabledAfterRegression";
        result.PatchRepairPreservedExistingOutput = AiRepairOptions.EnableLocalizedPatchRepair;
        result.PatchRepairReasons = string.IsNullOrWhiteSpace(result.PatchRepairReasons)
            ? reason
            : result.PatchRepairReasons.Contains(reason, StringComparison.OrdinalIgnoreCase)
                ? result.PatchRepairReasons
                : result.PatchRepairReasons + ", " + reason;
        if (!string.IsNullOrWhiteSpace(targetItems))
        {
            result.PatchRepairTargetItems = string.IsNullOrWhiteSpace(result.PatchRepairTargetItems)
                ? targetItems.Trim()
                : result.PatchRepairTargetItems + Environment.NewLine + targetItems.Trim();
        }

        if (!AiRepairOptions.EnableLocalizedPatchRepair)
        {
            return;
        }

        result.RepairRecommended = true;
        result.RepairMode = "PatchRepair";
        result.RepairPromptIncludedOutputOptions = true;
        result.SuggestedRepairInstruction = instruction;
    }

    /// <summary>
    /// Lists up to five page lines that contain a detected form, or the forms themselves when no
    /// line matches.
    /// </summary>
    private static string BuildAdvancedFormTargetSummary(string studentPage, IReadOnlyList<string> detectedForms)
    {
        var lines = studentPage
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => detectedForms.Any(form => line.Contains(form, StringComparison.OrdinalIgnoreCase)))
            .Take(5)
            .ToList();
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : string.Join(", ", detectedForms.Take(5));
    }

    /// <summary>
    /// Searches the teacher's text fields for any of the section phrases.
    /// </summary>
    private static bool RequestedStructuredParts(AiTaskRequest request)
    {
        var combined = string.Join(" ", new[] { request.UserInstructions, request.ItemsText, request.MustHave, request.OutputFormat, request.LearningObjective }
            .Where(static value => !string.IsNullOrWhiteSpace(value)));
        return RequestedSectionFragments.Any(fragment => combined.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The lowercased page must mention all three groups: global, detail, and a language-focus
    /// word.
    /// </summary>
    private static bool StudentPageContainsRequestedStructure(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return false;
        }

        var normalized = studentPage.ToLowerInvariant();
        var hasGlobal = normalized.Contains("global") || normalized.Contains("gist") || normalized.Contains("overall") || normalized.Contains("globales");
        var hasDetail = normalized.Contains("detail") || normalized.Contains("detailed");
        var hasLanguageFocus = normalized.Contains("language focus") || normalized.Contains("vocabulary") || normalized.Contains("grammar") || normalized.Contains("sprach");
        return hasGlobal && hasDetail && hasLanguageFocus;
    }

    /// <summary>
    /// Every call appends both the code and the message, so duplicates are possible there. Blocking
    /// codes are recorded only for errors and only once each, and Severity is only ever raised.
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
    /// Records the suppression at most once, however often it is called.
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

    /// <summary>
    /// Uses an exact, case-sensitive match, so any other spelling ranks 0 and does not raise
    /// Severity, although Add's blocking check ignores case.
    /// </summary>
    private static int SeverityRank(string severity)
    {
        return severity switch
        {
            "Error" => 2,
            "Warning" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Returns null for a missing or whitespace-only value, which lets callers use "??" defaults.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// Returns null for a missing key or non-integer text; callers must treat null differently from
    /// 0.
    /// </summary>
    private static int? GetIntParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The section flags are recorded, but this class reads only the three counts.
    /// </summary>
    private sealed record MixedListeningItemInfo(
        int ItemCount,
        int GlobalItemCount,
        int DetailItemCount,
        bool HasGlobalSection,
        bool HasDetailSection);
}
