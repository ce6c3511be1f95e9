/*
 * Smoke checks that build AI prompts and run output guardrails for several task formats, then
 * assert on the results. Every check asks either that an exact phrase appears in the prompt text
 * or that a reason code is present or absent in a validation result. The method first turns three
 * AppContext switches off. It then builds a draft prompt for each format, and repair prompts for
 * some formats, always from an empty ContextBundle. Alongside the prompts it feeds hand-written
 * sample outputs to the matching, skeleton and who-says-what checkers. It adds a single summary
 * line to the caller's results list at the end.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Prompting;

public static partial class MaterialPromptProfileArchitectureSmokeChecks
{
    /// <summary>
    /// Covers Multiple Choice, Open Questions, True / False / Not in Text, Sequencing, Matching,
    /// Who Says What and Note-taking Table, in that order, and then repeats four of them in repair
    /// mode. Each Require call pairs a condition with the message that describes the expected
    /// behaviour. The prompt checks use StringComparison.Ordinal, so case, punctuation and quote
    /// characters in the builder's wording must match these literals exactly.
    /// </summary>
    private static void RunStudentPageSemanticsAndGuardrailChecks(List<string> results)

    {
        // These run before any prompt is built, so every prompt below is produced with all three
        // switches off. AppContext switches are process-wide, so they also stay off for anything
        // that runs later in the same process.
        AppContext.SetSwitch("NorraVio.EnableMaterialPromptProfiles", false);
        AppContext.SetSwitch("NorraVio.EnableMultipleChoicePromptProfile", false);
        AppContext.SetSwitch("NorraVio.EnableFillInTheGapPromptProfile", false);

        // The trailing 3 is the value that the option-count checks below expect to see as "exactly
        // 3". Open Questions and the other formats pass null in that position instead.
        var multipleChoiceDraftRequest = BuildMaterialSkeletonRequest("multiple-choice-v0", "Multiple Choice", "German", 4, 3);
        // A fresh builder and an empty ContextBundle mean the prompt text depends only on the
        // request. FullPromptPreview is the string that all the following Contains checks search.
        var multipleChoiceDraftPrompt = new AiPromptBuilder().BuildPrompt(multipleChoiceDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(multipleChoiceDraftPrompt.Contains("Write the complete generated student activity in studentPage.", StringComparison.Ordinal),
            "MaterialDraft prompt must explain complete studentPage activity semantics.");
        Require(multipleChoiceDraftPrompt.Contains("studentPage must include the student-facing instruction and the actual numbered tasks/items", StringComparison.Ordinal),
            "MaterialDraft prompt must require actual numbered tasks/items in studentPage.");
        Require(multipleChoiceDraftPrompt.Contains("For Multiple Choice, studentPage must include", StringComparison.Ordinal),
            "Multiple Choice prompt must include studentPage task-specific rule.");
        Require(multipleChoiceDraftPrompt.Contains("For Multiple Choice, studentPage must contain the full activity in this shape:", StringComparison.Ordinal),
            "Multiple Choice prompt must include concrete studentPage shape.");
        Require(multipleChoiceDraftPrompt.Contains("1. Question?", StringComparison.Ordinal),
            "Multiple Choice prompt must show numbered question shape.");
        Require(multipleChoiceDraftPrompt.Contains("A) Option", StringComparison.Ordinal),
            "Multiple Choice prompt must show visible lettered option shape.");
        // The answer key is meant for solution and not studentPage. This wording is what the
        // prompt uses to separate the two fields.
        Require(multipleChoiceDraftPrompt.Contains("solution contains only the answer key, e.g. 1. B, 2. A.", StringComparison.Ordinal),
            "Multiple Choice prompt must keep answer key out of studentPage.");
        Require(multipleChoiceDraftPrompt.Contains("all requested numbered questions", StringComparison.Ordinal),
            "Multiple Choice prompt must require all requested numbered questions.");
        Require(multipleChoiceDraftPrompt.Contains("requested number of visible answer options", StringComparison.Ordinal),
            "Multiple Choice prompt must require visible answer options.");
        // The check at this line and the one after it look for two different phrasings ("visible
        // options" and "options"). Both carry the same count from the request, so the prompt has
        // to state the number twice.
        Require(multipleChoiceDraftPrompt.Contains("Each question must have exactly 3 visible options", StringComparison.Ordinal),
            "Multiple Choice prompt must include concrete requested visible option count.");
        Require(multipleChoiceDraftPrompt.Contains("Each item must have exactly 3 options", StringComparison.Ordinal),
            "Multiple Choice prompt must include requested option count.");
        // Any text containing "no inversion" or "avoid inversion" also contains "inversion". The
        // case-insensitive check that follows is therefore the widest of the three; the narrower
        // ones only give a more specific message when they fail.
        Require(!multipleChoiceDraftPrompt.Contains("no inversion", StringComparison.OrdinalIgnoreCase),
            "German Multiple Choice prompt must not leak no-inversion wording.");
        Require(!multipleChoiceDraftPrompt.Contains("inversion", StringComparison.OrdinalIgnoreCase),
            "German Multiple Choice prompt must not mention inversion without an explicit teacher constraint.");
        Require(!multipleChoiceDraftPrompt.Contains("avoid inversion", StringComparison.OrdinalIgnoreCase),
            "German Multiple Choice prompt must not leak avoid-inversion wording.");

        // Passes null where Multiple Choice passed an option count, because this format has no
        // answer options.
        var openQuestionsDraftRequest = BuildMaterialSkeletonRequest("open-questions-v0", "Open Questions", "German", 5, null);
        var openQuestionsDraftPrompt = new AiPromptBuilder().BuildPrompt(openQuestionsDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(openQuestionsDraftPrompt.Contains("For Open Questions, studentPage must include", StringComparison.Ordinal),
            "Open Questions prompt must include studentPage task-specific rule.");
        Require(openQuestionsDraftPrompt.Contains("For Open Questions, studentPage must contain:", StringComparison.Ordinal),
            "Open Questions prompt must include concrete studentPage shape.");
        Require(openQuestionsDraftPrompt.Contains("1. Open question?", StringComparison.Ordinal),
            "Open Questions prompt must show numbered open question shape.");
        Require(openQuestionsDraftPrompt.Contains("2. Open question?", StringComparison.Ordinal),
            "Open Questions prompt must show multiple numbered open questions.");
        Require(openQuestionsDraftPrompt.Contains("solution contains matching model answers with the same numbering.", StringComparison.Ordinal),
            "Open Questions prompt must align solution answers by number.");
        // Guards against a draft that shows a single example question when the request asked for
        // several.
        Require(openQuestionsDraftPrompt.Contains("Do not return only one example question when more were requested.", StringComparison.Ordinal),
            "Open Questions prompt must reject single-example output.");
        Require(openQuestionsDraftPrompt.Contains("numbered open questions", StringComparison.Ordinal),
            "Open Questions prompt must require numbered open questions.");
        Require(!openQuestionsDraftPrompt.Contains("no inversion", StringComparison.OrdinalIgnoreCase),
            "German Open Questions prompt must not leak no-inversion wording.");
        Require(!openQuestionsDraftPrompt.Contains("inversion", StringComparison.OrdinalIgnoreCase),
            "German Open Questions prompt must not mention inversion without an explicit teacher constraint.");

        // Built as a separate request, so the draft request above is not changed by the repair
        // flags set below.
        var openQuestionsRepairRequest = BuildMaterialSkeletonRequest("open-questions-v0", "Open Questions", "German", 5, null);
        openQuestionsRepairRequest.IsRepairAttempt = true;
        // Two reason codes are passed in one string, separated by "; ". The check at the next
        // Require expects the wording for missing open questions to appear in the resulting
        // prompt.
        openQuestionsRepairRequest.Parameters["TextComprehensionRepairReasons"] = "OpenQuestionsMissingQuestions; OpenQuestionsAnswersOnly";
        // The previous output has a studentPage with only an instruction line, while solution
        // holds a numbered answer. This is the answers-only shape that the reason codes above
        // describe.
        openQuestionsRepairRequest.Parameters["PreviousInvalidMaterialOutput"] = "{\"title\":\"x\",\"studentPage\":\"Beantworte die Fragen.\",\"solution\":\"1. Antwort\"}";
        var openQuestionsRepairPrompt = new AiPromptBuilder().BuildPrompt(openQuestionsRepairRequest, new ContextBundle()).FullPromptPreview;
        // Two things are checked here: the generic repair sentence and the format-specific one,
        // together with the same "1. Open question?" shape as the draft prompt.
        Require(openQuestionsRepairPrompt.Contains("Repair studentPage by adding the missing student-facing numbered tasks/items there.", StringComparison.Ordinal),
            "Repair prompt must tell the model to repair studentPage.");
        Require(openQuestionsRepairPrompt.Contains("Repair studentPage so it contains all requested numbered open questions.", StringComparison.Ordinal),
            "Open Questions repair prompt must include concrete studentPage repair shape hint.");
        Require(openQuestionsRepairPrompt.Contains("1. Open question?", StringComparison.Ordinal),
            "Open Questions repair prompt must include compact numbered question shape.");
        Require(openQuestionsRepairPrompt.Contains("Do not put the student questions/items only in solution.", StringComparison.Ordinal),
            "Repair prompt must reject solution-only student items.");

        // For True / False, only three phrases are checked, including the compact skeleton summary
        // line. The wording of its full shape block is not fixed here.
        var trueFalseDraftRequest = BuildMaterialSkeletonRequest("true-false-not-in-text-v0", "True / False / Not in Text", "German", 4, null);
        var trueFalseDraftPrompt = new AiPromptBuilder().BuildPrompt(trueFalseDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(trueFalseDraftPrompt.Contains("For True / False / Not in Text, studentPage must include", StringComparison.Ordinal),
            "True/False prompt must keep explicit selected-task-format line.");
        Require(trueFalseDraftPrompt.Contains("studentPage declarative statements with visible labels; solution labels/corrections; no questions or answer leakage", StringComparison.Ordinal),
            "True/False prompt must keep compact output skeleton summary.");
        Require(trueFalseDraftPrompt.Contains("visible labels/options", StringComparison.Ordinal),
            "True/False prompt must keep visible-label guidance.");

        // Sequencing is also checked for the inversion leak, and its request is reused below as
        // the context for the guardrail call.
        var sequencingDraftRequest = BuildMaterialSkeletonRequest("sequencing-v0", "Sequencing", "German", 3, null);
        var sequencingDraftPrompt = new AiPromptBuilder().BuildPrompt(sequencingDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(!sequencingDraftPrompt.Contains("no inversion", StringComparison.OrdinalIgnoreCase),
            "German Sequencing prompt must not leak no-inversion wording.");
        Require(!sequencingDraftPrompt.Contains("inversion", StringComparison.OrdinalIgnoreCase),
            "German Sequencing prompt must not mention inversion without an explicit teacher constraint.");
        // A valid sample: an instruction followed by three numbered events, with the order given
        // in solution as "1, 2, 3".
        var validSequencing = new AiStructuredMaterialOutput
        {
            StudentPage = "Ordne die Ereignisse.\n1. Anna kommt im Restaurant an.\n2. Die Freunde singen.\n3. Anna isst Kuchen.",
            Solution = "Correct order: 1, 2, 3",
        };
        // Only the blocking codes are checked, and only for SequencingMissingEvents. Other codes,
        // including non-blocking ones, do not fail this check. The comparer makes the code lookup
        // case-insensitive.
        Require(!new SkeletonOutputQualityGuardrail().Validate(validSequencing, sequencingDraftRequest).BlockingReasonCodes.Contains("SequencingMissingEvents", StringComparer.OrdinalIgnoreCase),
            "Sequencing guardrail must accept numbered orderable event lists.");

        // Uses 2 items, which matches the two numbered entries in the matching samples below.
        var matchingDraftRequest = BuildMaterialSkeletonRequest("matching-v0", "Matching", "German", 2, null);
        var matchingDraftPrompt = new AiPromptBuilder().BuildPrompt(matchingDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(matchingDraftPrompt.Contains("For Matching, studentPage must contain two unmatched sides or matchable items without answer leakage.", StringComparison.Ordinal),
            "Matching prompt must require unmatched sides without answer leakage.");
        Require(matchingDraftPrompt.Contains("Left side:", StringComparison.Ordinal),
            "Matching prompt must show left-side shape.");
        Require(matchingDraftPrompt.Contains("Right side:", StringComparison.Ordinal),
            "Matching prompt must show right-side shape.");
        Require(matchingDraftPrompt.Contains("solution contains the mapping, e.g. 1-A, 2-C, 3-B.", StringComparison.Ordinal),
            "Matching prompt must put mapping in solution.");
        Require(matchingDraftPrompt.Contains("Do not reveal the correct match in studentPage.", StringComparison.Ordinal),
            "Matching prompt must forbid answer leakage.");
        Require(matchingDraftPrompt.Contains("Do not write arrows to the correct answer in studentPage.", StringComparison.Ordinal),
            "Matching prompt must forbid arrow leakage.");
        // Each quote in this sample is joined to its speaker with "->", so the answers are visible
        // on the student page. The solution also uses names rather than letters.
        var invalidMatching = new AiStructuredMaterialOutput
        {
            StudentPage = "Ordne zu.\n1. \"Heute ist mein Geburtstag!\" -> Anna\n2. \"Bonjour\" -> Mathilde",
            Solution = "1-Anna, 2-Mathilde",
        };
        // Matching is validated with its own guardrail, not with the skeleton guardrail used for
        // Sequencing and Note-taking.
        var invalidMatchingResult = new MatchingOutputQualityGuardrail().Validate(invalidMatching, matchingDraftRequest);
        // This check reads ReasonCodes, not just BlockingReasonCodes, so a non-blocking leakage
        // code also satisfies it.
        Require(invalidMatchingResult.ReasonCodes.Contains("AnswersVisibleInStudentPage", StringComparer.OrdinalIgnoreCase),
            "Matching guardrail must flag arrow-based answer leakage in studentPage.");
        // A reason code alone is not enough: the guardrail must also set RepairRecommended for
        // this output.
        Require(invalidMatchingResult.RepairRecommended,
            "Matching guardrail must recommend repair when answers are visible in studentPage.");
        // The same two quotes and speakers, laid out as numbered left items and lettered right
        // items with no links between them. The mapping "1-A, 2-B" sits only in solution.
        var validMatching = new AiStructuredMaterialOutput
        {
            StudentPage = "Ordne zu.\nLeft side:\n1. \"Heute ist mein Geburtstag!\"\n2. \"Bonjour\"\n\nRight side:\nA. Anna\nB. Mathilde",
            Solution = "1-A, 2-B",
        };
        var validMatchingResult = new MatchingOutputQualityGuardrail().Validate(validMatching, matchingDraftRequest);
        // Three separate expectations follow for the clean shape. The structure is not treated as
        // missing, it is not flagged as leakage, and the number-letter mapping counts as a
        // solution.
        Require(!validMatchingResult.BlockingReasonCodes.Contains("RequestedStructureMissing", StringComparer.OrdinalIgnoreCase),
            "Matching guardrail must accept unmatched left/right classroom shape.");
        Require(!validMatchingResult.ReasonCodes.Contains("AnswersVisibleInStudentPage", StringComparer.OrdinalIgnoreCase),
            "Matching guardrail must not flag clean unmatched left/right shape as answer leakage.");
        Require(!validMatchingResult.ReasonCodes.Contains("MissingSolution", StringComparer.OrdinalIgnoreCase),
            "Matching guardrail must accept numbered-letter mappings in solution.");

        // Only the draft prompt wording is checked for this format. Its output is tested through
        // the shape detector further down.
        var whoSaysWhatDraftRequest = BuildMaterialSkeletonRequest("who-says-what-v0", "Who Says What", "German", 2, null);
        var whoSaysWhatDraftPrompt = new AiPromptBuilder().BuildPrompt(whoSaysWhatDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(whoSaysWhatDraftPrompt.Contains("For Who Says What, studentPage must contain student-facing utterances/questions without revealing the speaker answers.", StringComparison.Ordinal),
            "Who Says What prompt must require no speaker answers in studentPage.");
        Require(whoSaysWhatDraftPrompt.Contains("1. \"Utterance or quote\" - Who says this?", StringComparison.Ordinal),
            "Who Says What prompt must show utterance question shape.");
        Require(whoSaysWhatDraftPrompt.Contains("solution contains the speaker mapping, e.g. 1. Anna, 2. Mathilde.", StringComparison.Ordinal),
            "Who Says What prompt must put speaker mapping in solution.");
        Require(whoSaysWhatDraftPrompt.Contains("Do not write the speaker answer next to the quote in studentPage.", StringComparison.Ordinal),
            "Who Says What prompt must forbid inline speaker answers.");
        // The speaker name follows "Who says this?" on each line and matches the solution, so the
        // detector must report leakage. The third argument is passed as true.
        Require(WhoSaysWhatShapeDetector.Analyze(
            "Wer sagt das?\n1. \"Heute ist mein Geburtstag!\" - Who says this? Anna\n2. \"Bonjour\" - Who says this? Mathilde",
            "1. Anna\n2. Mathilde",
            true).HasAnswerLeakage,
            "Who Says What detector must flag inline speaker answers in studentPage.");

        // Note-taking prompts must describe both a table shape and a line-based field shape. The
        // two checks after the first one look for both.
        var noteTakingDraftRequest = BuildMaterialSkeletonRequest("note-taking-table-v0", "Note-taking Table", "German", 3, null);
        var noteTakingDraftPrompt = new AiPromptBuilder().BuildPrompt(noteTakingDraftRequest, new ContextBundle()).FullPromptPreview;
        Require(noteTakingDraftPrompt.Contains("For Note-taking Table, studentPage must contain a table or clearly labeled fields for students to complete.", StringComparison.Ordinal),
            "Note-taking prompt must require table or labeled fields.");
        Require(noteTakingDraftPrompt.Contains("| Person | _____ |", StringComparison.Ordinal),
            "Note-taking prompt must include concrete table field shape.");
        Require(noteTakingDraftPrompt.Contains("Person: _____ / Place: _____ / Food: _____.", StringComparison.Ordinal),
            "Note-taking prompt must include line-based field shape.");
        Require(noteTakingDraftPrompt.Contains("Do not turn this into ordinary gap-fill sentences.", StringComparison.Ordinal),
            "Note-taking prompt must reject ordinary cloze sentences.");
        // A cloze-style sample: numbered sentences with blanks, instead of a table or labeled
        // fields such as "Person: _____".
        var invalidNoteTaking = new AiStructuredMaterialOutput
        {
            StudentPage = "Erganze.\n1. Anna isst _____ im Restaurant.\n2. Die Freunde singen _____.",
            Solution = "1. Pizza\n2. ein Lied",
        };
        // Validated with the skeleton guardrail against the note-taking request. The check accepts
        // the cloze code in either blocking or non-blocking form, because it reads ReasonCodes.
        Require(new SkeletonOutputQualityGuardrail().Validate(invalidNoteTaking, noteTakingDraftRequest).ReasonCodes.Contains("NoteTakingTableLooksLikeCloze", StringComparer.OrdinalIgnoreCase),
            "Note-taking guardrail must flag ordinary gap-fill sentences as the wrong shape.");

        // Arguments in order: format id, display name, one reason code, the previous invalid
        // output as JSON, and an option count. The previous studentPage is only an instruction,
        // which matches StudentPageOnlyInstruction. The count of 3 matches the draft check above.
        var multipleChoiceRepairPrompt = BuildStudentPageRepairPrompt(
            "multiple-choice-v0",
            "Multiple Choice",
            "StudentPageOnlyInstruction",
            "{\"title\":\"x\",\"studentPage\":\"Wahle aus.\",\"solution\":\"1. B\"}",
            3);
        Require(multipleChoiceRepairPrompt.Contains("Repair studentPage so it contains all numbered questions with visible options.", StringComparison.Ordinal),
            "Multiple Choice repair prompt must request visible options in studentPage.");
        Require(multipleChoiceRepairPrompt.Contains("1. Question?", StringComparison.Ordinal),
            "Multiple Choice repair prompt must include compact question shape.");
        Require(multipleChoiceRepairPrompt.Contains("A) Option", StringComparison.Ordinal),
            "Multiple Choice repair prompt must include visible option shape.");

        // The previous output links items with "->" on the student page, which is the leakage that
        // AnswersVisibleInStudentPage names. No option count is passed.
        var matchingRepairPrompt = BuildStudentPageRepairPrompt(
            "matching-v0",
            "Matching",
            "AnswersVisibleInStudentPage",
            "{\"title\":\"x\",\"studentPage\":\"1. A -> B\",\"solution\":\"1-B\"}",
            null);
        Require(matchingRepairPrompt.Contains("Repair studentPage so it contains unmatched items only.", StringComparison.Ordinal),
            "Matching repair prompt must request unmatched studentPage items.");
        Require(matchingRepairPrompt.Contains("Left side:", StringComparison.Ordinal),
            "Matching repair prompt must include left/right shape.");
        Require(matchingRepairPrompt.Contains("Right side:", StringComparison.Ordinal),
            "Matching repair prompt must include left/right shape.");
        Require(matchingRepairPrompt.Contains("Do not reveal the correct matches in studentPage.", StringComparison.Ordinal),
            "Matching repair prompt must reject visible mappings.");

        // The same reason code is used as for Matching, but the expected repair wording is
        // specific to Who Says What. This shows that the repair text depends on the format as well
        // as the code.
        var whoSaysWhatRepairPrompt = BuildStudentPageRepairPrompt(
            "who-says-what-v0",
            "Who Says What",
            "AnswersVisibleInStudentPage",
            "{\"title\":\"x\",\"studentPage\":\"1. Quote - Anna\",\"solution\":\"1. Anna\"}",
            null);
        Require(whoSaysWhatRepairPrompt.Contains("Repair studentPage so it contains utterances/questions without speaker answers.", StringComparison.Ordinal),
            "Who Says What repair prompt must remove speaker answers from studentPage.");
        Require(whoSaysWhatRepairPrompt.Contains("1. \"Utterance or quote\" - Who says this?", StringComparison.Ordinal),
            "Who Says What repair prompt must include utterance question shape.");
        Require(whoSaysWhatRepairPrompt.Contains("solution contains the speaker mapping.", StringComparison.Ordinal),
            "Who Says What repair prompt must keep speaker mapping in solution.");

        // Reuses the reason code produced by the guardrail check above, so this repair prompt
        // answers the same problem that the guardrail detected.
        var noteTakingRepairPrompt = BuildStudentPageRepairPrompt(
            "note-taking-table-v0",
            "Note-taking Table",
            "NoteTakingTableLooksLikeCloze",
            "{\"title\":\"x\",\"studentPage\":\"1. Anna isst _____.\",\"solution\":\"1. Pizza\"}",
            null);
        Require(noteTakingRepairPrompt.Contains("Repair studentPage so it contains a note-taking table or labeled completion fields.", StringComparison.Ordinal),
            "Note-taking repair prompt must request table or labeled fields.");
        Require(noteTakingRepairPrompt.Contains("Person: _____", StringComparison.Ordinal),
            "Note-taking repair prompt must include line-based field shape.");
        Require(noteTakingRepairPrompt.Contains("Do not convert it into ordinary gap-fill.", StringComparison.Ordinal),
            "Note-taking repair prompt must reject cloze conversion.");

        // Adds exactly one entry to results for this whole case. Nothing else in the method writes
        // to results.
        results.Add("Case J: MaterialDraft studentPage concrete shapes, repair wording, inversion leak guard, and targeted guardrail calibration pass.");
    }

}
