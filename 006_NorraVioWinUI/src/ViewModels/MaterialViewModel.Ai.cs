/*
 * Holds the view-model helpers that judge, repair and present AI-generated material, mostly
 * Fill-in-the-Gap output. Reason codes from the quality checks decide whether a failing result may
 * be relaxed to "accepted with warnings". A defect score decides whether a repaired result beats
 * the original one. Warnings are added to the structured output without duplicates. When output
 * cannot be used, the raw text is kept as fallback parts plus a warning part, and the save and
 * copy state is reset. Debug snapshot fields are refreshed, and their text is re-rendered only
 * when that snapshot is the one currently shown.
 */
using System.Linq;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Capabilities;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel
{
    /// <summary>
    /// Matching is case-insensitive. "MissingVisibleBlanks" counts as relaxable only when at least
    /// one blank was still detected: with DetectedBlankCount 0 it returns false, and with 3 it
    /// returns true. Every other code listed here is relaxable whatever the counts are, and any
    /// code not listed returns false.
    /// </summary>
    private static bool IsRelaxableFillInTheGapReason(string reason, AiOutputQualityGuardrailResult validationResult)
        => string.Equals(reason, "MissingVisibleBlanks", StringComparison.OrdinalIgnoreCase)
           ? validationResult.DetectedBlankCount > 0
           : string.Equals(reason, "NoDetectableItems", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MissingBlank", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MultipleBlanksInItem", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MalformedNumbering", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "SolutionNumberingMismatch", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "NumberingMismatch", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "DuplicateAnswers", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "AnswerLeakedInStudentPage", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "AnswerAlreadyPresentNearBlank", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "WrongBlankPlacement", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "ParentheticalHintLeak", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "WordBankLeak", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "UnexpectedAnswerListInStudentPage", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MissingFirstItemAfterCleanup", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "HeaderCleanupUnsafeRollback", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "FocusItemsMissing", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "FocusItemsMissing", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MustHaveMissing", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "MustNotHaveViolation", StringComparison.OrdinalIgnoreCase)
               || string.Equals(reason, "WrongAnswerTargetType", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when the repaired result should replace the original. That is the case if the
    /// repaired result passes outright, or otherwise if its defect score is strictly lower than the
    /// original's.
    /// </summary>
    private static bool IsImprovedFillInTheGapRepair(
        AiOutputQualityGuardrailResult originalValidation,
        AiOutputQualityGuardrailResult repairedValidation)
    {
        // A repaired result that passes wins even when its leftover warning codes would give it a
        // higher score than the original.
        if (repairedValidation.IsValid)
        {
            return true;
        }

        var originalDefectScore = ComputeFillInTheGapDefectScore(originalValidation);
        var repairedDefectScore = ComputeFillInTheGapDefectScore(repairedValidation);
        // Strict less-than means a tie keeps the original. For example, a score of 120 against 120
        // returns false.
        return repairedDefectScore < originalDefectScore;
    }

    /// <summary>
    /// Builds a weighted score where lower is better. Each distinct blocking code adds 100. Every
    /// occurrence of selected reason codes adds 30, 20 or 10. Gaps between the requested count and
    /// the detected counts add 3 or 2 each. For example, blocking codes
    /// ["MissingBlank","missingblank"], reasons ["MissingBlank","MissingBlank","DuplicateAnswers"],
    /// requested 10, blanks 8, student items 10 and solutions 9 give 100 + 40 + 10 + 6 + 0 + 2 =
    /// 158.
    /// </summary>
    private static int ComputeFillInTheGapDefectScore(AiOutputQualityGuardrailResult validationResult)
    {
        // Blocking codes are de-duplicated case-insensitively, so a code listed twice adds 100
        // only once. The weight of 100 outranks any single per-reason weight below.
        var score = validationResult.BlockingReasonCodes
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() * 100;

        // ReasonCodes is not de-duplicated here, so each repeated occurrence of a code adds its
        // weight again.
        score += validationResult.ReasonCodes.Count(reason =>
            string.Equals(reason, "AnswerLeakedInStudentPage", StringComparison.OrdinalIgnoreCase)) * 30;
        score += validationResult.ReasonCodes.Count(reason =>
            string.Equals(reason, "MissingBlank", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "MultipleBlanksInItem", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "MalformedNumbering", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "SolutionNumberingMismatch", StringComparison.OrdinalIgnoreCase)) * 20;
        score += validationResult.ReasonCodes.Count(reason =>
            string.Equals(reason, "DuplicateAnswers", StringComparison.OrdinalIgnoreCase)) * 10;

        // The count gaps only apply when an item count was requested. A zero or negative
        // RequestedItemCount leaves them out entirely.
        if (validationResult.RequestedItemCount > 0)
        {
            // Missing or extra blanks weigh 3 per item and the other count gaps weigh 2 per item.
            // For example, requested 10 with 7 blanks adds 9.
            score += Math.Abs(validationResult.RequestedItemCount - validationResult.DetectedBlankCount) * 3;
            score += Math.Abs(validationResult.RequestedItemCount - validationResult.DetectedStudentItemCount) * 2;
            score += Math.Abs(validationResult.RequestedItemCount - validationResult.DetectedSolutionItemCount) * 2;
        }

        return score;
    }

    /// <summary>
    /// Turns a failing result into an accepted one in place, so every holder of this instance sees
    /// the change. Blocking codes are cleared, and RepairRecommended is set false with RepairMode
    /// "None", so the result no longer asks for a repair. The acceptance message is added only
    /// once, compared case-insensitively.
    /// </summary>
    private static void MarkFillInTheGapValidationAcceptedWithWarnings(
        AiOutputQualityGuardrailResult validationResult,
        bool repairAttempted,
        bool repairSucceeded)
    {
        validationResult.IsValid = true;
        validationResult.Severity = "Warning";
        validationResult.BlockingReasonCodes.Clear();
        validationResult.RepairRecommended = false;
        validationResult.RepairAttempted = repairAttempted;
        validationResult.RepairSucceeded = repairSucceeded;
        validationResult.RepairMode = "None";
        if (!validationResult.Messages.Contains(
                "Fill-in-the-Gap material was accepted as classroom-usable with teacher-review warnings.",
                StringComparer.OrdinalIgnoreCase))
        {
            validationResult.Messages.Add("Fill-in-the-Gap material was accepted as classroom-usable with teacher-review warnings.");
        }
    }

    /// <summary>
    /// Adds one summary warning chosen by the repair outcome, then one warning for each distinct
    /// known reason code. usedRepairedOutput takes precedence over repairAttempted, so a used
    /// repair always gets the "improved" text.
    /// </summary>
    private static void AddFillInTheGapRelaxedAcceptanceWarnings(
        AiStructuredMaterialOutput output,
        AiOutputQualityGuardrailResult validationResult,
        bool usedRepairedOutput,
        bool repairAttempted)
    {
        output.Warnings ??= [];
        var repairWarning = usedRepairedOutput
            ? "Repair improved the Fill-in-the-Gap material but teacher review is still recommended."
            : repairAttempted
                ? "Repair did not improve the Fill-in-the-Gap material enough; the original usable material was kept with warnings."
                : "Fill-in-the-Gap material was accepted with warnings.";
        AddWarningIfMissing(output, repairWarning);

        // Distinct means a code repeated in ReasonCodes yields one warning. Codes without an entry
        // in the switch, such as NumberingMismatch, map to an empty string, which the check below
        // skips.
        foreach (var reason in validationResult.ReasonCodes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var warning = reason switch
            {
                "MultipleBlanksInItem" => "One item contains more than one blank. Please review whether it should be split into separate items.",
                "MissingBlank" => "At least one item has no visible blank. Please add the missing blank or remove that item.",
                "MissingVisibleBlanks" => "Some requested blanks may be missing. Please review the student page before classroom use.",
                "SolutionNumberingMismatch" => "The solution count does not perfectly match the student items. Please review answer-key alignment.",
                "DuplicateAnswers" => "Some answers are repeated. Please review whether the exercise should use more varied target words.",
                "AnswerLeakedInStudentPage" => "One answer appears in the corresponding student sentence. Please review the affected item.",
                "AnswerAlreadyPresentNearBlank" => "One answer appears next to its blank. Please review the affected item.",
                "WrongBlankPlacement" => "One blank may have been added beside the answer instead of replacing it. Please review blank placement.",
                "ParentheticalHintLeak" => "A parenthetical hint appears even though the selected hint mode does not allow it. Please review before classroom use.",
                "WordBankLeak" => "A word bank appears even though the selected hint mode does not allow it. Please review before classroom use.",
                "UnexpectedAnswerListInStudentPage" => "An answer list appears in the student page. Please review before classroom use.",
                "MissingFirstItemAfterCleanup" => "The first numbered item may be missing. Please review the student page and answer key alignment.",
                "FocusItemsMissing" => "One or more teacher-provided Focus items may be missing from the answers. Please review target coverage.",
                "MustHaveMissing" => "One or more teacher-provided must-haves may be missing. Please review explicit constraints.",
                "MustNotHaveViolation" => "A forbidden target may still appear. Please review against the teacher's must-not-have constraints.",
                "WrongAnswerTargetType" => "One answer may not match the requested target contract. Please review the answer targets.",
                "NoDetectableItems" => "The item count differs from the requested count. Please review the numbered items.",
                "MalformedNumbering" => "The numbering or item count differs from the requested shape. Please review the numbered items.",
                _ => string.Empty
            };

            if (!string.IsNullOrWhiteSpace(warning))
            {
                AddWarningIfMissing(output, warning);
            }
        }
    }

    /// <summary>
    /// Compares case-insensitively against the existing warnings and appends only new text, so the
    /// order of first insertion is kept.
    /// </summary>
    private static void AddWarningIfMissing(
        AiStructuredMaterialOutput output,
        string warning)
    {
        output.Warnings ??= [];
        if (!output.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
        {
            output.Warnings.Add(warning);
        }
    }

    /// <summary>
    /// Only the seven section flags are compared, so a repair request may differ in any other field
    /// and still match. A mismatch in any one flag means the repair would produce different output
    /// sections.
    /// </summary>
    private static bool OutputOptionsMatch(
        AiTaskRequest originalRequest,
        AiTaskRequest repairRequest)
        => originalRequest.IncludeStudentPage == repairRequest.IncludeStudentPage
           && originalRequest.IncludeFocus == repairRequest.IncludeFocus
           && originalRequest.FocusVisibleToStudents == repairRequest.FocusVisibleToStudents
           && originalRequest.IncludeSolutions == repairRequest.IncludeSolutions
           && originalRequest.IncludeTeacherNotes == repairRequest.IncludeTeacherNotes
           && originalRequest.IncludeDidacticRemarks == repairRequest.IncludeDidacticRemarks
           && originalRequest.ProduceDidacticRemarks == repairRequest.ProduceDidacticRemarks;

    /// <summary>
    /// Adapts the Fill-in-the-Gap validation result into the general guardrail result, then hands
    /// off to the shared repair path. Severity is "Info" or "Error" from IsValid, and
    /// RepairRecommended is the inverse of IsValid. ToList copies the reasons, so later edits to
    /// the new result leave the source list untouched.
    /// </summary>
    private async Task<AiTaskResult?> TryRepairFillInTheGapOutputAsync(
        AiTaskRequest originalRequest,
        AiProviderOptions options,
        string invalidOutput,
        FillInTheGapValidationResult validationResult)
    {
        var qualityResult = new AiOutputQualityGuardrailResult
        {
            IsValid = validationResult.IsValid,
            Severity = validationResult.IsValid ? "Info" : "Error",
            ReasonCodes = validationResult.Reasons.ToList(),
            RepairRecommended = !validationResult.IsValid,
            SuggestedRepairInstruction = validationResult.SuggestedRepairInstruction
        };

        return await TryRepairAiOutputAsync(originalRequest, options, invalidOutput, qualityResult);
    }

    /// <summary>
    /// Copies the request property by property for use in repair requests. Any property not named
    /// here gets its default value in the clone. Parameters gets a new case-insensitive dictionary,
    /// so adding or changing keys on the clone does not alter the original. The other
    /// reference-typed values are shared between both requests.
    /// </summary>
    private static AiTaskRequest CloneAiTaskRequest(AiTaskRequest request)
        => new()
        {
            Id = request.Id,
            TaskKind = request.TaskKind,
            ClassroomId = request.ClassroomId,
            SequenceId = request.SequenceId,
            LessonId = request.LessonId,
            MaterialId = request.MaterialId,
            WorksheetId = request.WorksheetId,
            EvaluationId = request.EvaluationId,
            UserInstructions = request.UserInstructions,
            LearningObjective = request.LearningObjective,
            EvaluationObjectives = request.EvaluationObjectives,
            Subject = request.Subject,
            TargetGroup = request.TargetGroup,
            ClassroomName = request.ClassroomName,
            GradeLevel = request.GradeLevel,
            InstitutionType = request.InstitutionType,
            PerformanceLevel = request.PerformanceLevel,
            InstructionLanguage = request.InstructionLanguage,
            YourLanguageCodeOverride = request.YourLanguageCodeOverride,
            StudentInstructionLanguageCodeOverride = request.StudentInstructionLanguageCodeOverride,
            TargetLanguageCodeOverride = request.TargetLanguageCodeOverride,
            ResolvedYourLanguage = request.ResolvedYourLanguage,
            ResolvedStudentInstructionLanguage = request.ResolvedStudentInstructionLanguage,
            ResolvedTargetLanguage = request.ResolvedTargetLanguage,
            AddressingMode = request.AddressingMode,
            FormalityLevel = request.FormalityLevel,
            SchoolYear = request.SchoolYear,
            Term = request.Term,
            SequenceTitle = request.SequenceTitle,
            LessonTitle = request.LessonTitle,
            ApproximateAgeRange = request.ApproximateAgeRange,
            DifficultyLevel = request.DifficultyLevel,
            Tone = request.Tone,
            OutputFormat = request.OutputFormat,
            RequestedItemCount = request.RequestedItemCount,
            SecondaryItemCount = request.SecondaryItemCount,
            ItemsText = request.ItemsText,
            MustHave = request.MustHave,
            MustNotHave = request.MustNotHave,
            IncludeStudentPage = request.IncludeStudentPage,
            IncludeFocus = request.IncludeFocus,
            FocusVisibleToStudents = request.FocusVisibleToStudents,
            IncludeSolutions = request.IncludeSolutions,
            IncludeTeacherNotes = request.IncludeTeacherNotes,
            IncludeDidacticRemarks = request.IncludeDidacticRemarks,
            ProduceDidacticRemarks = request.ProduceDidacticRemarks,
            RequireFullSentenceAnswers = request.RequireFullSentenceAnswers,
            FullSentenceAnswerReason = request.FullSentenceAnswerReason,
            ContainsStudentData = request.ContainsStudentData,
            ContainsRawStudentInput = request.ContainsRawStudentInput,
            PrivacyPassCompleted = request.PrivacyPassCompleted,
            ContainsSensitiveStudentSupportData = request.ContainsSensitiveStudentSupportData,
            AllowStudentDataEldeNor = request.AllowStudentDataEldeNor,
            AllowExternalProvider = request.AllowExternalProvider,
            PromptVerbosity = request.PromptVerbosity,
            ContextStateMutationAllowed = request.ContextStateMutationAllowed,
            PromptContextBundleOverride = request.PromptContextBundleOverride,
            IsRepairAttempt = request.IsRepairAttempt,
            RepairUsedOriginalContext = request.RepairUsedOriginalContext,
            RepairExpandedContext = request.RepairExpandedContext,
            DataSafetyLevel = request.DataSafetyLevel,
            PrivacyPassReportId = request.PrivacyPassReportId,
            PedagogicalContext = request.PedagogicalContext,
            Parameters = new Dictionary<string, string?>(request.Parameters, StringComparer.OrdinalIgnoreCase)
        };

    /// <summary>
    /// Wraps the Fill-in-the-Gap reasons into an invalid "Error" result with a fixed message, then
    /// uses the shared path to show the raw output. Repair flags stay at their defaults, so the
    /// status text depends on those defaults.
    /// </summary>
    private void ApplyInvalidFillInTheGapRawOutput(
        string rawOutput,
        FillInTheGapValidationResult validationResult,
        string? parseError)
    {
        var qualityResult = new AiOutputQualityGuardrailResult
        {
            IsValid = false,
            Severity = "Error",
            ReasonCodes = validationResult.Reasons.ToList(),
            Messages = ["student task appears incomplete."]
        };

        ApplyInvalidAiOutputRawOutput(rawOutput, qualityResult, parseError);
    }

    /// <summary>
    /// Leaves all state untouched when CanApplyCurrentMaterialGenerationResult returns false.
    /// Otherwise it turns the raw output into fallback parts, appends one "Warnings" part with the
    /// blocking reasons, repair status and suppressed reasons, and shows the combined text as an
    /// unsaved, unsaveable draft.
    /// </summary>
    private void ApplyInvalidAiOutputRawOutput(
        string rawOutput,
        AiOutputQualityGuardrailResult validationResult,
        string? parseError)
    {
        if (!CanApplyCurrentMaterialGenerationResult())
        {
            return;
        }

        // Any one of the four note-taking-table codes selects the table-specific message. Every
        // other set of codes, including an empty one, gets the general "incomplete" message.
        var userMessage = validationResult.ReasonCodes.Any(reason =>
            string.Equals(reason, "NoteTakingTableMissingFields", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "NoteTakingTableOnlyInSolution", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "NoteTakingTableBlankTemplateOnly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reason, "NoteTakingTableRoutedAsSequencing", StringComparison.OrdinalIgnoreCase))
            ? "The note-taking table output was incomplete or malformed. The app handled the AI output safely."
            : "The generated material appears incomplete and could not be repaired automatically. Please try again or adjust the prompt.";
        var repairStatus = BuildRepairStatusText(validationResult, parseError);
        // The warning part is added after the fallback parts, so it is the last part passed to the
        // combined text.
        var parts = GetMaterialPackageBuilder().BuildFallbackParts(rawOutput, string.Empty).ToList();
        parts.Add(CreateMaterialPart(
            "Warnings",
            "AI output quality warning",
            userMessage
            + Environment.NewLine
            + "Blocking reasons: " + validationResult.BlockingReasonSummary + Environment.NewLine
            + repairStatus + Environment.NewLine
            + "Suppressed reasons: " + FormatSuppressedReasonSummary(validationResult)));

        // The draft is marked not dirty because this text came from the AI result, not from an
        // edit by the user.
        SetDraftText(GetMaterialPackageBuilder().BuildCombinedOutputText(parts), isDirty: false);
        SetMaterialParts(parts, "Invalid AI output preserved as raw output for review.");
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.RawJsonDisplayedAsMainContent = true;
            AiDebugSummaryText = FormatAiDebugSummaryText(LastAiDebugSnapshot);
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = LastAiDebugSnapshot });
        }
        HasGeneratedDraft = true;
        // The raw fallback must not be saved. The links to a saved or loaded source material and
        // the copy flags are cleared, so the view no longer treats the draft as tied to stored
        // material.
        CanSave = false;
        IsDraftDirty = false;
        SavedMaterialId = null;
        _sourceLoadedMaterialId = null;
        IsOpenedAsCopy = false;
        RaisePropertyChanged(nameof(CanVaryMaterial));
        _isEditingSavedMaterialCopy = false;
        LastStructuredParseStatus = "Structured parse: Failed";
        StatusText = userMessage;
        SaveStatusText = "";
        // The parse error is written to the snapshot only when both exist, and the debug text is
        // rendered again. That way the display reflects both the raw-content flag set above and
        // the error message.
        if (!string.IsNullOrWhiteSpace(parseError) && LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.ErrorMessage = parseError;
            AiDebugSummaryText = FormatAiDebugSummaryText(LastAiDebugSnapshot);
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = LastAiDebugSnapshot });
        }
    }

    /// <summary>
    /// Produces one of three texts: repair attempted, repair recommended but not attempted, or no
    /// repair available. For example, an attempted repair that did not succeed with parseError null
    /// yields "Repair succeeded: no" and "Repair failed reason: None".
    /// </summary>
    private static string BuildRepairStatusText(
        AiOutputQualityGuardrailResult validationResult,
        string? parseError)
    {
        if (validationResult.RepairAttempted)
        {
            return "Repair attempted: yes"
                + Environment.NewLine
                + "Repair succeeded: " + (validationResult.RepairSucceeded ? "yes" : "no")
                + Environment.NewLine
                + "Repair failed reason: " + (validationResult.RepairSucceeded
                    ? "None"
                    : string.IsNullOrWhiteSpace(parseError) ? "None" : parseError);
        }

        // Empty fields are shown as "None" or "Unknown", and the patch-repair clause appears only
        // when PatchRepairSkippedReason has text.
        if (validationResult.RepairRecommended)
        {
            return "Repair attempted: no"
                + Environment.NewLine
                + "Repair not attempted: repair was recommended but skipped by workflow policy. Repair mode: "
                + (string.IsNullOrWhiteSpace(validationResult.RepairMode) ? "None" : validationResult.RepairMode)
                + "; validators: " + validationResult.ValidatorSummary
                + "; workflow skip gate: " + (string.IsNullOrWhiteSpace(validationResult.WorkflowRepairSkipReason)
                    ? "Unknown"
                    : validationResult.WorkflowRepairSkipReason)
                + (string.IsNullOrWhiteSpace(validationResult.PatchRepairSkippedReason)
                    ? string.Empty
                    : "; patch repair skipped: " + validationResult.PatchRepairSkippedReason)
                + "; reasons: " + validationResult.ReasonSummary + ".";
        }

        return "Repair attempted: no"
            + Environment.NewLine
            + "Repair not attempted: no targeted repair is available for these reasons: "
            + validationResult.ReasonSummary + ".";
    }

    /// <summary>
    /// Returns "None" when there are no suppressed codes. Otherwise it joins the codes after
    /// case-insensitive de-duplication and annotates MissingSolution. For example,
    /// ["MissingSolution","missingsolution","X"] becomes "MissingSolution (solutions were not
    /// requested), X".
    /// </summary>
    private static string FormatSuppressedReasonSummary(AiOutputQualityGuardrailResult validationResult)
        => validationResult.SuppressedReasonCodes.Count == 0
            ? "None"
            : string.Join(", ", validationResult.SuppressedReasonCodes
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(reason => string.Equals(reason, "MissingSolution", StringComparison.OrdinalIgnoreCase)
                    ? "MissingSolution (solutions were not requested)"
                    : reason));

    /// <summary>
    /// Adds the "Quality check:" prefix unless it is already present, and checks for duplicates
    /// after prefixing. That way "x" and "Quality check: x" collapse into one warning.
    /// </summary>
    private static void AddGuardrailWarning(AiStructuredMaterialOutput output, string message)
    {
        output.Warnings ??= [];
        var warning = message.StartsWith("Quality check:", StringComparison.OrdinalIgnoreCase)
            ? message
            : "Quality check: " + message;
        if (!output.Warnings.Any(existing => string.Equals(existing, warning, StringComparison.OrdinalIgnoreCase)))
        {
            output.Warnings.Add(warning);
        }
    }

    /// <summary>
    /// Picks a repair message by substring search in the reason text, so the order of checks
    /// decides ties. A summary holding both MissingTrueFalseLabels and WrongTaskFormatFillInTheGap
    /// yields the True/False message.
    /// </summary>
    private static string CreateRepairSuccessWarning(
        AiTaskRequest request,
        AiOutputQualityGuardrailResult? originalValidation = null)
    {
        // Falls back from the validation summary to the request parameter, then to an empty
        // string, so the Contains calls below never see null.
        var reasons = originalValidation?.ReasonSummary
            ?? GetParameter(request, "TextComprehensionRepairReasons")
            ?? string.Empty;

        if (reasons.Contains("WrongTaskFormatQuestionsInsteadOfTrueFalse", StringComparison.OrdinalIgnoreCase)
            || reasons.Contains("MissingTrueFalseLabels", StringComparison.OrdinalIgnoreCase))
        {
            return "Initial output was repaired: True/False format corrected.";
        }

        if (reasons.Contains("TooAdvancedQuestionFormForLevel", StringComparison.OrdinalIgnoreCase)
            || reasons.Contains("ProficiencyMismatchQuestionComplexity", StringComparison.OrdinalIgnoreCase)
            || reasons.Contains("TeacherMustHaveConstraintViolated", StringComparison.OrdinalIgnoreCase)
            || reasons.Contains("TeacherMustNotHaveConstraintViolated", StringComparison.OrdinalIgnoreCase))
        {
            return "Initial output was repaired: language/proficiency constraints corrected.";
        }

        if (reasons.Contains("WrongTaskFormatFillInTheGap", StringComparison.OrdinalIgnoreCase))
        {
            return "Initial output was repaired: non-gap comprehension format corrected.";
        }

        // When no reason text matches, including empty text, only TaskKind picks the generic
        // message.
        return request.TaskKind == AiTaskKind.FillInTheGap
            ? "Fill-in-the-Gap output was repaired after validation."
            : "Structured material output was repaired after validation.";
    }

    /// <summary>
    /// Returns the original result when the repaired one is null. Otherwise it adds the two
    /// deterministic-repair warning codes to the repaired result and appends any validator names
    /// from the original pass that are missing, compared case-insensitively. That way the returned
    /// record lists validators from both passes.
    /// </summary>
    private static AiOutputQualityGuardrailResult MergeDeterministicTextComprehensionRepairResult(
        AiOutputQualityGuardrailResult originalValidation,
        AiOutputQualityGuardrailResult repairedValidation)
    {
        if (repairedValidation is null)
        {
            return originalValidation;
        }

        AddValidationWarning(repairedValidation, "QuestionsOnlyInSolution", "deterministic repair moved numbered questions from solution into studentPage.");
        AddValidationWarning(repairedValidation, "SolutionContainsQuestionsAndAnswers", "deterministic repair split full Q+A pairs into student questions and matching answers.");

        foreach (var validatorName in originalValidation.ValidatorsRun)
        {
            if (!repairedValidation.ValidatorsRun.Contains(validatorName, StringComparer.OrdinalIgnoreCase))
            {
                repairedValidation.ValidatorsRun.Add(validatorName);
            }
        }

        return repairedValidation;
    }

    /// <summary>
    /// Adding the same code or message twice has no further effect. Any severity other than
    /// "Error", including "Info" or an empty value, becomes "Warning" with IsValid set true. An
    /// "Error" result keeps both its severity and its validity.
    /// </summary>
    private static void AddValidationWarning(AiOutputQualityGuardrailResult result, string reasonCode, string message)
    {
        if (!result.ReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
        {
            result.ReasonCodes.Add(reasonCode);
        }

        if (!result.Messages.Contains(message, StringComparer.OrdinalIgnoreCase))
        {
            result.Messages.Add(message);
        }

        if (!string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase))
        {
            result.Severity = "Warning";
            result.IsValid = true;
        }
    }

    /// <summary>
    /// Does nothing for a null snapshot. Lengths and counts become 0 when the output or the part is
    /// null. Vocabulary and warning counts skip blank or whitespace-only entries.
    /// </summary>
    private void UpdateStructuredOutputDebugSnapshot(
        AiDebugSnapshot? snapshot,
        bool parsed,
        bool jsonRepairAttempted,
        bool jsonRepairSucceeded,
        AiStructuredMaterialOutput? output,
        bool rawJsonDisplayedAsMainContent = false,
        bool deterministicSplitRepairApplied = false)
    {
        if (snapshot is null)
        {
            return;
        }

        snapshot.StructuredOutputParsed = parsed;
        snapshot.StructuredJsonRepairAttempted = jsonRepairAttempted;
        snapshot.StructuredJsonRepairSucceeded = jsonRepairSucceeded;
        snapshot.StructuredStudentPageLength = output?.StudentPage?.Length ?? 0;
        snapshot.StructuredSolutionLength = output?.Solution?.Length ?? 0;
        snapshot.StructuredTeacherNotesLength = output?.TeacherNotes?.Length ?? 0;
        snapshot.StructuredDidacticRemarksLength = output?.DidacticRemarks?.Length ?? 0;
        snapshot.StructuredVocabularyCount = output?.Vocabulary?.Count(item => !string.IsNullOrWhiteSpace(item)) ?? 0;
        snapshot.StructuredWarningsCount = output?.Warnings?.Count(item => !string.IsNullOrWhiteSpace(item)) ?? 0;
        snapshot.RawJsonDisplayedAsMainContent = rawJsonDisplayedAsMainContent;
        snapshot.DeterministicTextComprehensionSplitRepairApplied = deterministicSplitRepairApplied;

        // Reference identity, not equal values, decides the re-render, so only the snapshot
        // currently shown refreshes the debug text and raises its property changes.
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = snapshot });
            RaiseAiDebugDisplayPropertiesChanged();
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. A "Warnings" part gets sort order 6 and
    /// any other kind gets 7. CreatedAt and UpdatedAt share one UTC value.
    /// </summary>
    private static MaterialPart CreateMaterialPart(string partKind, string title, string content)
    {
        var now = DateTime.UtcNow;
        return new()
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = string.Empty,
            PartKind = partKind,
            Title = title,
            Content = content,
            SortOrder = partKind is "Warnings" ? 6 : 7,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Returns the value unchanged when it is null, whitespace-only or within the limit. Otherwise
    /// it keeps the first maxCharacters characters and appends a newline and the marker, so the
    /// result is longer than the limit. For example, "abcdefgh" with a limit of 5 becomes "abcde",
    /// a newline, then "[truncated]".
    /// </summary>
    private static string? TrimForPrompt(string? value, int maxCharacters)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxCharacters)
        {
            return value;
        }

        return value[..maxCharacters] + Environment.NewLine + "[truncated]";
    }
}
