/*
 * Checks an AI-generated worksheet draft against the skeleton named in the request's
 * IntendedSkeletonId parameter, using line-oriented regular expressions over the trimmed student
 * page and solution. Validate hands each known skeleton id to one routine, and each routine counts
 * items, compares them with RequestedItemCount, and records findings through Add. Add appends
 * reason codes and messages, keeps Error codes in a deduplicated blocking list, and only ever
 * raises the overall severity. Most routines finish with RecommendFullRepairIfBlocking, which
 * turns blocking codes into a full-output repair instruction. Validate then builds summary strings
 * and sets IsValid from the accumulated severity.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Guardrail for the dedicated skeleton formats; every method is static and works only on the
/// result object passed in, so one instance can serve any number of drafts.
/// </summary>
public sealed class SkeletonOutputQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Numbered-item line: a marker such as "3.", "3)", "(3)" or "[3]", then whitespace and a
    /// non-space character. With (?m) each line matches at most once, so Matches(...).Count is used
    /// as an item count. "1. Paris is big" matches, but "1.Paris" does not because whitespace must
    /// follow the marker.
    /// </summary>
    private static readonly Regex NumberedLineRegex = new(@"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Numbered question line: the same marker, and the line must end in "?" with only trailing
    /// whitespace after it. "2) Why did he leave?" counts, but an unnumbered "Why did he leave?"
    /// does not.
    /// </summary>
    private static readonly Regex QuestionLineRegex = new(@"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+.+\?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Numbered open-task line: the marker is followed by an imperative task verb in German,
    /// English or Spanish, matched case-insensitively as a whole word. It lets tasks such as "3.
    /// Explain the ending" count as questions even without a question mark.
    /// </summary>
    private static readonly Regex NumberedOpenTaskRegex = new(@"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+(?:beschreibe|erkl\u00E4re|erl\u00E4utere|analysiere|vergleiche|begr\u00FCnde|nenne|beurteile|diskutiere|describe|explain|analyse|analyze|compare|justify|identify|list|discuss|explica|compara|analiza|enumera)\b[^\r\n]+$", RegexOptions.Compiled);
    /// <summary>
    /// Response-label words for true, false and not-in-text in French, English and German; it is
    /// only tested for presence anywhere in the text.
    /// </summary>
    private static readonly Regex TrueFalseLabelRegex = new(@"(?i)\b(?:vrai|faux|true|false|richtig|falsch|wahr|pas\s+dans\s+le\s+texte|not\s+in\s+text|nicht\s+im\s+text)\b", RegexOptions.Compiled);
    /// <summary>
    /// The "false" subset of the labels, tested one solution line at a time to find answers that
    /// mark a statement as false.
    /// </summary>
    private static readonly Regex FalseLabelRegex = new(@"(?i)\b(?:faux|false|falsch)\b", RegexOptions.Compiled);
    private static readonly Regex CorrectionRegex = new(@"(?i)\b(?:correction|correct|en realite|actually|richtig ist|korrekt ist|but|mais)\b", RegexOptions.Compiled);
    private static readonly Regex AnswerLeakRegex = new(@"(?i)\b(?:answer key|correct answer|solution|loesung|lösung|ordre correct|correct order|reihenfolge)\b", RegexOptions.Compiled);
    /// <summary>
    /// Blank marker: three or more underscores, three or more dots, or empty square brackets or
    /// parentheses. An ordinary "..." ellipsis therefore also counts as a blank.
    /// </summary>
    private static readonly Regex BlankRegex = new(@"_{3,}|\.{3,}|\[\s*\]|\(\s*\)", RegexOptions.Compiled);
    /// <summary>
    /// Item-like line for Who Says What: a bullet, a numbered marker or an opening quote character,
    /// followed by at least three more characters.
    /// </summary>
    private static readonly Regex WhoSaysWhatItemLikeLineRegex = new(@"(?im)^\s*(?:[-*]\s+|(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+|[""']).{3,}$", RegexOptions.Compiled);
    /// <summary>
    /// Multiple-choice option line: an optional bullet, then a letter A–F followed by ".", ")" or
    /// ":", or a letter in parentheses, then text. Two or more matches are read as a quiz format.
    /// </summary>
    private static readonly Regex OptionLineRegex = new(@"(?m)^\s*(?:[-*]\s*)?(?:[A-Fa-f][\.\):]|\([A-Fa-f]\))\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// French inversion question form: a word of two or more letters, a hyphen, an optional "t-",
    /// then a subject pronoun. In "Où habite-t-il ?" the match is "habite-t-il".
    /// </summary>
    private static readonly Regex FrenchInversionQuestionRegex = new(@"(?i)\b[\p{L}]{2,}-(?:t-)?(?:il|elle|on|ils|elles|tu|vous|nous)\b", RegexOptions.Compiled);
    /// <summary>
    /// Worksheet header labels such as name, class, date or first name, each followed by a colon.
    /// </summary>
    private static readonly Regex HeaderOnlyLabelRegex = new(@"(?i)\b(nom|name|classe|class|date|datum|prenom|pr(?:\u00E9|e)nom|vorname|nachname)\s*:", RegexOptions.Compiled);
    /// <summary>
    /// Speaker-item line: an optional numbered marker, then a "qui dit" cue, a span of four or more
    /// characters between quote characters, or four or more characters ending in "?".
    /// </summary>
    private static readonly Regex SpeakerItemRegex = new(@"(?im)^\s*(?:(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*)?(?:qui\s+dit\s*:?\s*|[""\u00C2«].{3,}[""\u00C2»]|\S.{3,}\?)", RegexOptions.Compiled);
    /// <summary>
    /// Solution mapping line: a numbered marker, an optional colon, and then a single speaker label
    /// with nothing after it. "3. Marie" matches, but "3. Marie says hello" does not.
    /// </summary>
    private static readonly Regex SpeakerMappingRegex = new(@"(?im)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s*:?\s*(?:[A-Z][\p{L}'-]{1,}|Speaker\s*(?:\d+|[A-Z])|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Interviewer|Student|Teacher|[A-Z])\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Lettered event line: a letter marker with "." or ")", or with brackets, then text of at
    /// least five characters in total.
    /// </summary>
    private static readonly Regex LetteredEventRegex = new(@"(?m)^\s*(?:[A-Za-z][\.\)]|[\(\[]?[A-Za-z][\)\]])\s+\S.{4,}$", RegexOptions.Compiled);
    /// <summary>
    /// Numbered event line, using the same minimum of five characters after the marker.
    /// </summary>
    private static readonly Regex NumberedEventRegex = new(@"(?m)^\s*(?:\d+[\.\)]|[\(\[]\d+[\)\]])\s+\S.{4,}$", RegexOptions.Compiled);
    /// <summary>
    /// Revealed order, in one of two forms. The first is an order keyword followed by at least two
    /// letters or numbers joined by ",", "&gt;" or "-", as in "correct order: B, A, C". The second,
    /// multiline from that point on, is a whole line holding three or more letters A–H joined the
    /// same way, as in "B &gt; D &gt; A".
    /// </summary>
    private static readonly Regex SequencingOrderRegex = new(@"(?i)\b(?:ordre\s+correct|correct\s+order|reihenfolge|order)\b\s*:?\s*(?:[A-H](?:\s*[,>\-]\s*[A-H]){1,}|\d+(?:\s*[,>\-]\s*\d+){1,})|(?m)^\s*[A-H](?:\s*[,>\-]\s*[A-H]){2,}\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Labeled field line: a short label, or a lettered label, then a colon, then nothing, a blank,
    /// or one token with no spaces. "Place: ____" matches, but "Place: the old harbour" does not.
    /// </summary>
    private static readonly Regex NoteTakingFieldRegex = new(@"(?im)^\s*(?:[-*]\s*)?(?:[\p{L}][\p{L}\s'/-]{1,42}|[A-Ha-h][\.\)]\s*[\p{L}][^:\r\n]{1,42})\s*:\s*(?:_{2,}|\.{2,}|\[\s*\]|\(\s*\)|\S+)?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Category heading line: an optional number, then one capitalised word of at least three
    /// letters alone on the line, such as "Characters".
    /// </summary>
    private static readonly Regex NoteTakingCategoryRegex = new(@"(?m)^\s*(?:\d+[\.\)]\s*)?[A-Z][\p{L}'-]{2,}\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Numbered cloze sentence: at least four characters, then two or more underscores inside the
    /// sentence, with no colon anywhere on the line. "1. The cat sat on the __ ." matches.
    /// </summary>
    private static readonly Regex ClozeSentenceRegex = new(@"(?m)^\s*\d+[\.\)]\s+[^:\r\n]{4,}_{2,}[^:\r\n]*[\.!?]?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Board-plan structure: any arrow, any colon, or a line that begins with a bullet, a number
    /// marker or a capital-letter marker. A single hit is enough.
    /// </summary>
    private static readonly Regex BoardPlanStructureRegex = new(@"(?m)(?:->|=>|:|^\s*(?:[-*]|\d+[\.\)]|[A-Z][\.\)]))", RegexOptions.Compiled);
    /// <summary>
    /// Timeline event line: an optional marker, then a three- or four-digit number, a day/month
    /// style date, "day/phase/step N", or a sequencing word, followed by text. "- 1789 the Bastille
    /// falls" matches.
    /// </summary>
    private static readonly Regex TimelineEventRegex = new(@"(?im)^\s*(?:[-*]|\d+[\.\)]|[A-Z][\.\)])?\s*(?:\d{3,4}|\d{1,2}[./-]\d{1,2}(?:[./-]\d{2,4})?|day\s+\d+|phase\s+\d+|step\s+\d+|before|after|then|zuerst|danach|anschliessend|jahr|monat)\b.+", RegexOptions.Compiled);
    /// <summary>
    /// Comparison cues: comparison keywords in English or German, "A:"/"B:" labels, or any pipe
    /// character, which covers Markdown tables.
    /// </summary>
    private static readonly Regex ComparisonStructureRegex = new(@"(?im)\b(?:compare|comparison|criterion|criteria|similarit|difference|versus|vs\.?|vergleich|kriterium|gemeinsam|unterschied|gegenueberstellung|A\s*:|B\s*:)\b|[|]", RegexOptions.Compiled);
    /// <summary>
    /// Exercise-format drift for board plans: fill-in, cloze, multiple-choice or true/false
    /// instructions, or a run of three or more underscores.
    /// </summary>
    private static readonly Regex BoardPlanExerciseDriftRegex = new(@"(?im)\b(?:fill\s+in|gap-fill|cloze|multiple\s+choice|choose\s+the\s+correct|answer\s+the\s+questions|beantworte\s+die\s+fragen|lueckentext|l[üu]ckentext|erg[aä]nze|kreuze\s+an|vrai\s*/\s*faux|true\s*/\s*false)\b|_{3,}", RegexOptions.Compiled);
    /// <summary>
    /// Source-profile field labels in English or German followed by a colon. They may appear
    /// anywhere in a line, so each label occurrence is one match.
    /// </summary>
    private static readonly Regex SourceProfileFieldRegex = new(@"(?im)\b(?:type\s+of\s+source|source\s+type|author|speaker|creator|date|context|topic|audience|perspective|position|intention|purpose|key\s+information|reliability|limitations|quelle|quellenart|autor|verfasser|datum|kontext|adressat|perspektive|intention|aussage|zuverlaessigkeit)\b\s*:", RegexOptions.Compiled);
    /// <summary>
    /// Answer-like source field: a line that starts with a field label and colon and then carries
    /// at least eight characters. The content must not be a blank marker or a "not stated" style
    /// phrase. "Author: Otto von Bismarck" counts, but "Author: ____" and "Author: not stated" do
    /// not.
    /// </summary>
    private static readonly Regex SourceProfileAnswerLikeFieldRegex = new(@"(?im)^\s*(?:[-*]\s*)?(?:type\s+of\s+source|source\s+type|author|speaker|creator|date|time|context|topic|people|persons?|audience|perspective|position|intention|purpose|key\s+information|what\s+the\s+source\s+tells|quelle|quellenart|autor|verfasser|datum|zeit|kontext|thema|personen|beteiligte|adressat|perspektive|intention|zweck|aussage)\s*:\s*(?!_{2,}|\.{2,}|\[\s*\]|\(\s*\)|$)(?!not\s+stated\b)(?!nicht\s+genannt\b)(?!nicht\s+angegeben\b).{8,}$", RegexOptions.Compiled);
    /// <summary>
    /// Cause-effect cues: causal keywords in English or German, or an arrow.
    /// </summary>
    private static readonly Regex CauseEffectStructureRegex = new(@"(?im)\b(?:cause|effect|consequence|trigger|because|therefore|leads\s+to|causes?|ursache|folge|wirkung|ausloeser|konsequenz)\b|->|=>", RegexOptions.Compiled);
    /// <summary>
    /// Thesis/evidence/explanation labels, each followed by a colon.
    /// </summary>
    private static readonly Regex ThesisEvidenceExplanationRegex = new(@"(?im)\b(?:thesis|claim|evidence|quote|source\s+detail|explanation|link\s+back|these|behauptung|beleg|zitat|erklaerung)\b\s*:", RegexOptions.Compiled);
    /// <summary>
    /// Explicit hint-level label: optional heading hashes, bullet or bold marker, then either a
    /// label with a number ("Hint 2") or a number with a label or support phrase ("2. small
    /// nudge").
    /// </summary>
    private static readonly Regex GraduatedHintRegex = new(@"(?im)^\s*(?:#{1,6}\s*)?(?:[-*]\s*)?(?:\*\*)?\s*(?:(?:hint|hinweis|hilfe|hilfestufe|tipp|level|niveau|schritt)\s*\d+|\d+[\.\)]\s*(?:hint|hinweis|hilfe|hilfestufe|tipp|level|niveau|schritt|small\s+nudge|more\s+support|strong\s+support|almost\s+there|kleiner\s+tipp|mehr\s+hilfe|starke\s+hilfe|fast\s+geschafft))\b", RegexOptions.Compiled);
    /// <summary>
    /// Level keywords for the three-level version. CountThreeLevels maps them to support, standard
    /// and challenge tiers.
    /// </summary>
    private static readonly Regex ThreeLevelVersionRegex = new(@"(?im)\b(?:level\s*1|level\s*2|level\s*3|support|standard|challenge|easier|harder|niveau\s*1|niveau\s*2|niveau\s*3|unterstuetzung|basis|herausforderung)\b", RegexOptions.Compiled);

    /// <summary>
    /// Matches on the material type alone and ignores taskKind. It succeeds when any listed
    /// fragment occurs as a case-insensitive substring, so "Reading comprehension B1" qualifies
    /// twice over.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind)
    {
        return materialType.Contains("comprehension", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("question", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("listening", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("reading", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("explanation", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("notebook", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("board", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("timeline", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("comparison", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("source profile", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("cause-effect", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("thesis", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("graduated hints", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("three-level", StringComparison.OrdinalIgnoreCase);
    }

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        // Skeleton checks run only when the request names a skeleton. Without one the draft is
        // accepted at Info without the base metadata.
        var skeletonId = GetParameter(request, "IntendedSkeletonId");
        if (string.IsNullOrWhiteSpace(skeletonId))
        {
            return new AiOutputQualityGuardrailResult { IsValid = true, Severity = "Info" };
        }

        // Starts from a valid Info result that already carries the requested counts and part
        // summaries, so every finding is added to it.
        var result = CreateBaseResult(request);
        // Both texts are trimmed and null becomes empty, so the routines below can call regex and
        // string methods without further null checks.
        var studentPage = draft.StudentPage?.Trim() ?? string.Empty;
        var solution = draft.Solution?.Trim() ?? string.Empty;
        // Decides, among other things, whether a solution is expected. That choice separates a
        // missing-solution warning from a suppressed note.
        var outputParts = AiOutputPartOptions.FromRequest(request);

        // An id that matches no case runs no checks, and the result stays valid at Info severity.
        switch (skeletonId)
        {
            case "true-false-not-in-text-v0":
                ValidateTrueFalse(result, request, outputParts, studentPage, solution);
                break;
            case "short-answer-questions-v0":
                ValidateQuestionSkeleton(result, request, outputParts, studentPage, solution, shortAnswer: true);
                break;
            case "open-questions-v0":
                ValidateQuestionSkeleton(result, request, outputParts, studentPage, solution, shortAnswer: false);
                break;
            case "who-says-what-v0":
                ValidateWhoSaysWhat(result, request, outputParts, studentPage, solution);
                break;
            case "sequencing-v0":
                ValidateSequencing(result, request, outputParts, studentPage, solution);
                break;
            case "note-taking-table-v0":
                ValidateNoteTaking(result, request, outputParts, studentPage, solution);
                break;
            case "notebook-entry-v0":
            case "source-profile-v0":
            case "board-plan-v0":
            case "explanation-v0":
            case "timeline-v0":
            case "comparison-table-v0":
            case "cause-effect-chain-v0":
            case "thesis-evidence-explanation-v0":
            case "graduated-hints-v0":
            case "three-level-version-v0":
                // The third-wave skeletons are checked on the student page only; the solution is
                // not inspected for them.
                ValidateThirdWaveSkeleton(result, request, skeletonId, studentPage);
                break;
        }

        // Blocking codes are the deduplicated Error codes. Warning reasons are all other codes,
        // and Except also removes repeats, so a code added twice as a Warning is listed once.
        result.SkeletonGuardrailReasons = string.Join(", ", result.BlockingReasonCodes);
        result.SkeletonWarningReasons = string.Join(", ", result.ReasonCodes.Except(result.BlockingReasonCodes, StringComparer.OrdinalIgnoreCase));
        // IsValid comes only from the highest severity recorded. One Error from any check makes
        // the draft invalid, while any number of Warnings still leaves it valid.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Apart from an empty student page, which is an Error, every finding here is a Warning. Only
    /// emptiness can block a third-wave skeleton, and the source-profile branch may still request a
    /// repair without invalidating the draft.
    /// </summary>
    private static void ValidateThirdWaveSkeleton(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string skeletonId,
        string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            Add(result, "Error", "ThirdWaveStudentPageEmpty", "third-wave skeleton studentPage is empty.");
            return;
        }

        switch (skeletonId)
        {
            case "source-profile-v0":
                // Counts label occurrences rather than distinct labels. "Author:", "Date:" and
                // "Context:" give 3 and no warning, while a page with only "Author:" and "Date:"
                // gives 2 and warns.
                var sourceFieldCount = SourceProfileFieldRegex.Matches(studentPage).Count;
                if (sourceFieldCount < 3)
                {
                    Add(result, "Warning", "SourceProfileStructureWeakWarning", "source profile structure is weak; accepted for prototype teacher editing.");
                }

                // Leaked answers are checked only when the teacher's text asks for a student
                // template. Two or more filled fields are then treated as answers placed on the
                // student page.
                if (TeacherRequestedSourceProfileTemplate(request) &&
                    SourceProfileAnswerLikeFieldRegex.Matches(studentPage).Count >= 2)
                {
                    Add(result, "Warning", "SourceProfileAnswersLeakedToStudentPage", "source profile template request appears to contain filled source-fact answers in studentPage.");
                    // Sets the repair fields directly, because a Warning never triggers
                    // RecommendFullRepairIfBlocking. The repair is suggested while the draft stays
                    // valid.
                    result.RepairRecommended = true;
                    result.RepairMode = "FullOutputRepair";
                    result.RepairPromptIncludedOutputOptions = true;
                    result.SuggestedRepairInstruction = "Rewrite Source Profile as a student template: keep studentPage fields blank with prompts/sentence starters only, and move filled model answers into solution. Return valid JSON only.";
                }
                break;
            case "cause-effect-chain-v0":
                // The detected link count feeds both the reported item count and the drift check
                // below.
                var causeEffectLinkCount = CountCauseEffectLinks(studentPage);
                result.DetectedStudentItemCount = causeEffectLinkCount;
                if (!CauseEffectStructureRegex.IsMatch(studentPage))
                {
                    Add(result, "Warning", "CauseEffectStructureWeakWarning", "cause-effect chain structure is weak; accepted for prototype teacher editing.");
                }

                // Drift is checked only when a count was requested and at least one link was
                // found. With 4 requested and 3 arrows the warning is added; with 0 links it is
                // skipped.
                if (request.RequestedItemCount > 0 && causeEffectLinkCount > 0 && causeEffectLinkCount != request.RequestedItemCount)
                {
                    Add(result, "Warning", "CauseEffectItemCountDriftWarning", "cause-effect link count differs from the requested count; accepted for prototype teacher editing.");
                }
                break;
            case "explanation-v0":
                // Two or more numbered questions, any blank, or two or more option lines mean the
                // explanation looks like a quiz.
                if (QuestionLineRegex.Matches(studentPage).Count >= 2 || BlankRegex.IsMatch(studentPage) || OptionLineRegex.Matches(studentPage).Count >= 2)
                {
                    Add(result, "Warning", "ThirdWaveWrongTaskFormatWarning", "explanation skeleton appears to drift toward quiz/task format.");
                }
                break;
            case "notebook-entry-v0":
                // Unlike explanations, notebook entries may contain blanks, so only questions and
                // options are counted.
                if (QuestionLineRegex.Matches(studentPage).Count >= 2 || OptionLineRegex.Matches(studentPage).Count >= 2)
                {
                    Add(result, "Warning", "ThirdWaveWrongTaskFormatWarning", "notebook entry skeleton appears to drift toward quiz/task format.");
                }
                break;
            case "board-plan-v0":
                // The structure check is very lenient: one arrow, colon or marker-led line is
                // enough to pass.
                if (!BoardPlanStructureRegex.IsMatch(studentPage))
                {
                    Add(result, "Warning", "BoardPlanStructureWeakWarning", "board plan structure is weak; accepted for prototype teacher editing.");
                }

                // Either an exercise instruction, a blank run, or three or more numbered questions
                // marks drift. It is still only a Warning.
                if (BoardPlanExerciseDriftRegex.IsMatch(studentPage) || QuestionLineRegex.Matches(studentPage).Count >= 3)
                {
                    Add(result, "Warning", "BoardPlanLooksLikeExerciseWarning", "board plan appears to drift toward worksheet/exercise format; accepted as warning-only for prototype teacher editing.");
                }
                break;
            case "timeline-v0":
                var timelineItemCount = TimelineEventRegex.Matches(studentPage).Count;
                result.DetectedStudentItemCount = timelineItemCount;
                // Warns only when the page has neither timeline-like lines nor any numbered lines.
                // Numbered lines alone are accepted as events.
                if (timelineItemCount == 0 && NumberedLineRegex.Matches(studentPage).Count == 0)
                {
                    Add(result, "Warning", "ThirdWaveWrongTaskFormatWarning", "timeline skeleton does not clearly show event-like lines.");
                }

                // The count comparison uses only the timeline-pattern lines, not the numbered
                // fallback.
                if (request.RequestedItemCount > 0 && timelineItemCount > 0 && timelineItemCount != request.RequestedItemCount)
                {
                    Add(result, "Warning", "TimelineItemCountDriftWarning", "timeline event count differs from the requested count; accepted for prototype teacher editing.");
                }
                break;
            case "comparison-table-v0":
                // Rows are counted as numbered lines, so a pipe table with no numbered lines gives
                // 0 and skips the drift check.
                var comparisonItemCount = NumberedLineRegex.Matches(studentPage).Count;
                result.DetectedStudentItemCount = comparisonItemCount;
                if (!ComparisonStructureRegex.IsMatch(studentPage))
                {
                    Add(result, "Warning", "ThirdWaveWrongTaskFormatWarning", "comparison table skeleton does not clearly show comparison structure.");
                }

                if (request.RequestedItemCount > 0 && comparisonItemCount > 0 && comparisonItemCount != request.RequestedItemCount)
                {
                    Add(result, "Warning", "ComparisonRowCountDriftWarning", "comparison row count differs from the requested count; accepted for prototype teacher editing.");
                }
                break;
            case "thesis-evidence-explanation-v0":
                if (ThesisEvidenceExplanationRegex.Matches(studentPage).Count < 3)
                {
                    Add(result, "Warning", "ThesisEvidenceExplanationStructureWeakWarning", "thesis-evidence-explanation structure is weak; accepted for prototype teacher editing.");
                }
                break;
            case "graduated-hints-v0":
                var hintLevelMetrics = CountHintLevels(studentPage);
                var hintLevelCount = hintLevelMetrics.Count;
                result.DetectedStudentItemCount = hintLevelCount;
                // The requested level count defaults to 3 when the request sets none. The drift
                // check below still compares against the raw RequestedItemCount.
                result.GraduatedHintsRequestedLevelCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : 3;
                result.GraduatedHintsDetectedLevelCount = hintLevelCount;
                result.GraduatedHintsCountPatternsMatched = hintLevelMetrics.PatternsMatched;
                // Fewer than two detected levels warns, whatever the requested count is.
                if (hintLevelCount < 2)
                {
                    Add(result, "Warning", "GraduatedHintsLevelCountDriftWarning", "graduated hints do not clearly show multiple hint levels; accepted for prototype teacher editing.");
                }

                if (request.RequestedItemCount > 0 && hintLevelCount > 0 && hintLevelCount != request.RequestedItemCount)
                {
                    // A mismatch is reported only for counts taken from explicit hint labels.
                    // Counts from generic numbered sections only set a suppression flag, because
                    // any numbered list could produce them.
                    if (hintLevelMetrics.Confident)
                    {
                        Add(result, "Warning", "GraduatedHintsLevelCountDriftWarning", "hint level count differs from the requested count; accepted for prototype teacher editing.");
                    }
                    else
                    {
                        result.GraduatedHintsLevelCountWarningSuppressed = true;
                    }
                }
                break;
            case "three-level-version-v0":
                // Counts distinct tiers (support, standard, challenge), so the result is between 0
                // and 3. Any value other than 3 warns.
                var levelCount = CountThreeLevels(studentPage);
                result.DetectedStudentItemCount = levelCount;
                if (levelCount != 3)
                {
                    Add(result, "Warning", "ThreeLevelVersionLevelCountDriftWarning", "three-level version does not clearly show exactly three levels; accepted for prototype teacher editing.");
                }
                break;
        }
    }

    private static void ValidateTrueFalse(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        // Statement and question counts run on what StudentTaskTextScope.Extract returns, not on
        // the whole page.
        studentPage = StudentTaskTextScope.Extract(studentPage);

        var statementCount = NumberedLineRegex.Matches(studentPage).Count;
        result.DetectedStudentItemCount = statementCount;
        // Fewer than two numbered lines blocks the draft; a single statement is not enough for a
        // True/False set.
        if (statementCount < 2)
        {
            Add(result, "Error", "TrueFalseMissingStatements", "True/False skeleton needs at least two declarative statements.");
        }

        // Allows at most a quarter as many question lines as statements, rounded down. 8
        // statements tolerate 2 question lines, while 3 statements tolerate none, so a single
        // numbered question errors.
        if (QuestionLineRegex.Matches(studentPage).Count > Math.Max(0, statementCount / 4))
        {
            Add(result, "Error", "TrueFalseQuestionsInsteadOfStatements", "True/False skeleton contains ordinary questions instead of declarative statements.");
        }

        // Labels may appear on the student page or in the solution. The check errors only when
        // both lack them.
        if (!TrueFalseLabelRegex.IsMatch(studentPage) && !TrueFalseLabelRegex.IsMatch(solution))
        {
            Add(result, "Error", "TrueFalseMissingLabels", "True/False labels are missing.");
        }

        // Only a Warning: heading-style answer labels on the student page do not block on their
        // own.
        if (LooksLikeAnswerLeak(studentPage))
        {
            Add(result, "Warning", "TrueFalseAnswerLeakage", "studentPage appears to include an answer key.");
        }

        ValidateSolutionCount(result, request, outputParts, solution, "MissingSolution", "SolutionCountMismatch");

        // Looks for a solution line that carries a false label and, once the label is removed,
        // fewer than three words. "3. Faux" leaves 0 words and warns, while "3. Faux – il habite à
        // Lyon" leaves 4 and passes.
        if (outputParts.IncludeSolutions &&
            solution.Split('\n').Any(line =>
                FalseLabelRegex.IsMatch(line) &&
                Regex.Matches(FalseLabelRegex.Replace(line, ""), @"\p{L}+").Count < 3))
        {
            Add(result, "Warning", "TrueFalseMissingCorrection", "false True/False answers should include a brief correction when feasible.");
        }

        // Runs last so it sees every Error added above. It does nothing if none was added.
        RecommendFullRepairIfBlocking(result, outputParts, "Rewrite as numbered source-based declarative True/False statements with visible response labels. Keep correct labels and false-item corrections only in solution. Return valid JSON only.");
    }

    private static void ValidateQuestionSkeleton(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution,
        bool shortAnswer)
    {
        studentPage = StudentTaskTextScope.Extract(studentPage);

        // A line counts as a question if it is a numbered question or a numbered open-task
        // instruction. Blank lines are dropped before counting.
        var questionCount = studentPage
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Count(line => QuestionLineRegex.IsMatch(line) || NumberedOpenTaskRegex.IsMatch(line));

        result.DetectedStudentItemCount = questionCount;
        result.TeacherMustHaveEstCeQueDetected = TeacherMustHaveEstCeQue(request);
        result.TeacherMustNotHaveInversionDetected = TeacherMustNotHaveInversion(request);
        // The same checks serve both question skeletons; only the reason codes differ, so
        // downstream code can tell the two apart.
        var missingCode = shortAnswer ? "ShortAnswerMissingQuestions" : "OpenQuestionsMissingQuestions";
        var leakCode = shortAnswer ? "ShortAnswerAnswersOnly" : "OpenQuestionsAnswersOnly";
        var answerLeakCode = shortAnswer ? "ShortAnswerAnswerLeakage" : "OpenQuestionsAnswerLeakage";
        var solutionCountCode = shortAnswer ? "ShortAnswerSolutionCountMismatch" : "OpenQuestionsSolutionMissing";
        // With no detected questions the draft is blocked. If the solution holds numbered or
        // question lines, a second code records that the questions were placed in the wrong
        // section.
        if (questionCount == 0)
        {
            Add(result, "Error", missingCode, "question skeleton needs real numbered questions in studentPage.");
            if (QuestionLineRegex.IsMatch(solution) || NumberedLineRegex.IsMatch(solution))
            {
                Add(result, "Error", leakCode, "questions appear to be only in solution.");
            }
        }

        if (LooksLikeAnswerLeak(studentPage))
        {
            Add(result, "Warning", answerLeakCode, "studentPage appears to reveal answers.");
        }

        // Options or blanks mean a multiple-choice or cloze format. The missing-questions code is
        // reused, and Add keeps it only once in the blocking list.
        if (OptionLineRegex.Matches(studentPage).Count >= 2 || BlankRegex.IsMatch(studentPage))
        {
            Add(result, "Error", missingCode, "question skeleton was generated in the wrong task format.");
        }

        // Style and completeness checks use the scoped student page and the question count found
        // above.
        ValidateQuestionStyleConstraints(result, request, studentPage);
        ValidateQuestionListCompleteness(result, request, studentPage, solution, questionCount);

        if (!shortAnswer)
        {
            // Open questions also check numbering against the solution. Issues starting with
            // "MissingSolution:" map to the solution-missing code, all others to the numbering
            // code, and all of them block.
            var numberingIssues = OpenQuestionNumberingGuardrail.Validate(studentPage, solution, outputParts.IncludeSolutions);
            foreach (var issue in numberingIssues)
            {
                Add(result,
                    "Error",
                    issue.StartsWith("MissingSolution:", StringComparison.Ordinal)
                        ? "OpenQuestionsSolutionMissing"
                        : "OpenQuestionsNumberingInvalid",
                    "Open Questions numbering/solution correspondence: " + issue);
            }
        }

        // The solution count runs after the open-question checks. For open questions its mismatch
        // code equals the solution-missing code above, so both kinds of issue share one code.
        ValidateSolutionCount(result, request, outputParts, solution, "MissingSolution", solutionCountCode);

        RecommendFullRepairIfBlocking(result, outputParts, shortAnswer
            ? "Rewrite as numbered short-answer questions in studentPage and put only short expected answers in solution. Return valid JSON only."
            : "Rewrite as numbered open questions in studentPage and put only expected/model answers in solution. Return valid JSON only.");
    }

    private static void ValidateWhoSaysWhat(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        // Shape metrics from the detector drive most decisions below. The student page here is not
        // scoped first, unlike in the question skeletons.
        var shapeMetrics = WhoSaysWhatShapeDetector.Analyze(studentPage, solution, outputParts.IncludeSolutions);
        // Takes the larger of the two counts, so utterance-only pages still report items.
        var studentItemCount = Math.Max(shapeMetrics.StudentItemCount, shapeMetrics.NumberedUtteranceCount);
        // Flags arrive as strings and count only when they equal "True" ignoring case. Missing,
        // blank or other values read as false.
        var speakerCueFlexActive = string.Equals(GetParameter(request, "SpeakerPrepassEnabled"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        var speakerCueMode = GetParameter(request, "SpeakerPrepassMode") ?? string.Empty;
        var speakerCanCreateWhoSaysWhat = string.Equals(GetParameter(request, "SpeakerPrepassCanCreateWhoSaysWhat"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        // A missing or non-integer candidate count becomes 0.
        var whoSaysWhatCandidateCount = GetIntParameter(request, "WhoSaysWhatCandidateCount") ?? 0;
        var whoSaysWhatFallbackEligible = string.Equals(GetParameter(request, "WhoSaysWhatCanBuildDeterministicFallback"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        // Prefers suggested labels, then detected speakers. GetParameter returns null for blank
        // values, so a blank suggestion falls through too.
        var suggestedSpeakerLabels = GetParameter(request, "SpeakerPrepassSuggestedSpeakerLabels") ??
                                     GetParameter(request, "SpeakerPrepassDetectedSpeakers") ??
                                     string.Empty;

        ApplyWhoSaysWhatMetrics(result, request, outputParts, shapeMetrics, whoSaysWhatCandidateCount, whoSaysWhatFallbackEligible);
        result.DetectedStudentItemCount = studentItemCount;
        result.WhoSaysWhatMinimalSanityValidationUsed = true;
        // Speaker-cue fields are recorded only when the speaker prepass ran. If it cannot create
        // the task, the no-cue severity is Info and the mode is helper-only.
        if (speakerCueFlexActive)
        {
            result.SpeakerCueMode = speakerCueMode;
            result.DetectedSpeakerLabels = suggestedSpeakerLabels;
            result.SpeakerMatchingNoSpeakerCuesSeverity = speakerCanCreateWhoSaysWhat ? "None" : "Info";
            result.SpeakerCueFlexModeUsed = speakerCanCreateWhoSaysWhat ? "SpeakerPrepassAccepted" : "SpeakerPrepassHelperOnly";
        }

        // The else-if chain records at most one of these three errors, with an empty page taking
        // precedence over the wrong-format and missing-item checks.
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            Add(result, "Error", "WhoSaysWhatStudentPageEmpty", "Who Says What studentPage is empty.");
        }
        else if (LooksLikeWrongGeneralComprehension(shapeMetrics, studentPage, solution, whoSaysWhatFallbackEligible))
        {
            Add(result, "Error", "WrongTaskFormatGeneralComprehension", "Who Says What output appears to be ordinary comprehension questions with content answers.");
        }
        else if (!HasMinimalWhoSaysWhatItemShape(shapeMetrics, studentPage))
        {
            Add(result, "Error", "WhoSaysWhatNoNumberedItems", "Who Says What studentPage does not contain an item-like task line.");
        }

        // Leakage is checked independently of the chain above, so it can add a second blocking
        // code.
        if (shapeMetrics.HasAnswerLeakage)
        {
            Add(result, "Error", "WhoSaysWhatStrongAnswerLeakage", "Who Says What studentPage strongly reveals speaker answers.");
        }

        // When solutions are requested, an empty solution is only a Warning. When they are not
        // requested, a blank solution is recorded as suppressed.
        if (outputParts.IncludeSolutions)
        {
            result.DetectedSolutionItemCount = shapeMetrics.SolutionMappingCount;
            if (string.IsNullOrWhiteSpace(solution))
            {
                Add(result, "Warning", "WhoSaysWhatSolutionEmptyWarning", "Who Says What solution is empty; accepted for alpha teacher editing.");
            }
        }
        else if (string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        var minimalShapePresent = HasMinimalWhoSaysWhatItemShape(shapeMetrics, studentPage);
        var hasStrongBlockingReason = result.BlockingReasonCodes.Count > 0;
        // Accepted means no blocking code, a minimal item shape, and a non-blank solution whenever
        // solutions were requested.
        var acceptedAsValidShape = !hasStrongBlockingReason && minimalShapePresent && (!outputParts.IncludeSolutions || !string.IsNullOrWhiteSpace(solution));
        // When the prepass cannot create the task and the primary source is flagged "False" for
        // speaker cues, the speaker fields are overwritten from the output itself. Generic labels
        // set mode "Generic"; otherwise the mode is "OutputOnly".
        if (!speakerCanCreateWhoSaysWhat &&
            string.Equals(GetParameter(request, "TextComprehensionPrimarySourceHasSpeakerCues"), bool.FalseString, StringComparison.OrdinalIgnoreCase) &&
            HasMinimalWhoSaysWhatItemShape(shapeMetrics, studentPage))
        {
            result.SpeakerMatchingNoSpeakerCuesSeverity = "Info";
            result.SpeakerCueFlexModeUsed = "SpeakerPrepassHelperOnly";
            result.SpeakerCueMode = OutputHasGenericSpeakers(studentPage, solution) ? "Generic" : "OutputOnly";
            result.DetectedSpeakerLabels = ExtractSpeakerLabels(solution);
        }
        result.WhoSaysWhatAcceptedAsValidShape = acceptedAsValidShape;
        // Accepted with warnings means accepted, plus at least one non-blocking reason code.
        result.WhoSaysWhatAcceptedWithWarnings = acceptedAsValidShape &&
                                                 result.ReasonCodes.Except(result.BlockingReasonCodes, StringComparer.OrdinalIgnoreCase).Any();
        // Accepted drafts report "MinimalSanity"; rejected ones get a basis from their blocking
        // codes.
        result.WhoSaysWhatFinalAcceptanceBasis = result.WhoSaysWhatAcceptedAsValidShape ? "MinimalSanity" : ResolveWhoSaysWhatInvalidBasis(result);
        result.WhoSaysWhatFailureReasonsAfterFallback = result.BlockingReasonSummary;

        // The repair instruction is only set if blocking codes were added above.
        RecommendFullRepairIfBlocking(result, outputParts, "Rewrite as Who Says What with quoted utterances or statements in studentPage and only speaker mappings in solution. Return valid JSON only.");
    }

    /// <summary>
    /// Any single positive signal is enough: a detector count of one or more, or one matching line
    /// anywhere on the page.
    /// </summary>
    private static bool HasMinimalWhoSaysWhatItemShape(WhoSaysWhatShapeMetrics metrics, string studentPage)
    {
        return metrics.StudentItemCount >= 1 ||
               metrics.NumberedUtteranceCount >= 1 ||
               metrics.QuoteItemCount >= 1 ||
               metrics.QuiDitItemCount >= 1 ||
               metrics.WhoSaysItemCount >= 1 ||
               metrics.StatementMatchingItemCount >= 1 ||
               WhoSaysWhatItemLikeLineRegex.IsMatch(studentPage) ||
               SpeakerItemRegex.IsMatch(studentPage);
    }

    /// <summary>
    /// Every condition must hold. Questions without instruction, mappings, quotes, speaker choices
    /// or generic speaker labels look like ordinary comprehension. A buildable fallback disables
    /// the check entirely.
    /// </summary>
    private static bool LooksLikeWrongGeneralComprehension(
        WhoSaysWhatShapeMetrics metrics,
        string studentPage,
        string solution,
        bool fallbackCanBuild)
    {
        return !fallbackCanBuild &&
               metrics.OrdinaryQuestionCount > 0 &&
               !metrics.InstructionPresent &&
               metrics.SolutionMappingCount == 0 &&
               metrics.QuoteItemCount == 0 &&
               metrics.SpeakerChoiceCount == 0 &&
               !OutputHasGenericSpeakers(studentPage, solution);
    }

    /// <summary>
    /// Checks blocking codes in a fixed priority: empty, then leakage, then wrong format. Any other
    /// blocking code also maps to "InvalidWrongFormat", and no blocking code gives "MinimalSanity".
    /// </summary>
    private static string ResolveWhoSaysWhatInvalidBasis(AiOutputQualityGuardrailResult result)
    {
        if (result.BlockingReasonCodes.Contains("WhoSaysWhatStudentPageEmpty", StringComparer.OrdinalIgnoreCase))
        {
            return "InvalidEmpty";
        }

        if (result.BlockingReasonCodes.Contains("WhoSaysWhatStrongAnswerLeakage", StringComparer.OrdinalIgnoreCase))
        {
            return "InvalidAnswerLeakage";
        }

        if (result.BlockingReasonCodes.Contains("WrongTaskFormatGeneralComprehension", StringComparer.OrdinalIgnoreCase))
        {
            return "InvalidWrongFormat";
        }

        return result.BlockingReasonCodes.Count > 0 ? "InvalidWrongFormat" : "MinimalSanity";
    }

    private static void ValidateSequencing(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        // Uses the larger of the lettered and numbered counts rather than their sum. A page mixing
        // "A." and "1." lines is not counted twice.
        var eventCount = Math.Max(
            LetteredEventRegex.Matches(studentPage).Count,
            NumberedEventRegex.Matches(studentPage).Count);
        result.DetectedStudentItemCount = eventCount;
        result.SequencingRequestedEventCount = request.RequestedItemCount;
        result.SequencingDetectedEventCount = eventCount;
        // Fewer than three orderable events blocks the draft.
        if (eventCount < 3)
        {
            Add(result, "Error", "SequencingMissingEvents", "sequencing skeleton needs at least three orderable events.");
        }

        // Question lines block once they reach max(2, events/2). With 6 events, 3 question lines
        // error; with 3 events, 2 already error.
        if (QuestionLineRegex.Matches(studentPage).Count >= Math.Max(2, eventCount / 2))
        {
            Add(result, "Error", "SequencingQuestionsInsteadOfEvents", "sequencing skeleton contains questions instead of event/action statements.");
        }

        // Any non-empty match on the student page means the correct order is shown to students,
        // which blocks the draft.
        if (SequencingOrderRegex.Match(studentPage).Value is { Length: > 0 })
        {
            Add(result, "Error", "SequencingAnswerLeakedInStudentPage", "studentPage reveals the correct order.");
        }

        // A missing order in the solution is only a Warning.
        if (outputParts.IncludeSolutions && !SequencingOrderRegex.IsMatch(solution))
        {
            Add(result, "Warning", "SequencingMissingSolutionOrder", "solution does not contain a clear correct order.");
        }
        else if (!outputParts.IncludeSolutions && string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        // Unlike the solution check, this requires an exact match with the requested count, but it
        // only warns.
        if (request.RequestedItemCount > 0 && eventCount > 0 && eventCount != request.RequestedItemCount)
        {
            Add(result, "Warning", "SequencingEventCountMismatch", "sequencing event count does not match the requested item count.");
        }

        RecommendFullRepairIfBlocking(result, outputParts, "Rewrite as unordered lettered event/action statements in studentPage. Put the correct order only in solution. Return valid JSON only.");
    }

    private static bool OutputHasGenericSpeakers(string studentPage, string solution)
    {
        // Searches both texts together for generic speaker labels such as "Speaker 2", "S1" or
        // "Person A".
        return Regex.IsMatch(string.Join(Environment.NewLine, [studentPage, solution]), @"(?i)\b(?:Speaker\s*(?:\d+|[A-Z])|S\d+|Person\s*[A-Z]|Personne\s*[A-Z]|Interviewer|Student|Teacher)\b");
    }

    private static string ExtractSpeakerLabels(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return string.Empty;
        }

        // Keeps the label part of each mapping line by stripping the number prefix. Labels are
        // deduplicated ignoring case, and at most six are kept in order of first appearance.
        var labels = SpeakerMappingRegex.Matches(solution)
            .Select(match => Regex.Replace(match.Value, @"^\s*\d+[\.\)]\s*:?\s*", string.Empty).Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6);
        return string.Join(", ", labels);
    }

    /// <summary>
    /// Copies detector metrics and request context into the result for reporting; nothing here adds
    /// reason codes. Both prepass and fallback flags come from the same input value.
    /// </summary>
    private static void ApplyWhoSaysWhatMetrics(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        WhoSaysWhatShapeMetrics metrics,
        int candidateCount,
        bool fallbackCanBuild)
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
        result.WhoSaysWhatPrepassCanBuild = fallbackCanBuild;
        result.WhoSaysWhatFallbackEligible = fallbackCanBuild;
        result.WhoSaysWhatValidationMode = "WhoSaysWhat";
    }

    private static void ValidateNoteTaking(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string studentPage,
        string solution)
    {
        // The student page counts blanks as fields, while the solution count ignores blanks and
        // relies on labeled lines.
        var fieldCount = CountNoteTakingFields(studentPage, countBlankFields: true);
        var solutionFieldCount = CountNoteTakingFields(solution, countBlankFields: false);
        var categoryLikeLines = NoteTakingCategoryRegex.Matches(studentPage).Count;
        var sentenceClozeLines = ClozeSentenceRegex.Matches(studentPage).Count;
        result.DetectedStudentItemCount = fieldCount;
        result.DetectedNoteTakingFieldCount = fieldCount;
        result.DetectedNoteTakingSolutionFieldCount = solutionFieldCount;
        result.DetectedBlankCount = BlankRegex.Matches(studentPage).Count;
        // Any occurrence of the substring "ordre", or a revealed order sequence, blocks the draft
        // as misrouted sequencing.
        if (SequencingOrderRegex.IsMatch(studentPage) || studentPage.Contains("ordre", StringComparison.OrdinalIgnoreCase))
        {
            Add(result, "Error", "NoteTakingTableRoutedAsSequencing", "note-taking table skeleton was generated as sequencing.");
        }

        // Cloze blocks only with at least two cloze lines, at least as many cloze lines as fields
        // (minimum 2), and no category headings.
        if (sentenceClozeLines >= 2 &&
            sentenceClozeLines >= Math.Max(2, fieldCount) &&
            categoryLikeLines == 0)
        {
            Add(result, "Error", "NoteTakingTableLooksLikeCloze", "note-taking table skeleton appears to be sentence cloze rather than labeled completion fields.");
        }

        // Fields are present with three or more counted fields, or with two category lines plus
        // three blanks.
        var hasStudentFields = fieldCount >= 3 || (categoryLikeLines >= 2 && result.DetectedBlankCount >= 3);
        if (!hasStudentFields)
        {
            // If the solution holds three or more fields, the code says the table ended up only in
            // the solution.
            Add(result, "Error", solutionFieldCount >= 3 ? "NoteTakingTableOnlyInSolution" : "NoteTakingTableMissingFields", "note-taking table skeleton needs student-visible completion fields.");
        }

        // Differences of one are tolerated. Beyond that it is an Error when the gap exceeds max(2,
        // requested/2): with 10 requested, 4 fields is a gap of 6 and errors, while 7 fields is a
        // gap of 3 and warns.
        if (request.RequestedItemCount > 0 && fieldCount > 0 && Math.Abs(fieldCount - request.RequestedItemCount) > 1)
        {
            var severity = Math.Abs(fieldCount - request.RequestedItemCount) > Math.Max(2, request.RequestedItemCount / 2) ? "Error" : "Warning";
            Add(result, severity, "NoteTakingTableFieldCountMismatch", "note-taking table field count does not match the requested item count.");
        }

        // Three or more fields with no blank at all suggests the fields were filled in.
        if (result.DetectedBlankCount == 0 && fieldCount >= 3)
        {
            Add(result, "Warning", "NoteTakingTableAnswerLeakage", "studentPage completion fields may already contain answers instead of blanks.");
        }

        // Only the first matching branch applies: too few solution fields, then a field-count
        // mismatch of more than one, then suppression when no solution was requested.
        if (outputParts.IncludeSolutions && solutionFieldCount < 2)
        {
            Add(result, "Warning", "MissingExpectedAnswers", "solution does not contain completed note-taking fields.");
        }
        else if (outputParts.IncludeSolutions && solutionFieldCount > 0 && fieldCount > 0 && Math.Abs(solutionFieldCount - fieldCount) > 1)
        {
            Add(result, "Warning", "SolutionCountMismatch", "note-taking solution field count does not align with student fields.");
        }
        else if (!outputParts.IncludeSolutions && string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        RecommendFullRepairIfBlocking(result, outputParts, "Rewrite as a simple line-based note-taking table with blanks in studentPage and completed fields in solution. Do not use Markdown pipe tables or sequencing. Return valid JSON only.");
    }

    private static void ValidateQuestionStyleConstraints(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage)
    {
        // Collects every inversion form on the page; the count and up to five distinct examples
        // are reported.
        var inversionForms = FrenchInversionQuestionRegex
            .Matches(studentPage)
            .Select(match => match.Value)
            .ToList();
        result.TooAdvancedQuestionFormCount = inversionForms.Count;
        result.TooAdvancedQuestionFormExamples = string.Join(", ", inversionForms.Distinct(StringComparer.OrdinalIgnoreCase).Take(5));
        // A teacher prohibition turns any inversion into an Error. Otherwise it is a Warning, or
        // an Error for VerySimple/Simple profiles with three or more forms.
        if (result.TeacherMustNotHaveInversionDetected && inversionForms.Count > 0)
        {
            result.TooAdvancedQuestionFormSeverity = "Error";
            Add(result, "Error", "TeacherMustNotHaveConstraintViolated", "teacher forbade inversion questions, but inversion forms appear in studentPage.");
            result.TeacherConstraintViolationReasons = AppendReason(result.TeacherConstraintViolationReasons, $"Must-not-have inversion violated: {string.Join(", ", inversionForms.Take(5))}");
        }
        else if (inversionForms.Count > 0)
        {
            var severity = IsLowerResolvedProfile(request) && inversionForms.Count >= 3 ? "Error" : "Warning";
            result.TooAdvancedQuestionFormSeverity = severity;
            Add(result, severity, "ProficiencyMismatchQuestionComplexity", "one or more question forms may be too complex for the resolved learner profile.");
            result.ProficiencyMismatchReasons = AppendReason(result.ProficiencyMismatchReasons, $"QuestionComplexity: {string.Join(", ", inversionForms.Take(5))}");
        }

        // The est-ce que check applies only when the teacher's text asks for that form.
        if (!result.TeacherMustHaveEstCeQueDetected)
        {
            return;
        }

        // Every non-empty line with a "?" counts, numbered or not.
        var questionLines = studentPage
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Contains("?", StringComparison.Ordinal))
            .ToList();
        if (questionLines.Count == 0)
        {
            return;
        }

        var missingEstCeQue = questionLines.Count(line =>
            !line.Contains("est-ce que", StringComparison.OrdinalIgnoreCase) &&
            !line.Contains("est ce que", StringComparison.OrdinalIgnoreCase));
        // An Error when every question line lacks the form, else a Warning. With 4 question lines,
        // 1 missing warns and 4 missing errors.
        if (missingEstCeQue > 0)
        {
            Add(
                result,
                missingEstCeQue == questionLines.Count ? "Error" : "Warning",
                "TeacherMustHaveConstraintViolated",
                "Some question stems do not follow the requested est-ce que form.");
            result.TeacherConstraintViolationReasons = AppendReason(result.TeacherConstraintViolationReasons, $"Must-have est-ce que missing in {missingEstCeQue} question(s).");
        }
    }

    private static bool IsLowerResolvedProfile(AiTaskRequest request)
    {
        // Only the labels VerySimple and Simple, compared ignoring case, count as lower profiles.
        var label = GetParameter(request, "ResolvedProficiencyProfileLabel");
        return string.Equals(label, "VerySimple", StringComparison.OrdinalIgnoreCase)
            || string.Equals(label, "Simple", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TeacherRequestedSourceProfileTemplate(AiTaskRequest request)
    {
        // Null parts become empty in string.Join, so a request without some of these fields is
        // still searched.
        var teacherText = string.Join(" ", new[]
        {
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            GetParameter(request, "Topic")
        });

        // Phrases asking for a ready or model profile win over template phrases, so a request that
        // mentions both is not treated as a template.
        if (ContainsAny(teacherText, new[]
        {
            "ready profile",
            "model profile",
            "filled profile",
            "teacher support",
            "fertiges profil",
            "musterprofil",
            "ausgefuelltes profil",
            "ausgefülltes profil"
        }))
        {
            return false;
        }

        return ContainsAny(teacherText, new[]
        {
            "students should identify",
            "students should complete",
            "students fill in",
            "source profile task",
            "create a task",
            "arbeitsauftrag",
            "schueler sollen",
            "schüler sollen",
            "ausfuellen",
            "ausfüllen"
        });
    }

    private static bool ContainsAny(string value, params string[] fragments)
    {
        // Plain case-insensitive substring tests; one hit is enough.
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static string AppendReason(string existing, string reason)
    {
        // Joins reasons with "; ", and the first reason is stored without a separator.
        return string.IsNullOrWhiteSpace(existing) ? reason : existing + "; " + reason;
    }

    private static void ValidateQuestionListCompleteness(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        string studentPage,
        string solution,
        int questionCount)
    {
        // No requested count, or no questions at all (already an Error elsewhere), skips these
        // checks.
        if (request.RequestedItemCount <= 0 || questionCount == 0)
        {
            return;
        }

        // Half or less of a request of four or more is an Error; more than two short is a Warning.
        // With 10 requested, 5 errors, 7 warns and 8 passes. With 3 requested and 1 found, neither
        // branch applies.
        if (questionCount <= request.RequestedItemCount / 2 && request.RequestedItemCount >= 4)
        {
            Add(result, "Error", "QuestionListAppearsIncomplete", "question list is much shorter than the requested item count.");
        }
        else if (questionCount < request.RequestedItemCount - 2)
        {
            Add(result, "Warning", "QuestionListAppearsIncomplete", "question list appears shorter than requested.");
        }

        // Output ending in ",", ":" or "-" after trimming suggests it was cut off.
        var combined = string.Join(" ", studentPage, solution).TrimEnd();
        if (combined.EndsWith(",", StringComparison.Ordinal) ||
            combined.EndsWith(":", StringComparison.Ordinal) ||
            combined.EndsWith("-", StringComparison.Ordinal))
        {
            Add(result, "Warning", "OutputAppearsTruncated", "output appears truncated near the end.");
        }
    }

    private static void ValidateSolutionCount(
        AiOutputQualityGuardrailResult result,
        AiTaskRequest request,
        AiOutputPartOptions outputParts,
        string solution,
        string missingCode,
        string mismatchCode)
    {
        // When solutions were not requested, a blank solution is recorded as suppressed and no
        // count is checked.
        if (!outputParts.IncludeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution))
            {
                SuppressMissingSolution(result);
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(solution))
        {
            Add(result, "Warning", missingCode, "solution section is missing.");
            return;
        }

        // Solution items are numbered lines. The tolerance is max(1, requested/3), so with 9
        // requested, 5 solution lines differ by 4 and warn.
        var solutionItemCount = NumberedLineRegex.Matches(solution).Count;
        result.DetectedSolutionItemCount = solutionItemCount;
        if (request.RequestedItemCount > 0 &&
            solutionItemCount > 0 &&
            Math.Abs(solutionItemCount - request.RequestedItemCount) > Math.Max(1, request.RequestedItemCount / 3))
        {
            Add(result, "Warning", mismatchCode, "solution answer count does not appear to match the requested item count.");
        }
    }

    private static bool LooksLikeAnswerLeak(string studentPage)
    {
        // Flags heading-style answer labels followed by a colon, or numbered lines that start with
        // an answer or solution label.
        return Regex.IsMatch(studentPage, @"(?im)^\s*(?:#{1,6}\s*)?(?:answer key|teacher answer key|solutions?|l\u00F6sungen?|musterl\u00F6sungen?|correct order|ordre correct|reihenfolge)\s*:")
               || Regex.IsMatch(studentPage, @"(?im)^\s*\d+[.)]\s*(?:answer|correct answer|l\u00F6sung|solution)\s*:");
    }

    private static int CountCauseEffectLinks(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Arrows are counted anywhere, so several arrows on one line each count as a link.
        var arrowCount = Regex.Matches(text, @"(?:->|=>)").Count;
        var causeLabelCount = Regex.Matches(text, @"(?im)^\s*(?:[-*]|\d+[\.\)])?\s*(?:cause|ursache)\s*:", RegexOptions.IgnoreCase).Count;
        var effectLabelCount = Regex.Matches(text, @"(?im)^\s*(?:[-*]|\d+[\.\)])?\s*(?:effect|folge|wirkung)\s*:", RegexOptions.IgnoreCase).Count;
        // Takes the largest single signal rather than a sum. 3 arrows and 2 cause labels give 3.
        return Math.Max(arrowCount, Math.Max(causeLabelCount, effectLabelCount));
    }

    /// <summary>
    /// Carries the detected level count, whether it came from explicit labels, and which pattern
    /// produced it.
    /// </summary>
    private sealed record HintLevelMetrics(int Count, bool Confident, string PatternsMatched);

    private static HintLevelMetrics CountHintLevels(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new HintLevelMetrics(0, false, "None");
        }

        // Distinct trimmed labels mean a repeated "Hint 1" counts once.
        var explicitLabelMatches = GraduatedHintRegex.Matches(text)
            .Select(match => match.Value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (explicitLabelMatches.Count > 0)
        {
            return new HintLevelMetrics(explicitLabelMatches.Count, true, "ExplicitHintLabels");
        }

        // Fallback: numbered lines with at least nine characters after the first non-space. Two or
        // more are needed, and a single section reports 0.
        var genericSectionCount = Regex
            .Matches(
                text,
                @"(?im)^\s*(?:#{1,6}\s*)?\d+[\.\)]\s+\S.{8,}$")
            .Count;
        if (genericSectionCount >= 2)
        {
            return new HintLevelMetrics(genericSectionCount, false, "GenericNumberedSections");
        }

        return new HintLevelMetrics(0, false, "None");
    }

    private static int CountThreeLevels(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Tiers are derived from the matched keywords in lower case. A digit inside a match
        // decides the tier for "level N" and "niveau N".
        var matches = ThreeLevelVersionRegex.Matches(text)
            .Select(match => match.Value.ToLowerInvariant())
            .ToList();
        var hasSupport = matches.Any(value => value.Contains("1", StringComparison.Ordinal) ||
                             value.Contains("support", StringComparison.Ordinal) ||
                             value.Contains("easier", StringComparison.Ordinal) ||
                             value.Contains("unterstuetzung", StringComparison.Ordinal) ||
                             value.Contains("basis", StringComparison.Ordinal));
        var hasStandard = matches.Any(value => value.Contains("2", StringComparison.Ordinal) || value.Contains("standard", StringComparison.Ordinal));
        var hasChallenge = matches.Any(value => value.Contains("3", StringComparison.Ordinal) ||
                               value.Contains("challenge", StringComparison.Ordinal) ||
                               value.Contains("harder", StringComparison.Ordinal) ||
                               value.Contains("herausforderung", StringComparison.Ordinal));
        // Counts how many of the three tiers appear, so repeats of one tier never exceed 1.
        return new[] { hasSupport, hasStandard, hasChallenge }.Count(value => value);
    }

    private static int CountNoteTakingFields(string text, bool countBlankFields)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        // Escaped underscores and non-breaking spaces are normalised first, so Markdown-escaped
        // blanks still match the blank pattern.
        var normalizedText = text
            .Replace("\\_", "_", StringComparison.Ordinal)
            .Replace("\u00A0", " ", StringComparison.Ordinal);
        return normalizedText
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Sum(line => CountNoteTakingFieldsInLine(line, countBlankFields));
    }

    private static int CountNoteTakingFieldsInLine(string line, bool countBlankFields)
    {
        // Header labels and short instruction lines never count as fields.
        if (string.IsNullOrWhiteSpace(line) ||
            IsHeaderOnlyLabel(line) ||
            IsShortInstructionOrLabel(line))
        {
            return 0;
        }

        // Each blank on a line counts as one field: "Place: ___ Time: ___" gives 2. A colon-free
        // cloze sentence gives 0 instead.
        var blankCount = countBlankFields ? BlankRegex.Matches(line).Count : 0;
        if (blankCount > 0)
        {
            return ClozeSentenceRegex.IsMatch(line) && !line.Contains(':', StringComparison.Ordinal)
                ? 0
                : blankCount;
        }

        if (NoteTakingFieldRegex.IsMatch(line))
        {
            return 1;
        }

        // Any other line with a colon and at most 90 characters counts as one field; longer lines
        // count as none.
        return line.Contains(':', StringComparison.Ordinal)
            && line.Length <= 90
            ? 1
            : 0;
    }

    private static bool IsHeaderOnlyLabel(string line)
    {
        // Treated as a header only when the line has four words or fewer, so a long sentence that
        // starts with "Name:" is not skipped.
        return HeaderOnlyLabelRegex.IsMatch(line) &&
               Regex.Matches(line, @"\p{L}+").Count <= 4;
    }

    private static bool IsShortInstructionOrLabel(string line)
    {
        // Lines of more than five words are never excluded here. Shorter lines are excluded when
        // they contain one of the fragments, checked as plain substrings rather than whole words.
        var words = Regex.Matches(line, @"\p{L}+");
        if (words.Count > 5)
        {
            return false;
        }

        return line.Contains("listen", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("ecoute", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("hor", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("name", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("nom", StringComparison.OrdinalIgnoreCase) ||
               line.Contains("solution", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TeacherMustHaveEstCeQue(AiTaskRequest request)
    {
        // Looks for the est-ce que phrase, with or without a hyphen, in the must-have field, the
        // instructions and the item text.
        var combined = string.Join(" ", request.MustHave, request.UserInstructions, request.ItemsText);
        return combined.Contains("est-ce que", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("est ce que", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TeacherMustNotHaveInversion(AiTaskRequest request)
    {
        // Looks for prohibition phrases in German, English and French, including both apostrophe
        // forms of "pas d'inversion".
        var combined = string.Join(" ", request.MustNotHave, request.UserInstructions, request.ItemsText);
        return combined.Contains("inversionsfrage", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("no inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("avoid inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("keine inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("pas d'inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("pas d’inversion", StringComparison.OrdinalIgnoreCase) ||
               combined.Contains("sans inversion", StringComparison.OrdinalIgnoreCase);
    }

    private static void RecommendFullRepairIfBlocking(AiOutputQualityGuardrailResult result, AiOutputPartOptions outputParts, string instruction)
    {
        // Does nothing unless at least one Error was recorded.
        if (result.BlockingReasonCodes.Count == 0)
        {
            return;
        }

        result.RepairRecommended = true;
        result.RepairMode = "FullOutputRepair";
        result.RepairPromptIncludedOutputOptions = true;
        // Without requested solutions, the instruction also tells the repair to leave the solution
        // empty.
        result.SuggestedRepairInstruction = outputParts.IncludeSolutions
            ? instruction
            : instruction + " Keep solution empty because solutions were not requested.";
    }

    private static AiOutputQualityGuardrailResult CreateBaseResult(AiTaskRequest request)
    {
        var parts = AiOutputPartOptions.FromRequest(request);
        // Starts valid at Info; the routines change severity and validity only through Add and
        // Validate.
        return new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = parts.RequiredPartsSummary,
            GuardrailOptionalParts = parts.OptionalPartsSummary,
            ValidatorsRun = ["DedicatedSkeleton"]
        };
    }

    private static void Add(AiOutputQualityGuardrailResult result, string severity, string reasonCode, string message)
    {
        // Every call appends its code and message, even repeats; only the blocking list is
        // deduplicated.
        result.ReasonCodes.Add(reasonCode);
        result.Messages.Add(message);
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase) &&
            !result.BlockingReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
        {
            result.BlockingReasonCodes.Add(reasonCode);
        }

        // Severity only rises: a Warning after an Error leaves the result at Error.
        if (SeverityRank(severity) > SeverityRank(result.Severity))
        {
            result.Severity = severity;
        }
    }

    private static void SuppressMissingSolution(AiOutputQualityGuardrailResult result)
    {
        // Safe to call repeatedly: the code and message are added only once.
        result.MissingSolutionSuppressedBecauseSolutionsNotRequested = true;
        if (!result.SuppressedReasonCodes.Contains("MissingSolution", StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedReasonCodes.Add("MissingSolution");
        }

        const string suppressedMessage = "MissingSolution suppressed because IncludeSolutions=false.";
        if (!result.SuppressedMessages.Contains(suppressedMessage, StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedMessages.Add(suppressedMessage);
        }
    }

    private static int SeverityRank(string severity)
    {
        // An exact, case-sensitive match; any other string ranks 0, the same as Info.
        return severity switch
        {
            "Error" => 2,
            "Warning" => 1,
            _ => 0
        };
    }

    private static string? GetParameter(AiTaskRequest request, string key)
    {
        // Blank values read as missing, so callers can fall back with "??".
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static int? GetIntParameter(AiTaskRequest request, string key)
    {
        // A missing key or a value that does not parse as an integer gives null.
        return request.Parameters.TryGetValue(key, out var value) && int.TryParse(value, out var parsed)
            ? parsed
            : null;
    }
}
