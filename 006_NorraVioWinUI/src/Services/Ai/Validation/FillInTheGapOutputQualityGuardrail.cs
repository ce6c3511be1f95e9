/*
 * Checks an AI-generated fill-in-the-gap draft against the request that produced it and turns the
 * findings into a guardrail result. Validate packs request fields and named parameters into a
 * context for FillInTheGapOutputValidator, then copies its verdict, counts, targets and reason
 * codes into the result. It then adds readable messages and applies typed gap-fill mode checks,
 * which can only push the result toward invalid. Those checks parse the student page's word-bank
 * line and the solution's numbered answers with regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai.Prompting;

namespace NorraVio.WinUI.Services.Ai.Validation;

public sealed class FillInTheGapOutputQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Matches when taskKind equals the FillInTheGap enum name, ignoring case, or when materialType
    /// contains "fill-in" or "gap" anywhere. For example, "Gap Fill Worksheet" qualifies whatever
    /// the task kind is.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind)
    {
        return string.Equals(taskKind, AiTaskKind.FillInTheGap.ToString(), StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("fill-in", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("gap", StringComparison.OrdinalIgnoreCase);
    }

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        // Guarantees a non-null Warnings list on the draft before the shared instance is handed to
        // the validator.
        draft.Warnings ??= new List<string>();
        // Its IncludeSolutions flag decides the missing-solution suppression below, and its part
        // summaries are copied into the result.
        var outputOptions = AiOutputPartOptions.FromRequest(request);
        // Some context fields try several parameter keys in turn, and the first non-blank one
        // wins. For example, if ResolvedTeacherLanguage is whitespace, GetParameter returns null
        // and TeacherFacingLanguage is tried next.
        var validation = FillInTheGapOutputValidator.Validate(
            draft,
            new FillInTheGapValidationContext
            {
                RequestedItemCount = request.RequestedItemCount,
                IncludeSolutions = request.IncludeSolutions,
                Subject = request.Subject,
                LearningObjective = request.LearningObjective,
                UserInstructions = request.UserInstructions,
                ItemsText = request.ItemsText,
                MustHave = request.MustHave,
                MustNotHave = request.MustNotHave,
                MaterialType = GetParameter(request, "MaterialType"),
                WizardId = GetParameter(request, "WizardId"),
                ResolvedStudentTaskLanguage = GetParameter(request, "ResolvedStudentTaskLanguage"),
                ResolvedTargetLanguage = GetParameter(request, "ResolvedTargetLanguage"),
                SubjectLanguage = GetParameter(request, "SubjectLanguage"),
                ResolvedTeacherFacingLanguage = GetParameter(request, "ResolvedTeacherLanguage")
                    ?? GetParameter(request, "TeacherFacingLanguage")
                    ?? GetParameter(request, "ResolvedTeacherFacingLanguage"),
                ResolvedInstructionLanguage = GetParameter(request, "ResolvedInstructionLanguage")
                    ?? request.InstructionLanguage,
                HintMode = GetParameter(request, "FillInTheGapHintMode") ?? GetParameter(request, "HintMode")
            });

        // Severity maps Invalid to "Error", Warning to "Warning" and anything else to "Info". All
        // repair fields follow the validator's IsValid at this point, though typed checks may
        // overwrite them later.
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = validation.IsValid,
            Severity = validation.Severity == FillInTheGapValidationSeverity.Invalid
                ? "Error"
                : validation.Severity == FillInTheGapValidationSeverity.Warning ? "Warning" : "Info",
            ValidatorsRun = new List<string> { "FillInTheGap" },
            MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            DetectedStudentItemCount = validation.StudentItemCount,
            DetectedSolutionItemCount = validation.SolutionItemCount,
            DetectedBlankCount = validation.BlankCount,
            FillInTheGapRequestedTarget = validation.FillInTheGapRequestedTarget,
            FillInTheGapValidAnswerTypes = validation.FillInTheGapValidAnswerTypes,
            FillInTheGapInvalidAnswerTypes = validation.FillInTheGapInvalidAnswerTypes,
            FillInTheGapRequiredTargets = validation.FillInTheGapRequiredTargets,
            FillInTheGapForbiddenTargets = validation.FillInTheGapForbiddenTargets,
            FillInTheGapFocusItemsUsed = validation.FillInTheGapFocusItemsUsed,
            FillInTheGapFocusItemsMissing = validation.FillInTheGapFocusItemsMissing,
            FillInTheGapHintMode = validation.FillInTheGapHintMode,
            GuardrailRequiredParts = outputOptions.RequiredPartsSummary,
            GuardrailOptionalParts = outputOptions.OptionalPartsSummary,
            RepairRecommended = !validation.IsValid,
            RepairMode = validation.IsValid ? "None" : "FullOutputRepair",
            RepairPromptIncludedOutputOptions = !validation.IsValid,
            SuggestedRepairInstruction = validation.SuggestedRepairInstruction
        };
        // Every reason is recorded, but blocking reasons are copied only for an invalid draft. A
        // valid draft with warnings therefore starts with no blocking codes.
        result.ReasonCodes.AddRange(validation.Reasons);
        if (!validation.IsValid)
            result.BlockingReasonCodes.AddRange(validation.BlockingReasons);

        // Validator messages are added before the typed-mode messages. The fallback message below
        // appears only if neither step produced any message.
        AddReasonMessages(validation, result);
        ApplyTypedModeContract(draft, request, result);
        // Suppression applies only when solutions were not requested and the solution text is
        // blank. The code is listed as suppressed, but nothing is removed from ReasonCodes.
        if (!outputOptions.IncludeSolutions && string.IsNullOrWhiteSpace(draft.Solution))
        {
            result.MissingSolutionSuppressedBecauseSolutionsNotRequested = true;
            result.SuppressedReasonCodes.Add("MissingSolution");
            result.SuppressedMessages.Add("MissingSolution suppressed because IncludeSolutions=false.");
        }
        // This branch tests the validator's own verdict, not result.IsValid after the typed
        // checks.
        if (!validation.IsValid)
        {
            if (result.Messages.Count == 0)
                result.Messages.Add("student task appears incomplete.");
        }
        else if (validation.Severity == FillInTheGapValidationSeverity.Warning)
        {
            result.Messages.Add("Some gap-fill content may need teacher review against the explicit target contract.");
        }
        return result;
    }


    /// <summary>
    /// Does nothing unless typed modes are enabled globally, the request resolves to a subtype, and
    /// that subtype is a gap-fill mode. When it runs, the resolved mode value replaces the
    /// validator's hint mode.
    /// </summary>
    private static void ApplyTypedModeContract(AiStructuredMaterialOutput draft, AiTaskRequest request, AiOutputQualityGuardrailResult result)
    {
        if (!AiPromptArchitectureOptions.EnableTypedGapFillModes ||
            !MaterialTaskSubtypeRegistry.TryResolve(request, out var mode) ||
            !MaterialTaskSubtypeRegistry.IsGapFillMode(mode))
            return;

        result.FillInTheGapHintMode = mode.Value;
        var student = draft.StudentPage ?? string.Empty;
        // Worked example: "Word bank: ran, went; saw" gives [ran, went, saw], and the solution
        // lines "1. went", "2. saw", "3. ran" give [went, saw, ran]. Every answer is in the bank
        // and the order differs, so no error is raised.
        if (mode == NorraVio.WinUI.Models.MaterialTaskSubtypeIds.GapFillWithWordBank)
        {
            var bank = ExtractWordBank(student);
            var answers = ExtractNumberedAnswers(draft.Solution ?? string.Empty);
            if (bank.Count == 0) AddTypedError(result, "TypedGapFillWordBankMissing", "Word Bank mode requires a visible word bank.");
            // The membership check is skipped when the solution has no numbered answers, so a
            // missing answer key alone never triggers it.
            if (answers.Count > 0 && answers.Any(answer => !bank.Contains(answer, System.StringComparer.OrdinalIgnoreCase)))
                AddTypedError(result, "TypedGapFillAnswerMissingFromBank", "every solution answer must occur in the word bank.");
            // Order is flagged only when the bank and the answers have equal counts. A bank padded
            // with one distractor is never checked for order.
            if (answers.Count > 0 && bank.Count == answers.Count && bank.SequenceEqual(answers, System.StringComparer.OrdinalIgnoreCase))
                AddTypedError(result, "TypedGapFillWordBankInSolutionOrder", "word bank must not appear in solution order.");
        }
        else if (ContainsWordBank(student))
        {
            AddTypedError(result, "TypedGapFillUnexpectedWordBank", "the selected Gap Fill mode does not permit a word bank.");
        }

        // This check is independent of the word-bank branch. Grammar Focus needs a non-blank
        // GapFillGrammarFocus parameter.
        if (mode == NorraVio.WinUI.Models.MaterialTaskSubtypeIds.GapFillGrammarFocus &&
            string.IsNullOrWhiteSpace(GetParameter(request, "GapFillGrammarFocus")))
        {
            AddTypedError(result, "TypedGapFillGrammarFocusMissing", "Grammar Focus mode requires an explicit target structure.");
        }
    }

    private static IReadOnlyList<string> ExtractWordBank(string studentPage)
    {
        // Uses only the first line that starts with "word bank" (any whitespace inside, any case)
        // or "wortbank" followed by a colon. Everything after the colon is split on commas,
        // semicolons or pipes, trimmed, and blank entries are dropped.
        var match = Regex.Match(studentPage, @"(?im)^\s*(?:word\s*bank|wortbank)\s*:\s*(.+)$");
        if (!match.Success) return new List<string>();
        return Regex.Split(match.Groups[1].Value, @"[,;|]").Select(value => value.Trim()).Where(value => value.Length > 0).ToList();
    }

    private static IReadOnlyList<string> ExtractNumberedAnswers(string solution)
    {
        // Matches lines such as "3. went" or "3) went" and takes the whole rest of the line, with
        // a trailing carriage return excluded. So "1. went (past)" yields "went (past)", which
        // will not equal the bank entry "went".
        return Regex.Matches(solution, @"(?m)^\s*\d+[\.\)]\s*([^\r\n]+)\r?$")
            .Select(match => match.Groups[1].Value.Trim()).Where(value => value.Length > 0).ToList();
    }

    /// <summary>
    /// Looks only for the header and colon, so a header with an empty list still counts as a word
    /// bank here.
    /// </summary>
    private static bool ContainsWordBank(string value)
        => Regex.IsMatch(value, @"(?im)^\s*(?:word\s*bank|wortbank)\s*:");

    /// <summary>
    /// Adds the code at most once, case-insensitively, to both reason lists, and always appends the
    /// message. It forces the result to invalid, Error and full repair, and replaces any validator
    /// repair instruction with the fixed structural one.
    /// </summary>
    private static void AddTypedError(AiOutputQualityGuardrailResult result, string code, string message)
    {
        if (!result.ReasonCodes.Contains(code, System.StringComparer.OrdinalIgnoreCase)) result.ReasonCodes.Add(code);
        if (!result.BlockingReasonCodes.Contains(code, System.StringComparer.OrdinalIgnoreCase)) result.BlockingReasonCodes.Add(code);
        result.Messages.Add(message);
        result.IsValid = false;
        result.Severity = "Error";
        result.RepairRecommended = true;
        result.RepairMode = "FullOutputRepair";
        result.RepairPromptIncludedOutputOptions = true;
        result.SuggestedRepairInstruction = "Repair only deterministic Gap Fill structure, word-bank membership/order, numbering, and explicit grammar-focus compliance. Preserve valid answers and never invent uncertain semantic solutions.";
    }

    private static void AddReasonMessages(FillInTheGapValidationResult result, AiOutputQualityGuardrailResult guardrailResult)
    {
        // Reasons are deduplicated ignoring case, and unknown codes map to an empty string, which
        // adds nothing.
        foreach (var reason in result.Reasons.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var message = reason switch
            {
                "MultipleBlanksInItem" => "One item contains more than one blank. Please review whether it should be split into separate items.",
                "MissingBlank" => "At least one Fill-in-the-Gap item has no visible blank. Please review or add the missing blank.",
                "MissingVisibleBlanks" => "The generated Fill-in-the-Gap material appears to have fewer visible blanks than expected.",
                "SolutionNumberingMismatch" => "The solution count does not perfectly match the student items. Please review the answer key alignment.",
                "DuplicateAnswers" => "Some answers are repeated. Please review whether the exercise should use more varied target words.",
                "AnswerLeakedInStudentPage" => "One answer appears in the corresponding student sentence. Please review the affected item.",
                "ParentheticalHintLeak" => "Hints or a word bank appeared even though the selected Fill-in-the-Gap hint mode is NoHints.",
                "WordBankLeak" => "A word bank appeared even though the selected Fill-in-the-Gap hint mode is NoHints.",
                "UnexpectedAnswerListInStudentPage" => "An answer list appeared in the student page even though it was not requested.",
                "MissingFirstItemAfterCleanup" => "The student page appears to start after item 1 while the exercise or solution still expects item 1.",
                "WrongAnswerTargetType" => "One or more answers do not match the requested Fill-in-the-Gap target type.",
                "AnswerAlreadyPresentNearBlank" => "An answer already appears near its blank instead of being replaced by the blank.",
                "WrongBlankPlacement" => "A blank was added beside the answer instead of replacing the answer.",
                "MustNotHaveViolation" => "A forbidden target appears as a Fill-in-the-Gap answer.",
                "FocusItemsMissing" => "One or more teacher-provided Focus items are missing from the answers.",
                "MustHaveMissing" => "One or more teacher-provided must-haves are missing from the Fill-in-the-Gap material.",
                "NoDetectableItems" => "The generated item count differs from the requested count. Please review the numbered items.",
                "MalformedNumbering" => "The generated numbering or item count does not align with the requested Fill-in-the-Gap shape.",
                _ => string.Empty
            };
            // A message already present in the result, compared ignoring case, is not added a
            // second time.
            if (!string.IsNullOrWhiteSpace(message) && !guardrailResult.Messages.Contains(message, StringComparer.OrdinalIgnoreCase))
                guardrailResult.Messages.Add(message);
        }
    }

    /// <summary>
    /// A missing key and a blank value both return null, so the ?? chains above fall through to the
    /// next key.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
        => request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
