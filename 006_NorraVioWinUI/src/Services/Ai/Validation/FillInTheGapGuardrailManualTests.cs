/*
 * Runs hand-invoked checks against the Fill-in-the-Gap validator, the output-quality guardrails
 * and the prompt builders, and collects one readable message for each expectation that does not
 * hold. RunAll drives every case. Single-result cases go through Validate, which calls
 * FillInTheGapOutputValidator directly. Aggregate cases go through ValidateAggregate or
 * ValidateAggregateWithForeignLanguage, which run drafts through AiOutputQualityGuardrailService
 * to expose blocking codes, severity and repair mode. Prompt cases build text with AiPromptBuilder
 * or FillInTheGapAiQualityPass and search it for required and forbidden fragments. Every helper
 * appends to the single failures list created in RunAll, so an empty returned list means every
 * expectation held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Has no fields, so cases share no state except the failures list and the few results that later
/// checks read again.
/// </summary>
internal static class FillInTheGapGuardrailManualTests
{
    /// <summary>
    /// A mismatch never throws here; it adds a message and the run continues. A case with several
    /// unmet conditions can add several messages, so the list length is not a count of failed
    /// cases.
    /// </summary>
    public static IReadOnlyList<string> RunAll()
    {
        var failures = new List<string>();

        // All three items sit on one line, separated only by their numbers. The validator must
        // split at "2." and "3." instead of seeing one item with three blanks.
        // MultipleBlanksInItem or NoDetectableItems would show that the split failed.
        FillInTheGapValidationResult oneLineNumbered = Validate(
            "1. A _____. 2. B _____. 3. C _____.",
            "1. alpha; 2. beta; 3. gamma",
            requestedItemCount: 3,
            "Vocabulary Fill-in-the-Gap");
        ExpectValid("One-line numbered studentPage", oneLineNumbered, failures);
        ExpectNoReason(
            "One-line numbered studentPage",
            oneLineNumbered,
            "MultipleBlanksInItem",
            failures);
        ExpectNoReason(
            "One-line numbered studentPage",
            oneLineNumbered,
            "NoDetectableItems",
            failures);

        // The same shape with one item per line and one solution per line. Together with the
        // previous case, this shows that both semicolon-separated and newline-separated solutions
        // must be accepted.
        FillInTheGapValidationResult eightItems = Validate(
            "1. Napoleon est ne en _____.\n" +
            "2. Il devint _____ en 1804.\n" +
            "3. La bataille d'Austerlitz eut lieu en _____.\n" +
            "4. Il organisa le _____ civil.\n" +
            "5. Son armee traversa les _____.\n" +
            "6. Il perdit a _____.\n" +
            "7. Il fut exile a _____.\n" +
            "8. Son empire changea l'_____.",
            "1. Corse\n2. empereur\n3. 1805\n4. Code\n5. Alpes\n6. Waterloo\n7. Sainte-Helene\n8. Europe",
            requestedItemCount: 8,
            "Vocabulary Fill-in-the-Gap");
        ExpectValid("Eight items, blanks, and solutions", eightItems, failures);

        // Seven well-formed items against a request for eight. The expected code is
        // MalformedNumbering, not a count-specific code, so changing how short lists are
        // classified means changing this expectation too.
        FillInTheGapValidationResult sevenItems = Validate(
            "1. A _____. 2. B _____. 3. C _____. 4. D _____. 5. E _____. 6. F _____. 7. G _____.",
            "1. a; 2. b; 3. c; 4. d; 5. e; 6. f; 7. g",
            requestedItemCount: 8,
            "Vocabulary Fill-in-the-Gap");
        ExpectInvalidReason("Seven items for requested eight", sevenItems, "MalformedNumbering", failures);

        // The vocabulary instruction has no repetition wording, so two identical "meme" answers
        // out of three must make the result invalid. The SuggestedRepairInstruction of this result
        // is checked again near the end of RunAll.
        FillInTheGapValidationResult duplicateVocabulary = Validate(
            "1. A _____. 2. B _____. 3. C _____.",
            "1. meme; 2. meme; 3. autre",
            requestedItemCount: 3,
            "Vocabulary Fill-in-the-Gap");
        ExpectInvalidReason("Duplicate vocabulary answers", duplicateVocabulary, "DuplicateAnswers", failures);

        // "Austerlitz" is the answer to item 2, but it appears only in the text of item 1. A leak
        // counts only inside the answer's own item, so AnswerLeakedInStudentPage must not be
        // reported here.
        FillInTheGapValidationResult answerElsewhere = Validate(
            "1. La bataille de Austerlitz se deroula en _____. " +
            "2. Napoleon vainquit les Autrichiens lors de la bataille de _____.",
            "1. 1805; 2. Austerlitz",
            requestedItemCount: 2,
            "Vocabulary Fill-in-the-Gap");
        ExpectNoReason("Answer appears elsewhere only", answerElsewhere, "AnswerLeakedInStudentPage", failures);

        // Here the answer "donnerent" stands in its own item, right after the blank. This is the
        // pattern that must be flagged as a leak.
        FillInTheGapValidationResult answerInOwnItem = Validate(
            "1. Ses premieres victoires ____ lui donnerent une grande reputation.",
            "1. donnerent",
            requestedItemCount: 1,
            "Grammar Fill-in-the-Gap");
        ExpectInvalidReason("Answer appears in own item", answerInOwnItem, "AnswerLeakedInStudentPage", failures);

        // The instruction text asks for the same answer form to be repeated. The three identical
        // answers may still list DuplicateAnswers as a non-blocking reason, because
        // ExpectNoInvalidReason fails only when the result is also invalid.
        FillInTheGapValidationResult repeatedByDesign = Validate(
            "1. First item _____. 2. Second item _____. 3. Third item _____.",
            "1. alpha; 2. alpha; 3. alpha",
            requestedItemCount: 3,
            "Drill practice: repeat the same answer form");
        ExpectNoInvalidReason("Explicit repetition duplicate forms", repeatedByDesign, "DuplicateAnswers", failures);

        // Repetition is allowed through the instruction together with ItemsText. The repeated
        // answer "beta" is one of the listed Focus items "alpha, beta".
        FillInTheGapValidationResult teacherRequestedRepetition = Validate(
            "1. First item _____. 2. Second item _____. 3. Third item _____.",
            "1. alpha; 2. beta; 3. beta",
            requestedItemCount: 3,
            "Repeat selected Focus items where useful",
            learningObjective: null,
            itemsText: "alpha, beta");
        ExpectNoInvalidReason("Teacher-requested duplicate forms", teacherRequestedRepetition, "DuplicateAnswers", failures);

        // In C# source, "\\_" is a backslash followed by an underscore. The student page therefore
        // holds Markdown-escaped underscores, and each escaped run must still count as a visible
        // blank.
        FillInTheGapValidationResult escapedBlankMarkers = Validate(
            "1. A \\_\\_\\_\\_\\_. 2. B \\_\\_\\_\\_\\_.",
            "1. a; 2. b",
            requestedItemCount: 2,
            "Vocabulary Fill-in-the-Gap");
        ExpectNoReason(
            "Escaped blanks",
            escapedBlankMarkers,
            "MissingVisibleBlanks",
            failures);

        // Item 1 has two blanks and item 2 has one, with three solutions for the three blanks and
        // a request for two items. The aggregate result must stay valid with Warning severity.
        // MultipleBlanksInItem may appear as a reason, but never as a blocking one.
        AiOutputQualityGuardrailResult oneBlankMultipleSolutionsResult = ValidateAggregate(
            Draft(
                "1. Napoleon ____ la bataille et ____ en exil. 2. Le peuple ____ la nouvelle.",
                "1. perdit; 2. partit; 3. apprit",
                new List<string>()),
            requestedItemCount: 2,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Vocabulary Fill-in-the-Gap");
        // Any of three conditions fails the case: an invalid result, a severity other than
        // "Warning" (compared ignoring case), or MultipleBlanksInItem among the blocking codes.
        if (!oneBlankMultipleSolutionsResult.IsValid ||
            !string.Equals(oneBlankMultipleSolutionsResult.Severity, "Warning", StringComparison.OrdinalIgnoreCase) ||
            oneBlankMultipleSolutionsResult.BlockingReasonCodes.Contains("MultipleBlanksInItem", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Two blanks with mapped solutions: expected warning-only acceptance, got valid={oneBlankMultipleSolutionsResult.IsValid}, severity={oneBlankMultipleSolutionsResult.Severity}, blocking={oneBlankMultipleSolutionsResult.BlockingReasonSummary}.");
        }

        // Eight items and eight solutions, but item 3 "3. C." has no blank. Because the count
        // matches, the expected blocking code is MissingBlank with a repair recommended, not a
        // numbering failure.
        AiOutputQualityGuardrailResult mixedItemCountFailure = ValidateAggregate(
            Draft(
                "1. A _____.\n" +
                "2. B _____.\n" +
                "3. C.\n" +
                "4. D _____.\n" +
                "5. E _____.\n" +
                "6. F _____.\n" +
                "7. G _____.\n" +
                "8. H _____.",
                "1. a; 2. b; 3. c; 4. d; 5. e; 6. f; 7. g; 8. h",
                new List<string>()),
            requestedItemCount: 8,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Vocabulary Fill-in-the-Gap");
        if (mixedItemCountFailure.IsValid ||
            !mixedItemCountFailure.RepairRecommended ||
            !mixedItemCountFailure.BlockingReasonCodes.Contains("MissingBlank", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Missing one blank: expected repair-first MissingBlank, got valid={mixedItemCountFailure.IsValid}, repair={mixedItemCountFailure.RepairRecommended}, blocking={mixedItemCountFailure.BlockingReasonSummary}.");
        }

        // ExpectAggregateRepairable fixes the requested count at 3, so every draft given to it has
        // three items. In this one, only item 2 leaks its answer.
        ExpectAggregateRepairable(
            "Answer leak only repair mode",
            Draft(
                "1. Napoleon ____ vite. 2. Ses premieres victoires ____ lui donnerent une grande reputation. 3. Il ____ tard.",
                "1. avanca; 2. donnerent; 3. partit",
                new List<string>()),
            new[] { "AnswerLeakedInStudentPage" },
            failures);

        ExpectAggregateRepairable(
            "Duplicate vocabulary repair mode",
            Draft(
                "1. A _____. 2. B _____. 3. C _____.",
                "1. meme; 2. meme; 3. autre",
                new List<string>()),
            new[] { "DuplicateAnswers" },
            failures);

        // Both problems in one draft: "meme" repeats in items 1 and 3, and item 2 leaks
        // "donnerent". Both codes must be blocking in the same result.
        ExpectAggregateRepairable(
            "Combined duplicate and leak repair mode",
            Draft(
                "1. A _____. 2. Ses premieres victoires ____ lui donnerent une reputation. 3. C _____.",
                "1. meme; 2. donnerent; 3. meme",
                new List<string>()),
            new[] { "DuplicateAnswers", "AnswerLeakedInStudentPage" },
            failures);

        // Passing null relies on the null-forgiving assignment in Draft, so this draft really
        // enters validation with a null Warnings list.
        AiStructuredMaterialOutput missingWarnings = Draft(
            "1. A _____. 2. B _____.",
            "1. alpha; 2. beta",
            warnings: null);
        AiOutputQualityGuardrailResult missingWarningsResult = ValidateAggregate(
            missingWarnings,
            requestedItemCount: 2,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Vocabulary Fill-in-the-Gap");
        // This reads the same draft instance after ValidateAggregate. It expects the guardrail to
        // replace the null Warnings on the passed object itself.
        if (missingWarnings.Warnings is null)
        {
            failures.Add("Missing warnings field: expected guardrail to normalize Warnings to an empty list.");
        }

        if (!missingWarningsResult.IsValid)
        {
            failures.Add(
                $"Missing warnings field: expected valid aggregate result, got {missingWarningsResult.BlockingReasonSummary}.");
        }

        // Item 1 shows its answer "alpha" after the blank, and item 2 shows "beta" right after its
        // blank. "beta" is also the answer to item 6, and warnings start out null.
        AiStructuredMaterialOutput currentExampleDraft = Draft(
            "1. The first clue ____ the answer alpha.\n" +
            "2. The second clue ____ beta.\n" +
            "3. The third clue gives _____.\n" +
            "4. The fourth clue gives _____.\n" +
            "5. The fifth clue gives _____.\n" +
            "6. The sixth clue gives _____.\n" +
            "7. The seventh clue gives _____.\n" +
            "8. The eighth clue gives _____.",
            "1. alpha\n2. beta\n3. gamma\n4. delta\n5. epsilon\n6. beta\n7. zeta\n8. eta",
            warnings: null);
        // Set after Draft, because Draft always assigns the title "Gap Fill".
        currentExampleDraft.Title = "Explicit repeat drill";
        // The instruction asks for repeated answers. Expected results: the leak is blocking, the
        // duplicate is not, a full-output repair is recommended, and warnings are normalized. The
        // repair instruction of this result is read again below, so this block must stay ahead of
        // that check.
        AiOutputQualityGuardrailResult currentExampleResult = ValidateAggregate(
            currentExampleDraft,
            requestedItemCount: 8,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Drill practice: repeat selected answers where useful");
        if (!currentExampleResult.BlockingReasonCodes.Contains("AnswerLeakedInStudentPage", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Current failing example: expected AnswerLeakedInStudentPage blocking reason, got {currentExampleResult.BlockingReasonSummary}.");
        }

        if (currentExampleResult.BlockingReasonCodes.Contains("DuplicateAnswers", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add("Current failing example: DuplicateAnswers should not be blocking when repetition is explicitly requested.");
        }

        if (!currentExampleResult.RepairRecommended ||
            !string.Equals(currentExampleResult.RepairMode, "FullOutputRepair", StringComparison.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Current failing example: expected one-shot full-output repair, got repair={currentExampleResult.RepairRecommended}, mode={currentExampleResult.RepairMode}.");
        }

        if (currentExampleDraft.Warnings is null)
        {
            failures.Add("Current failing example: expected missing warnings to be normalized.");
        }

        // Item 1 leaves "se lève" visible beside its blank, and item 2 has no blank at all. The
        // helper checks ReasonCodes, so these three codes may be blocking or not, as long as a
        // full-output repair is recommended.
        AiOutputQualityGuardrailResult wrongBlankPlacementResult = ValidateAggregate(
            Draft(
                "1. Margo se lève _____. 2. Elle écoute la professeure.",
                "1. se lève\n2. écoute",
                new List<string>()),
            requestedItemCount: 2,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Fill-in-the-Gap grammar practice");
        ExpectAggregateHasRepairFirstReasons(
            "Wrong blank placement repair eligibility",
            wrongBlankPlacementResult,
            failures,
            "MissingBlank",
            "AnswerAlreadyPresentNearBlank",
            "WrongBlankPlacement");

        // No item has any blank, and each answer stands in plain text. Both the page-level
        // MissingVisibleBlanks and the per-item MissingBlank are expected.
        AiOutputQualityGuardrailResult missingBlankResult = ValidateAggregate(
            Draft(
                "1. First sentence alpha. 2. Second sentence beta. 3. Third sentence gamma.",
                "1. alpha\n2. beta\n3. gamma",
                new List<string>()),
            requestedItemCount: 3,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Fill-in-the-Gap using Focus items");
        ExpectAggregateHasRepairFirstReasons(
            "Missing blanks repair eligibility",
            missingBlankResult,
            failures,
            "MissingVisibleBlanks",
            "MissingBlank");

        // Reuses currentExampleResult instead of validating again. Each phrase is matched as a
        // case-insensitive substring anywhere in the instruction.
        ExpectRepairInstructionContains(
            "Answer leak repair instruction",
            currentExampleResult.SuggestedRepairInstruction,
            failures,
            "Preserve valid material",
            "For AnswerLeakedInStudentPage",
            "Always include warnings as a JSON array");

        // duplicateVocabulary came from the direct validator, not the service. This checks that a
        // FillInTheGapValidationResult carries its own repair instruction with the
        // DuplicateAnswers guidance.
        ExpectRepairInstructionContains(
            "Duplicate vocabulary repair instruction",
            duplicateVocabulary.SuggestedRepairInstruction,
            failures,
            "For DuplicateAnswers",
            "teacher-provided target contract");
        ExpectRepairInstructionContains(
            "Wrong blank placement repair instruction",
            wrongBlankPlacementResult.SuggestedRepairInstruction,
            failures,
            "blank must replace the answer",
            "Do not leave the answer visible",
            "Bad shape",
            "Good shape");

        // The remaining cases are grouped into helpers. Each one appends to the same list and
        // returns nothing, so their order only changes the order of the messages.
        ExpectDirectRepairPromptPolicy(failures);
        ExpectForeignLanguageWrongLanguageRepair(failures);
        ExpectBilingualSourcePromptFraming(failures);
        ExpectExplicitTranslationTaskAllowsBilingualStudentPage(failures);
        ExpectGenericTargetContractFlagsOffTargetAnswers(failures);
        ExpectMinimalTechnicalGuardrailCases(failures);
        ExpectStage26HeaderAndTargetContractCases(failures);
        ExpectStage26FinalCleanupPromptCases(failures);
        ExpectQualityPassNoHiddenGrammarChecklist(failures);
        ExpectValidatorRemainsMinimal(failures);

        // The list is returned as is; callers can treat an empty list as a full pass.
        return failures;
    }

    /// <summary>
    /// Fixes the title, turns solutions on, and sets French as both the subject and the resolved
    /// student-task language. Only the page, solution, count and teacher fields vary between cases.
    /// Warnings always starts as an empty collection, so null warnings are exercised only through
    /// the aggregate path.
    /// </summary>
    private static FillInTheGapValidationResult Validate(
        string studentPage,
        string solution,
        int requestedItemCount,
        string userInstructions,
        string? learningObjective = null,
        string? itemsText = null,
        string? mustHave = null,
        string? mustNotHave = null,
        string? hintMode = null)
    {
        return FillInTheGapOutputValidator.Validate(
            new AiStructuredMaterialOutput
            {
                Title = "Gap Fill",
                StudentPage = studentPage,
                Solution = solution,
                Warnings = []
            },
            new FillInTheGapValidationContext
            {
                RequestedItemCount = requestedItemCount,
                IncludeSolutions = true,
                Subject = "French",
                UserInstructions = userInstructions,
                LearningObjective = learningObjective,
                ItemsText = itemsText,
                MustHave = mustHave,
                MustNotHave = mustNotHave,
                ResolvedStudentTaskLanguage = "French",
                HintMode = hintMode
            });
    }

    /// <summary>
    /// Builds a minimal request whose Parameters mark the material as Fill-in-the-Gap, with keys
    /// compared ignoring case. Only the Fill-in-the-Gap guardrail is registered and no language
    /// parameters are set, so language codes never appear in these results.
    /// </summary>
    private static AiOutputQualityGuardrailResult ValidateAggregate(
        AiStructuredMaterialOutput draft,
        int requestedItemCount,
        AiTaskKind taskKind,
        string userInstructions)
    {
        AiTaskRequest request = new()
        {
            TaskKind = taskKind,
            Subject = "French",
            UserInstructions = userInstructions,
            IncludeSolutions = true,
            RequestedItemCount = requestedItemCount,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Fill-in-the-Gap"
            }
        };

        // A new service and guardrail are built on every call, so one case cannot affect the next
        // through them.
        AiOutputQualityGuardrailService service = new(new IAiOutputQualityGuardrail[]
        {
            new FillInTheGapOutputQualityGuardrail()
        });

        return service.Validate(draft, request);
    }

    /// <summary>
    /// The null-forgiving operator stores a null warnings argument unchanged. This is the only way
    /// the missing-warnings cases get a draft with null Warnings.
    /// </summary>
    private static AiStructuredMaterialOutput Draft(
        string studentPage,
        string solution,
        List<string>? warnings)
    {
        return new AiStructuredMaterialOutput
        {
            Title = "Gap Fill",
            StudentPage = studentPage,
            Solution = solution,
            Warnings = warnings!
        };
    }

    /// <summary>
    /// Fails on an invalid-expected result that is valid, on a missing repair recommendation, on a
    /// mode other than FullOutputRepair, on a missing "FillInTheGap" entry in ValidatorsRun, and on
    /// each expected code absent from BlockingReasonCodes. Each condition adds its own message.
    /// </summary>
    private static void ExpectAggregateRepairable(
        string name,
        AiStructuredMaterialOutput draft,
        IReadOnlyList<string> expectedReasons,
        List<string> failures)
    {
        // The count is fixed at 3 and the instruction is plain vocabulary with no repetition
        // wording. Any draft passed in must therefore have three items, or count-related codes
        // will join the expected ones.
        AiOutputQualityGuardrailResult result = ValidateAggregate(
            draft,
            requestedItemCount: 3,
            taskKind: AiTaskKind.MaterialDraft,
            userInstructions: "Vocabulary Fill-in-the-Gap");

        if (result.IsValid)
        {
            failures.Add(name + ": expected invalid repairable aggregate result.");
        }

        if (!result.RepairRecommended)
        {
            failures.Add(name + ": expected RepairRecommended=true.");
        }

        if (!string.Equals(result.RepairMode, "FullOutputRepair", StringComparison.OrdinalIgnoreCase))
        {
            failures.Add(name + ": expected FullOutputRepair, got " + result.RepairMode + ".");
        }

        if (!result.ValidatorsRun.Contains("FillInTheGap", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(name + ": expected FillInTheGap validator marker.");
        }

        foreach (string expectedReason in expectedReasons)
        {
            if (!result.BlockingReasonCodes.Contains(expectedReason, StringComparer.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: expected blocking reason {expectedReason}, got {result.BlockingReasonSummary}.");
            }
        }
    }

    /// <summary>
    /// Unlike ExpectAggregateRepairable, this takes a result that was already computed, and it
    /// checks ReasonCodes, the full set, rather than BlockingReasonCodes. An expected code
    /// therefore passes even when it is reported as non-blocking.
    /// </summary>
    private static void ExpectAggregateHasRepairFirstReasons(
        string name,
        AiOutputQualityGuardrailResult result,
        List<string> failures,
        params string[] expectedReasons)
    {
        if (result.IsValid)
        {
            failures.Add(name + ": expected invalid repair-first aggregate result.");
        }

        if (!result.RepairRecommended ||
            !string.Equals(result.RepairMode, "FullOutputRepair", StringComparison.OrdinalIgnoreCase))
        {
            failures.Add($"{name}: expected FullOutputRepair recommendation, got repair={result.RepairRecommended}, mode={result.RepairMode}.");
        }

        foreach (string expectedReason in expectedReasons)
        {
            if (!result.ReasonCodes.Contains(expectedReason, StringComparer.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: expected reason {expectedReason}, got {result.ReasonSummary}.");
            }
        }
    }

    private static void ExpectValid(string name, FillInTheGapValidationResult result, List<string> failures)
    {
        if (!result.IsValid)
        {
            failures.Add($"{name}: expected valid but got {result.ReasonSummary}.");
        }
    }

    /// <summary>
    /// Both conditions are needed: the result must be invalid and the named reason must be listed.
    /// A valid result that lists the reason only as a warning still fails.
    /// </summary>
    private static void ExpectInvalidReason(
        string name,
        FillInTheGapValidationResult result,
        string reason,
        List<string> failures)
    {
        if (result.IsValid || !result.Reasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add($"{name}: expected invalid reason {reason}, got {result.ReasonSummary}.");
        }
    }

    /// <summary>
    /// Checks Reasons whatever the validity, so it is stricter than ExpectNoInvalidReason: the
    /// reason must not appear even as a warning.
    /// </summary>
    private static void ExpectNoReason(
        string name,
        FillInTheGapValidationResult result,
        string reason,
        List<string> failures)
    {
        if (result.Reasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add($"{name}: did not expect reason {reason}.");
        }
    }

    /// <summary>
    /// Passes on a valid result even if the reason is listed, and on an invalid result that lacks
    /// the reason. It fails only when both are true.
    /// </summary>
    private static void ExpectNoInvalidReason(
        string name,
        FillInTheGapValidationResult result,
        string reason,
        List<string> failures)
    {
        if (!result.IsValid && result.Reasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            failures.Add($"{name}: did not expect invalid reason {reason}.");
        }
    }

    /// <summary>
    /// Builds a repair-attempt request by hand. The previous invalid output is serialized as JSON,
    /// and the previous reasons are given as a comma-separated list in Parameters. The student task
    /// language is French and the teacher and instruction languages are German, so the prompt must
    /// name each concretely.
    /// </summary>
    private static void ExpectDirectRepairPromptPolicy(List<string> failures)
    {
        AiTaskRequest request = new()
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            UserInstructions = "Vocabulary Fill-in-the-Gap",
            IncludeSolutions = true,
            RequestedItemCount = 8,
            IsRepairAttempt = true,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Fill-in-the-Gap",
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedTeacherLanguage"] = "German",
                ["ResolvedInstructionLanguage"] = "German",
                ["LanguageContractIncluded"] = true.ToString(),
                ["FillInTheGapValidationReasons"] = "DuplicateAnswers, AnswerLeakedInStudentPage",
                ["PreviousInvalidFillInTheGapOutput"] = "{\"title\":\"Gap\",\"studentPage\":\"1. A _____.\",\"solution\":\"1. a\",\"warnings\":[]}"
            }
        };

        // An empty ContextBundle keeps source framing out of the prompt, and only UserPrompt is
        // inspected.
        string prompt = new AiPromptBuilder().BuildPrompt(request, new ContextBundle()).UserPrompt;
        ExpectRepairInstructionContains(
            "Direct Fill-in-the-Gap repair prompt",
            prompt,
            failures,
            "Repair the previous Fill-in-the-Gap material JSON enough for classroom use",
            "Student-facing title, instructions, and exercise items: French.",
            "Solutions, labels, teacher notes, and didactic remarks: German.",
            "Prioritize fixing hard blockers",
            "For DuplicateAnswers",
            "Always include warnings as a JSON array");
        // The comparison ignores case, so "classroom language" in any casing fails the case. The
        // prompt must use the resolved language names instead.
        ExpectTextDoesNotContain(
            "Direct Fill-in-the-Gap repair prompt concrete language",
            prompt,
            failures,
            "Classroom language/classroom language",
            "Classroom language");
    }

    /// <summary>
    /// The student-page questions are German while the request resolves the student task language
    /// to French. With both guardrails registered, a blocking WrongStudentTaskLanguage and a repair
    /// recommendation are expected, plus a repair instruction that names French.
    /// </summary>
    private static void ExpectForeignLanguageWrongLanguageRepair(List<string> failures)
    {
        AiOutputQualityGuardrailResult result = ValidateAggregateWithForeignLanguage(
            Draft(
                "1. Wann _____ Margo?\n2. Wo _____ Jean?\n3. Welche Aufgabe _____ Margo?\n" +
                "4. Warum _____ Jean?\n5. Was _____ Margo?\n6. Welche Aussage _____?",
                "1. alpha\n2. beta\n3. gamma\n4. delta\n5. epsilon\n6. zeta",
                new List<string>()),
            requestedItemCount: 6,
            userInstructions: "Fill-in-the-Gap in the target language",
            learningObjective: "Use teacher-provided target words");

        if (result.IsValid ||
            !result.RepairRecommended ||
            !result.BlockingReasonCodes.Contains("WrongStudentTaskLanguage", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Foreign-language wrong-language repair: expected repair-first WrongStudentTaskLanguage, got valid={result.IsValid}, repair={result.RepairRecommended}, blocking={result.BlockingReasonSummary}.");
        }

        ExpectRepairInstructionContains(
            "Foreign-language wrong-language repair instruction",
            result.SuggestedRepairInstruction,
            failures,
            "Target language: French",
            "fully French",
            "Do not insert classroom-language words or translated vocabulary into target-language sentences");
    }

    /// <summary>
    /// The only context item is a French–German word list marked for full inclusion. The prompt
    /// must tell the model to use such sources for content without copying their mixed-language
    /// style into student sentences.
    /// </summary>
    private static void ExpectBilingualSourcePromptFraming(List<string> failures)
    {
        AiTaskRequest request = BuildFrenchGermanGapRequest(
            requestedItemCount: 6,
            userInstructions: "Grammatik-Lueckentext",
            learningObjective: "Verben im Praesens auf -er");
        ContextBundle context = new()
        {
            Items =
            [
                new ContextBundleItem
                {
                    DisplayName = "Bilingual vocabulary",
                    RoleHint = "Source document",
                    ContentStatus = "ExtractedText",
                    Reason = "Teacher selected source",
                    InclusionDecision = ContextInclusionDecision.FullContent,
                    Preview =
                        "se lever - aufstehen\n" +
                        "prendre le bus - den Bus nehmen\n" +
                        "le soir - abends\n" +
                        "German explanation: Verben im Praesens."
                }
            ]
        };

        string prompt = new AiPromptBuilder().BuildPrompt(request, context).UserPrompt;

        ExpectRepairInstructionContains(
            "Bilingual source framing",
            prompt,
            failures,
            "SOURCE USE FOR FOREIGN-LANGUAGE EXERCISES",
            "Do not imitate their mixed-language style",
            "write all studentPage exercise sentences fully in French");
    }

    /// <summary>
    /// Calls the language guardrail directly, without the service, using instructions that
    /// explicitly ask for bilingual translation practice. The solution is empty because only the
    /// bilingual student page is judged, and it must raise neither language code.
    /// </summary>
    private static void ExpectExplicitTranslationTaskAllowsBilingualStudentPage(List<string> failures)
    {
        AiTaskRequest request = BuildFrenchGermanGapRequest(
            requestedItemCount: 3,
            userInstructions: "Create bilingual translation practice French-German.",
            learningObjective: "Bilingual vocabulary mediation");

        ForeignLanguageStudentTaskLanguageGuardrail guardrail = new();
        AiOutputQualityGuardrailResult result = guardrail.Validate(
            Draft(
                "1. se lever - aufstehen _____.\n2. prendre le bus - den Bus nehmen _____.\n3. le soir - abends _____.",
                solution: string.Empty,
                warnings: []),
            request);

        if (result.ReasonCodes.Contains("MixedExerciseLanguage", StringComparer.OrdinalIgnoreCase) ||
            result.ReasonCodes.Contains("WrongStudentTaskLanguage", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Explicit translation task: expected bilingual studentPage to bypass wrong-language guardrail, got {result.ReasonSummary}.");
        }
    }

    /// <summary>
    /// "delta" is not among the Focus items and "gamma" is never used. This gives one off-target
    /// answer and one unused Focus item, and both codes are expected. Validity itself is not
    /// checked.
    /// </summary>
    private static void ExpectGenericTargetContractFlagsOffTargetAnswers(List<string> failures)
    {
        FillInTheGapValidationResult wrongTargetType = Validate(
            "1. First item _____. 2. Second item _____. 3. Third item _____.",
            "1. alpha; 2. beta; 3. delta",
            requestedItemCount: 3,
            userInstructions: "Fill-in-the-Gap using only the Focus items",
            itemsText: "alpha, beta, gamma");

        if (!wrongTargetType.Reasons.Contains("WrongAnswerTargetType", StringComparer.OrdinalIgnoreCase) ||
            !wrongTargetType.Reasons.Contains("FocusItemsMissing", StringComparer.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Generic Focus contract: expected WrongAnswerTargetType and FillInTheGapFocusItemsMissing, got {wrongTargetType.ReasonSummary}.");
        }
    }

    private static void ExpectMinimalTechnicalGuardrailCases(List<string> failures)
    {
        // The must-have "gamma" appears nowhere in the output, so the result must be invalid with
        // MustHaveMissing.
        FillInTheGapValidationResult mustHaveMissing = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. alpha; 2. beta",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap with explicit must-haves",
            mustHave: "gamma");
        ExpectInvalidReason(
            "Minimal guardrail explicit must-have missing",
            mustHaveMissing,
            "MustHaveMissing",
            failures);

        // With HintMode "NoHints", a "Word bank:" line listing the answers must be invalid as
        // WordBankLeak. The next case uses an "Answers:" line and expects a different code.
        FillInTheGapValidationResult noHintWordBankLeak = Validate(
            "Word bank: alpha, beta\n1. First item _____. 2. Second item _____.",
            "1. alpha; 2. beta",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap without hints",
            hintMode: "NoHints");
        ExpectInvalidReason(
            "Minimal guardrail NoHints word bank leak",
            noHintWordBankLeak,
            "WordBankLeak",
            failures);

        FillInTheGapValidationResult noHintAnswerListLeak = Validate(
            "Answers: alpha, beta\n1. First item _____. 2. Second item _____.",
            "1. alpha; 2. beta",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap without hints",
            hintMode: "NoHints");
        ExpectInvalidReason(
            "Minimal guardrail unexpected answer list",
            noHintAnswerListLeak,
            "UnexpectedAnswerListInStudentPage",
            failures);

        // The solutions contain the words "wrong case" and "wrong agreement". With no Focus items
        // and no must-not-have list given, these wordings must not raise WrongAnswerTargetType or
        // MustNotHaveViolation.
        FillInTheGapValidationResult technicalFormOnlyIssue = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. wrong case; 2. wrong agreement",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using teacher targets");
        ExpectNoReason(
            "Minimal guardrail does not block hidden wrong-case wording",
            technicalFormOnlyIssue,
            "WrongAnswerTargetType",
            failures);
        ExpectNoReason(
            "Minimal guardrail does not treat hidden wrong-case wording as must-not-have",
            technicalFormOnlyIssue,
            "MustNotHaveViolation",
            failures);
    }

    private static void ExpectStage26HeaderAndTargetContractCases(List<string> failures)
    {
        // The "Name:" and "Date:" lines carry long underscore runs. Removing them as header lines
        // must not also remove item 1, so the result must be valid with no
        // MissingFirstItemAfterCleanup.
        FillInTheGapValidationResult headerPreserved = Validate(
            "Name: __________\nDate: __________\n1. The first sentence has _____.\n2. The second sentence has _____.",
            "1. alpha\n2. beta",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using the requested Focus items",
            itemsText: "alpha, beta");
        ExpectValid("Stage 2.6 header cleanup preserves item 1", headerPreserved, failures);
        ExpectNoReason(
            "Stage 2.6 header cleanup preserves item 1",
            headerPreserved,
            "MissingFirstItemAfterCleanup",
            failures);

        // With no header present, the HeaderCleanupRemovedLines diagnostic must not be emitted.
        FillInTheGapValidationResult noHeaderAndNoCleanup = Validate(
            "1. The first sentence has _____.\n2. The second sentence has _____.",
            "1. alpha\n2. beta",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using the requested Focus items",
            itemsText: "alpha, beta");
        ExpectNoReason(
            "Stage 2.6 no header no cleanup diagnostic",
            noHeaderAndNoCleanup,
            "HeaderCleanupRemovedLines",
            failures);

        // The page starts at "2." while three solutions are given, so item 1 is truly absent. That
        // case must be invalid with MissingFirstItemAfterCleanup.
        FillInTheGapValidationResult actualMissingItemOne = Validate(
            "2. The second sentence has _____.\n3. The third sentence has _____.",
            "1. alpha\n2. beta\n3. gamma",
            requestedItemCount: 3,
            userInstructions: "Fill-in-the-Gap using the requested Focus items",
            itemsText: "alpha, beta, gamma");
        ExpectInvalidReason(
            "Stage 2.6 missing first item after cleanup",
            actualMissingItemOne,
            "MissingFirstItemAfterCleanup",
            failures);

        // Under NoHints, a parenthetical right after the blank and inside the sentence counts as a
        // hint leak.
        FillInTheGapValidationResult parentheticalLeak = Validate(
            "1. The first sentence has ____ (base form).",
            "1. alpha",
            requestedItemCount: 1,
            userInstructions: "Fill-in-the-Gap using the requested Focus items",
            itemsText: "alpha",
            hintMode: "NoHints");
        ExpectInvalidReason(
            "Stage 2.6 NoHints parenthetical leak",
            parentheticalLeak,
            "ParentheticalHintLeak",
            failures);

        // The same parenthetical placed after the sentence's full stop, under the
        // ParentheticalHintAfterSentence mode, must not count as a leak.
        FillInTheGapValidationResult allowedPostSentenceHint = Validate(
            "1. The first sentence has ____ . (base form)",
            "1. alpha",
            requestedItemCount: 1,
            userInstructions: "Fill-in-the-Gap using the requested Focus items",
            itemsText: "alpha",
            hintMode: "ParentheticalHintAfterSentence");
        ExpectNoReason(
            "Stage 2.6 sentence parenthetical hint allowed",
            allowedPostSentenceHint,
            "ParentheticalHintLeak",
            failures);

        FillInTheGapValidationResult wrongTargetType = Validate(
            "1. The first sentence has _____. 2. The second sentence has _____. 3. The third sentence has _____.",
            "1. alpha; 2. beta; 3. delta",
            requestedItemCount: 3,
            userInstructions: "Use only the Focus items as answer targets",
            itemsText: "alpha, beta, gamma");
        ExpectInvalidReason(
            "Stage 2.6 explicit Focus wrong target type",
            wrongTargetType,
            "WrongAnswerTargetType",
            failures);

        const string allFocusItems = "alpha, beta, gamma, delta";
        // "epsilon" stands in for the Focus item "delta", so "delta" is the one item expected in
        // the missing list.
        FillInTheGapValidationResult missingTeacherFocus = Validate(
            "1. First item _____.\n2. Second item _____.\n3. Third item _____.\n4. Fourth item _____.",
            "1. alpha\n2. beta\n3. gamma\n4. epsilon",
            requestedItemCount: 4,
            userInstructions: "Fill-in-the-Gap using only Focus items",
            itemsText: allFocusItems);
        // FillInTheGapFocusItemsMissing is searched as text, ignoring case. Any entry containing
        // "delta" satisfies the second condition.
        if (!missingTeacherFocus.Reasons.Contains("FocusItemsMissing", StringComparer.OrdinalIgnoreCase) ||
            !missingTeacherFocus.FillInTheGapFocusItemsMissing.Contains("delta", StringComparison.OrdinalIgnoreCase))
        {
            failures.Add(
                $"Stage 2.6 focus items missing: expected missing 'delta', got reasons={missingTeacherFocus.ReasonSummary}, missing={missingTeacherFocus.FillInTheGapFocusItemsMissing}.");
        }

        // The must-not-have list holds "se lever" and "prendre", while the solutions hold "se
        // leve" and "prend". The case still expects MustNotHaveViolation.
        FillInTheGapValidationResult mustNotHave = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. se leve; 2. prend",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using the requested target words",
            mustNotHave: "se lever, prendre");
        ExpectInvalidReason(
            "Stage 2.6 must-not-have respected",
            mustNotHave,
            "MustNotHaveViolation",
            failures);
    }

    private static void ExpectStage26FinalCleanupPromptCases(List<string> failures)
    {
        // A single builder instance is reused for every prompt in this helper.
        AiPromptBuilder promptBuilder = new();
        AiTaskRequest repeatedGrammarRequest = BuildFrenchGermanGapRequest(
            requestedItemCount: 3,
            userInstructions: "Lückentext zur Grammatik: Verbes en -er im présent",
            learningObjective: "Verbes en -er im présent");
        string repeatedGrammarPrompt = promptBuilder
            .BuildPrompt(repeatedGrammarRequest, new ContextBundle())
            .UserPrompt;

        // The teacher's own topic wording must come through in the prompt.
        ExpectRepairInstructionContains(
            "Stage 2.6 final no French regular-er hidden prompt rules",
            repeatedGrammarPrompt,
            failures,
            "Verbes en -er");
        // This list forbids "écoute" and "arrive", which the Focus-prompt case below requires.
        // Those words may appear only when the teacher supplies them, not as built-in examples.
        ExpectTextDoesNotContain(
            "Stage 2.6 final no French regular-er hidden prompt rules",
            repeatedGrammarPrompt,
            failures,
            "écoute",
            "arrive",
            "révise",
            "jouons",
            "travaillez",
            "parlent",
            "regular -er forms such as",
            "Avoid irregular or reflexive",
            "irregular/reflexive");

        // Reflexive and irregular answers with no teacher must-not-have list must not be flagged.
        // The instruction topic alone adds no exclusions.
        FillInTheGapValidationResult source234 = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. prendre; 2. se lever",
            requestedItemCount: 2,
            userInstructions: "Lückentext zur Grammatik: Verbes en -er im présent");
        ExpectNoReason(
            "Stage 2.6 final no built-in irregular/reflexive exclusion",
            source234,
            "WrongAnswerTargetType",
            failures);
        ExpectNoReason(
            "Stage 2.6 final no built-in irregular/reflexive forbidden targets",
            source234,
            "MustNotHaveViolation",
            failures);

        // ItemsText is set after construction because BuildFrenchGermanGapRequest takes no items
        // argument.
        AiTaskRequest withFocus = BuildFrenchGermanGapRequest(
            requestedItemCount: 3,
            userInstructions: "Focus items: arrive, écoute, regarde",
            learningObjective: "Requested count: 3");
        withFocus.ItemsText = "arrive, écoute, regarde";
        string focusPrompt = promptBuilder.BuildPrompt(withFocus, new ContextBundle()).UserPrompt;
        ExpectRepairInstructionContains(
            "Stage 2.6 final Focus items are teacher-provided targets",
            focusPrompt,
            failures,
            "arrive",
            "écoute",
            "regarde");

        // "regarde" is never used and "autre" is off target, so both WrongAnswerTargetType and
        // FocusItemsMissing are expected on an invalid result.
        FillInTheGapValidationResult missingFocus = Validate(
            "1. First item _____. 2. Second item _____. 3. Third item _____.",
            "1. arrive; 2. écoute; 3. autre",
            requestedItemCount: 3,
            userInstructions: "Use only Focus items as answer targets",
            itemsText: "arrive, écoute, regarde");
        ExpectInvalidReason(
            "Stage 2.6 final missing teacher Focus item",
            missingFocus,
            "WrongAnswerTargetType",
            failures);
        ExpectInvalidReason(
            "Stage 2.6 final missing teacher Focus item warning",
            missingFocus,
            "FocusItemsMissing",
            failures);

        // When the teacher supplies a must-not-have list, the same answers must raise both
        // MustNotHaveViolation and WrongAnswerTargetType.
        FillInTheGapValidationResult teacherMustNotHave = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. se lever; 2. prendre",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using teacher targets",
            mustNotHave: "se lever, prendre");
        ExpectInvalidReason(
            "Stage 2.6 final must-not-have is teacher-provided",
            teacherMustNotHave,
            "MustNotHaveViolation",
            failures);
        ExpectInvalidReason(
            "Stage 2.6 final must-not-have raises generic wrong target",
            teacherMustNotHave,
            "WrongAnswerTargetType",
            failures);

        // The same solutions without a must-not-have list must raise neither code. Both codes
        // depend only on teacher input.
        FillInTheGapValidationResult noBuiltInMustNotHave = Validate(
            "1. First item _____. 2. Second item _____.",
            "1. se lever; 2. prendre",
            requestedItemCount: 2,
            userInstructions: "Fill-in-the-Gap using teacher targets");
        ExpectNoReason(
            "Stage 2.6 final no built-in must-not-have",
            noBuiltInMustNotHave,
            "MustNotHaveViolation",
            failures);
        ExpectNoReason(
            "Stage 2.6 final no built-in must-not-have wrong target",
            noBuiltInMustNotHave,
            "WrongAnswerTargetType",
            failures);

        // A time-of-day topic must receive none of the verb-exclusion phrasing.
        AiTaskRequest timeNoVerbExclusions = BuildFrenchGermanGapRequest(
            requestedItemCount: 3,
            userInstructions: "Lückentext zu Uhrzeiten",
            learningObjective: "Uhrzeiten");
        string timePrompt = promptBuilder.BuildPrompt(timeNoVerbExclusions, new ContextBundle()).UserPrompt;
        ExpectTextDoesNotContain(
            "Stage 2.6 final time request receives no verb exclusions",
            timePrompt,
            failures,
            "regular -er forms such as",
            "Avoid irregular or reflexive",
            "irregular/reflexive",
            "French regular -er");
    }

    /// <summary>
    /// The quality-pass prompt must phrase its checks generically and must not carry language- or
    /// subject-specific examples.
    /// </summary>
    private static void ExpectQualityPassNoHiddenGrammarChecklist(List<string> failures)
    {
        AiTaskRequest request = BuildFrenchGermanGapRequest(
            requestedItemCount: 2,
            userInstructions: "Lückentext mit teacher-provided Focus items",
            learningObjective: "Focus items from teacher input");

        AiStructuredMaterialOutput draft = Draft(
            "1. First item _____.\n2. Second item _____.",
            "1. alpha\n2. beta",
            []);

        // "French" is passed explicitly as the third argument, next to the request and the draft
        // being checked.
        string prompt = FillInTheGapAiQualityPass.BuildPromptForTesting(request, draft, "French");

        ExpectRepairInstructionContains(
            "Quality pass generic inflection and sentence-fit wording",
            prompt,
            failures,
            "Check the completed sentence after inserting each solution into its blank",
            "repair either the sentence frame or the answer form",
            "ordinary inflection and agreement requirements",
            "Do not use hardcoded app-side grammar lists",
            "Return only corrected studentPage and solution data",
            "Return valid JSON only",
            "Check whether each blank tests a meaningful answer target",
            "If a blank tests a weak filler word or arbitrary context word",
            "rewrite the item so that the blank tests a more important answer target from the teacher request, Focus items, learning objective, or source/context material",
            "Do not invent a fixed subject list",
            "After replacing an answer target, rewrite the sentence frame");
        // OrdinalIgnoreCase does not fold accents, so the fragment "ecoute" here does not match
        // "écoute". Only the unaccented spelling is forbidden by this line.
        ExpectTextDoesNotContain(
            "Quality pass no language-specific examples",
            prompt,
            failures,
            "der/die/das",
            "Imperialismus",
            "Rivalit",
            "parler",
            "ecoute",
            "Latin declension examples",
            "Die Lampe",
            "Das Buch",
            "Sofa");
    }

    /// <summary>
    /// Reads the validator's source file from disk and checks that none of the listed identifiers
    /// appear in it. The case therefore needs the working directory to be inside or below a folder
    /// from which the file can be reached.
    /// </summary>
    private static void ExpectValidatorRemainsMinimal(List<string> failures)
    {
        string? validatorPath = FindSourceFile(
            "WinUI",
            "Services",
            "Ai",
            "Validation",
            "FillInTheGapOutputValidator.cs");
        // FindSourceFile returns an empty string when nothing is found. The early return records a
        // single message instead of scanning.
        if (string.IsNullOrWhiteSpace(validatorPath))
        {
            failures.Add("Validator minimal scan: could not locate FillInTheGapOutputValidator.cs.");
            return;
        }

        string validatorSource = File.ReadAllText(validatorPath);
        ExpectTextDoesNotContain(
            "Validator remains free of active hardcoded grammar validators",
            validatorSource,
            failures,
            "GermanKnownNounGenders",
            "AgreementLanguage",
            "GermanArticleBeforeBlankRegex",
            "FrenchRegular",
            "case/gender validator",
            "IsImportantHistoryTerm",
            "DetectKeyConcept",
            "HistoryTermList",
            "WeakHistoryAnswerList",
            "IsSubjectRelevantAnswer",
            "ScoreDidacticImportance",
            "HistoryTerm",
            "KeyConceptDetector",
            "DidacticImportance",
            "SubjectRelevantAnswer");
    }

    /// <summary>
    /// Walks upward from the working directory and at each level tries the relative path both
    /// directly and under a "NorraVio.WinUI" folder. This lets the scan work from a build
    /// output folder below the project as well as from the repository root. When nothing is found
    /// at any ancestor, it returns an empty string rather than null, and the caller tests with
    /// IsNullOrWhiteSpace to cover both.
    /// </summary>
    private static string? FindSourceFile(params string[] segments)
    {
        string relativePath = Path.Combine(segments);
        DirectoryInfo? directory = new(Directory.GetCurrentDirectory());
        while (directory is not null)
        {
            string candidate = Path.Combine(directory.FullName, relativePath);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            string nested = Path.Combine(directory.FullName, "NorraVio.WinUI", relativePath);
            if (File.Exists(nested))
            {
                return nested;
            }

            // The loop ends after the file-system root, whose Parent is null.
            directory = directory.Parent;
        }

        return string.Empty;
    }

    /// <summary>
    /// Registers both guardrails, so language codes such as WrongStudentTaskLanguage can appear
    /// alongside the gap codes in one result.
    /// </summary>
    private static AiOutputQualityGuardrailResult ValidateAggregateWithForeignLanguage(
        AiStructuredMaterialOutput draft,
        int requestedItemCount,
        string userInstructions,
        string learningObjective)
    {
        AiTaskRequest request = BuildFrenchGermanGapRequest(
            requestedItemCount,
            userInstructions,
            learningObjective);

        AiOutputQualityGuardrailService service = new(new IAiOutputQualityGuardrail[]
        {
            new FillInTheGapOutputQualityGuardrail(),
            new ForeignLanguageStudentTaskLanguageGuardrail()
        });

        return service.Validate(draft, request);
    }

    /// <summary>
    /// Fixed French–German contract: target and student-task language French, instruction and
    /// teacher language German, grade "Grade 7". LanguageContractIncluded holds the text from
    /// true.ToString(), which is "True".
    /// </summary>
    private static AiTaskRequest BuildFrenchGermanGapRequest(
        int requestedItemCount,
        string userInstructions,
        string learningObjective)
    {
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.MaterialDraft,
            Subject = "French",
            GradeLevel = "Grade 7",
            InstructionLanguage = "German",
            UserInstructions = userInstructions,
            LearningObjective = learningObjective,
            IncludeSolutions = true,
            RequestedItemCount = requestedItemCount,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaterialType"] = "Fill-in-the-Gap",
                ["WizardId"] = "fill-in-the-gap",
                ["ResolvedTargetLanguage"] = "French",
                ["ResolvedStudentTaskLanguage"] = "French",
                ["ResolvedInstructionLanguage"] = "German",
                ["ResolvedTeacherLanguage"] = "German",
                ["LanguageContractIncluded"] = true.ToString()
            }
        };
    }

    /// <summary>
    /// Used for both repair instructions and whole prompts. Each expected fragment is a
    /// case-insensitive substring, and each missing fragment adds its own message.
    /// </summary>
    private static void ExpectRepairInstructionContains(
        string name,
        string instruction,
        List<string> failures,
        params string[] expectedFragments)
    {
        foreach (string fragment in expectedFragments)
        {
            if (!instruction.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: expected repair text to contain '{fragment}'.");
            }
        }
    }

    /// <summary>
    /// The mirror of ExpectRepairInstructionContains. Any forbidden fragment found in any casing
    /// adds one message, so several hits in one text add several messages.
    /// </summary>
    private static void ExpectTextDoesNotContain(
        string name,
        string text,
        List<string> failures,
        params string[] forbiddenFragments)
    {
        foreach (string fragment in forbiddenFragments)
        {
            if (text.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                failures.Add($"{name}: did not expect text to contain '{fragment}'.");
            }
        }
    }
}
