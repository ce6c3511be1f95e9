/*
 * Runs the repair and acceptance steps that follow AI material generation, mainly for
 * fill-in-the-gap output, on the shared view model. ShouldAttemptWorkflowRepair decides whether a
 * failed validation gets one repair round. TryRepairAiOutputAsync then clones the original
 * request, reconciles the patch-repair classification with the global AiRepairOptions flag, adds
 * the repair instruction and the previous output, and runs the request through the task service.
 * TryAcceptUsableFillInTheGapOutputAfterRepair can still accept the original or the repaired
 * output with teacher-review warnings when neither validates cleanly. The remaining helpers filter
 * and shorten quality-pass warnings and copy quality-pass results into the debug snapshot; several
 * of them change the validation result object in place, so callers see those changes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Decides whether a quality-pass warning needs teacher action. The exclusion phrases are
    /// checked first and win: "Item 3 could not be repaired but may be acceptable" contains
    /// "acceptable" and returns false even though "could not" also matches. Otherwise the result is
    /// true only when a failure or uncertainty phrase appears; "unsicher" covers German wording.
    /// </summary>
    private static bool IsTeacherActionableQualityPassWarning(string warning)
    {
        // Lowercases once with the invariant culture so every ordinal Contains below behaves
        // case-insensitively and does not depend on the current UI culture.
        var normalized = warning.ToLowerInvariant();
        if (normalized.Contains("acceptable", StringComparison.Ordinal) ||
            normalized.Contains("plausible", StringComparison.Ordinal) ||
            normalized.Contains("semantically weak", StringComparison.Ordinal) ||
            normalized.Contains("may be acceptable", StringComparison.Ordinal) ||
            normalized.Contains("more logical", StringComparison.Ordinal) ||
            normalized.Contains("if we assume", StringComparison.Ordinal) ||
            normalized.Contains("changed because", StringComparison.Ordinal) ||
            normalized.Contains("was changed", StringComparison.Ordinal))
        {
            return false;
        }

        return normalized.Contains("could not", StringComparison.Ordinal) ||
            normalized.Contains("cannot", StringComparison.Ordinal) ||
            normalized.Contains("unable", StringComparison.Ordinal) ||
            normalized.Contains("unrepaired", StringComparison.Ordinal) ||
            normalized.Contains("not repaired", StringComparison.Ordinal) ||
            normalized.Contains("repair impossible", StringComparison.Ordinal) ||
            normalized.Contains("too broken", StringComparison.Ordinal) ||
            normalized.Contains("item count cannot", StringComparison.Ordinal) ||
            normalized.Contains("required target word cannot", StringComparison.Ordinal) ||
            normalized.Contains("uncertain", StringComparison.Ordinal) ||
            normalized.Contains("unsicher", StringComparison.Ordinal);
    }

    /// <summary>
    /// Shortens a warning for display. Runs of whitespace, including newlines, collapse to single
    /// spaces, and a result of 140 characters or fewer is returned unchanged. A longer text is
    /// replaced entirely by a generic sentence that keeps only an item number, if one is found.
    /// </summary>
    private static string CompactQualityPassWarning(string warning)
    {
        var normalized = Regex.Replace(warning.Trim(), @"\s+", " ", RegexOptions.CultureInvariant);
        if (normalized.Length <= 140)
        {
            return normalized;
        }

        // The two alternatives capture into separate groups: n for "item 7", and n2 for "nr 7",
        // "Nr.7" or "number 7". Only the first match in the text is used, so a 200-character
        // warning about "item 7 and item 9" becomes "Item 7 could not be repaired safely."
        var itemMatch = Regex.Match(
            normalized,
            @"\bitem\s+(?<n>\d+)\b|\b(?:nr\.?|number)\s*(?<n2>\d+)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var itemNumber = itemMatch.Success
            ? FirstNonEmpty(itemMatch.Groups["n"].Value, itemMatch.Groups["n2"].Value)
            : string.Empty;
        // With no item number found, for example in a long text that never says "item" or "nr",
        // the generic gap-fill sentence is returned.
        return string.IsNullOrWhiteSpace(itemNumber)
            ? "A gap-fill item could not be repaired safely."
            : $"Item {itemNumber} could not be repaired safely.";
    }

    /// <summary>
    /// Changes the post-repair validation in place, and only when that validation is valid, the
    /// FillInTheGap validator ran and there is at least one message. It then silences hedging
    /// review notes so that a repaired, valid result is not shown with soft warnings.
    /// </summary>
    private static void SuppressReviewStyleFillInTheGapWarningsAfterRepair(AiOutputQualityGuardrailResult? validationAfterRepair)
    {
        if (validationAfterRepair is null ||
            !validationAfterRepair.IsValid ||
            !validationAfterRepair.ValidatorsRun.Any(validator =>
                string.Equals(validator, "FillInTheGap", StringComparison.OrdinalIgnoreCase)) ||
            validationAfterRepair.Messages.Count == 0)
        {
            return;
        }

        // Collects the messages that are review-style hedges rather than concrete defects; the
        // checks are case-insensitive substring tests.
        var suppressed = validationAfterRepair.Messages
            .Where(message =>
                message.Contains("may have", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("teacher review recommended", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("may not match", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // All or nothing: with two messages, such as "may have a second answer" and "Missing
        // solution", only 1 of 2 match, so both stay visible and Severity is untouched.
        if (suppressed.Count != validationAfterRepair.Messages.Count)
        {
            return;
        }

        // Each message is moved, not lost: it stays available in SuppressedMessages while Messages
        // is emptied and Severity drops to "Info".
        validationAfterRepair.SuppressedMessages.AddRange(suppressed);
        validationAfterRepair.Messages.Clear();
        validationAfterRepair.Severity = "Info";
    }

    /// <summary>
    /// Copies a fill-in-the-gap quality-pass result into the debug snapshot. Warning lists are
    /// flattened into strings joined with "; "; the displayed list fills two snapshot fields and
    /// the raw list fills one, and the suppressed count lets the two lists be compared.
    /// </summary>
    private void ApplyFillInTheGapAiQualityPassDebugSnapshot(
        AiDebugSnapshot snapshot,
        FillInTheGapAiQualityPassResult result,
        string validationAfterRepair)
    {
        // A null snapshot is tolerated, so callers can pass a missing snapshot without checking it
        // first.
        if (snapshot is null)
        {
            return;
        }

        snapshot.FillInTheGapAiQualityPassEnabled = result.Enabled;
        snapshot.FillInTheGapAiQualityPassRan = result.Ran;
        snapshot.FillInTheGapAiQualityPassTargetLanguage = result.TargetLanguage;
        snapshot.FillInTheGapAiQualityPassNeedsRepair = result.NeedsRepair;
        snapshot.FillInTheGapAiQualityPassChangedStudentPage = result.ChangedStudentPage;
        snapshot.FillInTheGapAiQualityPassChangedSolution = result.ChangedSolution;
        snapshot.FillInTheGapAiQualityPassFailed = result.Failed;
        snapshot.FillInTheGapAiQualityPassReason = result.Reason;
        snapshot.FillInTheGapAiQualityPassPromptTokenEstimate = result.PromptTokenEstimate;
        snapshot.FillInTheGapAiQualityPassCompletionTokenEstimate = result.CompletionTokenEstimate;
        snapshot.FillInTheGapAiQualityPassValidationAfterRepair = validationAfterRepair;
        snapshot.FillInTheGapAiQualityPassWarnings = string.Join("; ", result.DisplayedWarnings);
        snapshot.QualityPassRawWarnings = string.Join("; ", result.Warnings);
        snapshot.QualityPassDisplayedWarnings = string.Join("; ", result.DisplayedWarnings);
        snapshot.QualityPassWarningsSuppressedCount = result.WarningsSuppressedCount;
        snapshot.QualityPassPairwiseCheckRequired = result.PairwiseCheckRequired;
        snapshot.QualityPassRepairOnlyMode = result.RepairOnlyMode;
        snapshot.QualityPassStructuredItemPlanningRequired = result.StructuredItemPlanningRequired;
        snapshot.QualityPassStructuredItemPlanningRan = result.StructuredItemPlanningRan;
        snapshot.QualityPassPlannedItemCount = result.PlannedItemCount;
        snapshot.QualityPassInvalidPlannedItemCount = result.InvalidPlannedItemCount;
        snapshot.FillInTheGapAiQualityPassPromptPreview = result.PromptPreview;
        // Only when this is the very instance the UI currently shows are the bound summary and
        // prompt texts rebuilt; other snapshots are updated silently. The preview text shown comes
        // from snapshot.PromptPreview, not from the quality-pass preview stored above.
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            AiPromptPreviewText = snapshot.PromptPreview;
        }
    }

    /// <summary>
    /// Builds and runs a single repair request from the original request, then returns the task
    /// result; lifecycle diagnostics are written before and after the run under the active
    /// generation id. Because the clone is marked IsRepairAttempt, ShouldAttemptWorkflowRepair
    /// refuses a second repair of the output it produces.
    /// </summary>
    private async Task<AiTaskResult?> TryRepairAiOutputAsync(
        AiTaskRequest originalRequest,
        AiProviderOptions options,
        string invalidOutput,
        AiOutputQualityGuardrailResult validationResult)
    {
        ApplicationLifecycleDiagnostics.Write("repair-started", _diagnosticInstanceId, _activeMaterialGenerationId.ToString(), null);
        // The clone gets a fresh id so the repair run is recorded separately from the original
        // request. It is also kept from changing the shared context state.
        var repairRequest = CloneAiTaskRequest(originalRequest);
        repairRequest.Id = Guid.NewGuid().ToString("D");
        repairRequest.IsRepairAttempt = true;
        repairRequest.ContextStateMutationAllowed = false;
        // RepairUsedOriginalContext is true only when the clone carries a
        // PromptContextBundleOverride, meaning the repair reuses the original prompt context
        // instead of rebuilding it.
        repairRequest.RepairUsedOriginalContext = repairRequest.PromptContextBundleOverride is not null;
        repairRequest.RepairExpandedContext = false;
        // The original and repair output flags are stored side by side as strings, and
        // OutputOptionsMatch records whether the repair kept the same student page, solution,
        // notes and remarks settings.
        repairRequest.Parameters["OriginalIncludeStudentPage"] = originalRequest.IncludeStudentPage.ToString();
        repairRequest.Parameters["OriginalIncludeFocus"] = originalRequest.IncludeFocus.ToString();
        repairRequest.Parameters["OriginalFocusVisibleToStudents"] = originalRequest.FocusVisibleToStudents.ToString();
        repairRequest.Parameters["OriginalIncludeSolutions"] = originalRequest.IncludeSolutions.ToString();
        repairRequest.Parameters["OriginalIncludeTeacherNotes"] = originalRequest.IncludeTeacherNotes.ToString();
        repairRequest.Parameters["OriginalIncludeDidacticRemarks"] = originalRequest.IncludeDidacticRemarks.ToString();
        repairRequest.Parameters["OriginalProduceDidacticRemarks"] = originalRequest.ProduceDidacticRemarks.ToString();
        repairRequest.Parameters["RepairIncludeStudentPage"] = repairRequest.IncludeStudentPage.ToString();
        repairRequest.Parameters["RepairIncludeFocus"] = repairRequest.IncludeFocus.ToString();
        repairRequest.Parameters["RepairFocusVisibleToStudents"] = repairRequest.FocusVisibleToStudents.ToString();
        repairRequest.Parameters["RepairIncludeSolutions"] = repairRequest.IncludeSolutions.ToString();
        repairRequest.Parameters["RepairIncludeTeacherNotes"] = repairRequest.IncludeTeacherNotes.ToString();
        repairRequest.Parameters["RepairIncludeDidacticRemarks"] = repairRequest.IncludeDidacticRemarks.ToString();
        repairRequest.Parameters["RepairProduceDidacticRemarks"] = repairRequest.ProduceDidacticRemarks.ToString();
        repairRequest.Parameters["RepairPreservedOutputOptions"] = OutputOptionsMatch(originalRequest, repairRequest).ToString();
        // Must run before IsPatchRepair. When localized patch repair is disabled, it can rewrite
        // RepairMode from PatchRepair to FullOutputRepair or None, so repairMode below reflects
        // that decision. It also changes validationResult for the caller.
        NormalizePatchRepairForStableMode(validationResult);
        var repairMode = IsPatchRepair(validationResult) ? "PatchRepair" : "FullOutputRepair";
        repairRequest.Parameters["RepairMode"] = repairMode;
        repairRequest.Parameters["PatchRepairReasons"] = validationResult.PatchRepairReasons;
        repairRequest.Parameters["PatchRepairTargetItems"] = validationResult.PatchRepairTargetItems;
        repairRequest.Parameters["PatchRepairPreservedExistingOutput"] = string.Equals(repairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase).ToString();
        repairRequest.Parameters["PatchRepairAvailable"] = validationResult.PatchRepairAvailable.ToString();
        repairRequest.Parameters["PatchRepairEnabled"] = validationResult.PatchRepairEnabled.ToString();
        repairRequest.Parameters["PatchRepairSkippedReason"] = validationResult.PatchRepairSkippedReason;
        var wrongLanguageRepair = IsWrongLanguageRepair(validationResult);
        // Text-comprehension repairs caused by an empty or instruction-only student page are
        // flagged on the validation result, so later reporting can show why the repair ran.
        var studentPageOnlyTextComprehensionRepair =
            TextComprehensionFieldRepair.IsTextComprehensionRequest(originalRequest) &&
            validationResult.ReasonCodes.Any(reason =>
                string.Equals(reason, "StudentPageOnlyInstruction", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "StudentPageBlankTemplate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "MissingStudentQuestions", StringComparison.OrdinalIgnoreCase));
        var textComprehensionRepair = TextComprehensionFieldRepair.IsTextComprehensionRequest(originalRequest);
        if (studentPageOnlyTextComprehensionRepair)
        {
            validationResult.RepairAttemptedBecauseStudentPageOnlyInstruction = true;
            validationResult.RepairPromptIncludedOutputOptions = true;
        }

        // Appends the suggested repair instruction after the original user instructions, separated
        // by a blank line. Empty or whitespace parts are dropped, so with no suggestion the
        // instructions stay as they were, and with neither part the result is an empty string.
        repairRequest.UserInstructions = string.Join(
            Environment.NewLine + Environment.NewLine,
            new[]
            {
                originalRequest.UserInstructions,
                validationResult.SuggestedRepairInstruction
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        repairRequest.Parameters["FillInTheGapRepairInstruction"] = validationResult.SuggestedRepairInstruction;
        repairRequest.Parameters["FillInTheGapValidationReasons"] = validationResult.ReasonSummary;
        // A full-output repair for wrong language removes the previous output from the prompt
        // parameters so the model cannot reuse its wording, and records that it was suppressed. A
        // patch repair keeps the output even for wrong language, because a patch edits the
        // existing text.
        if (wrongLanguageRepair && !string.Equals(repairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase))
        {
            repairRequest.Parameters.Remove("PreviousInvalidFillInTheGapOutput");
            repairRequest.Parameters.Remove("PreviousInvalidMaterialOutput");
            repairRequest.Parameters["PreviousInvalidOutputIncludedInRepair"] = false.ToString();
            repairRequest.Parameters["PreviousInvalidOutputSuppressedBecauseWrongLanguage"] = true.ToString();
            repairRequest.Parameters["PreviousInvalidOutputSummary"] = "Previous output used German/English task content and is invalid; do not copy its wording.";
        }
        else
        {
            // The previous output is trimmed to 16000 characters for requests that use the
            // sectioned text contract and to 2200 otherwise. The same text is stored under both
            // keys.
            repairRequest.Parameters["PreviousInvalidFillInTheGapOutput"] = TrimForPrompt(
                invalidOutput,
                SectionedMaterialOutputContract.UsesSectionedText(originalRequest) ? 16000 : 2200);
            repairRequest.Parameters["PreviousInvalidMaterialOutput"] = TrimForPrompt(
                invalidOutput,
                SectionedMaterialOutputContract.UsesSectionedText(originalRequest) ? 16000 : 2200);
            repairRequest.Parameters["PreviousInvalidOutputIncludedInRepair"] = true.ToString();
            repairRequest.Parameters["PreviousInvalidOutputSuppressedBecauseWrongLanguage"] = false.ToString();
            if (string.Equals(repairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase))
            {
                // A patch repair also gets a separate copy of the output, trimmed to 6000
                // characters, as the current JSON to patch.
                repairRequest.Parameters["CurrentParsedJsonForPatchRepair"] = TrimForPrompt(invalidOutput, 6000);
            }
        }
        // Text-comprehension requests get their own copies of the instruction and reasons, set
        // whether or not the student-page condition applied.
        if (textComprehensionRepair)
        {
            repairRequest.Parameters["TextComprehensionRepairInstruction"] = validationResult.SuggestedRepairInstruction;
            repairRequest.Parameters["TextComprehensionRepairReasons"] = validationResult.ReasonSummary;
            repairRequest.Parameters["RepairPromptIncludedOutputOptions"] = true.ToString();
            if (studentPageOnlyTextComprehensionRepair)
            {
                repairRequest.Parameters["RepairAttemptedBecauseStudentPageOnlyInstruction"] = true.ToString();
            }
        }

        // Without a task service, a failed result with ErrorKind Unknown is created, so the caller
        // takes its normal failure path without a network call. The run is cancelled through the
        // current generation apply attempt; with no attempt, CancellationToken.None makes the
        // repair uncancellable.
        var repairResult = _aiTaskService is null
            ? new AiTaskResult
            {
                Success = false,
                ErrorKind = AiErrorKind.Unknown,
                ErrorMessage = "EldeNor is unavailable."
            }
            : await _aiTaskService.RunAsync(
                repairRequest,
                options,
                _generationApplyAttempt.Value?.Cancellation.Token ?? CancellationToken.None);
        ApplicationLifecycleDiagnostics.Write(
            "repair-completed",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString(),
            repairResult.Success.ToString());
        return repairResult;
    }

    /// <summary>
    /// True when any reason code reports a wrong or mixed exercise language; the comparison is
    /// case-insensitive.
    /// </summary>
    private static bool IsWrongLanguageRepair(AiOutputQualityGuardrailResult validationResult)
    {
        return validationResult.ReasonCodes.Any(reason =>
            string.Equals(reason, "WrongExerciseLanguageForTargetSubject", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongExerciseLanguageForListeningTask", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongStudentTaskLanguage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MixedExerciseLanguage", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Needs both the global localized-patch flag and a RepairMode of PatchRepair; while the flag
    /// is off, this is false for every input.
    /// </summary>
    private static bool IsPatchRepair(AiOutputQualityGuardrailResult validationResult)
    {
        return AiRepairOptions.EnableLocalizedPatchRepair &&
            string.Equals(validationResult.RepairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reconciles the patch-repair classification with the global flag. Output counts as classified
    /// when its mode is PatchRepair, a patch is available, or patch reasons are present.
    /// Unclassified output only gets PatchRepairEnabled cleared. Classified output is marked
    /// available, and enabled follows the flag; with the flag on, nothing else changes.
    /// </summary>
    private static void NormalizePatchRepairForStableMode(AiOutputQualityGuardrailResult validationResult)
    {
        if (validationResult is null)
        {
            return;
        }

        var patchRepairWasClassified =
            string.Equals(validationResult.RepairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase) ||
            validationResult.PatchRepairAvailable ||
            !string.IsNullOrWhiteSpace(validationResult.PatchRepairReasons);
        if (!patchRepairWasClassified)
        {
            validationResult.PatchRepairEnabled = false;
            return;
        }

        validationResult.PatchRepairAvailable = true;
        validationResult.PatchRepairEnabled = AiRepairOptions.EnableLocalizedPatchRepair;
        if (AiRepairOptions.EnableLocalizedPatchRepair)
        {
            return;
        }

        // With the flag off, the patch is recorded as skipped and as not preserving or succeeding.
        // The repair is then rerouted: flag off, mode PatchRepair, reason MissingBlank becomes a
        // recommended FullOutputRepair, while an unlisted reason code turns the mode into None and
        // withdraws the recommendation. Any other mode keeps its value.
        validationResult.PatchRepairSkippedReason = "DisabledAfterRegression";
        validationResult.PatchRepairPreservedExistingOutput = false;
        validationResult.PatchRepairSucceeded = false;
        if (HasStableFullOutputRepairReason(validationResult))
        {
            validationResult.RepairMode = "FullOutputRepair";
            validationResult.RepairRecommended = true;
        }
        else if (string.Equals(validationResult.RepairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase))
        {
            validationResult.RepairMode = "None";
            validationResult.RepairRecommended = false;
        }
    }

    /// <summary>
    /// Allows one repair round only: the result must recommend repair, and the request must not
    /// itself be a repair attempt. After that, any of the listed conditions is enough. Because
    /// every FillInTheGap task is eligible, a recommended fill-in-the-gap repair runs whatever its
    /// RepairMode.
    /// </summary>
    private static bool ShouldAttemptWorkflowRepair(
        AiTaskRequest request,
        AiOutputQualityGuardrailResult validationResult)
    {
        return validationResult.RepairRecommended &&
            !request.IsRepairAttempt &&
            (string.Equals(validationResult.RepairMode, "FullOutputRepair", StringComparison.OrdinalIgnoreCase) ||
                IsFillInTheGapOneShotRepairEligible(request, validationResult) ||
                TextComprehensionFieldRepair.IsTextComprehensionRequest(request) ||
                IsWrongLanguageRepair(validationResult) ||
                HasStableFullOutputRepairReason(validationResult));
    }

    /// <summary>
    /// Lists reason codes, across several task types, for which a full regeneration is treated as a
    /// dependable repair. The fill-in-the-gap codes are included through the helper below.
    /// </summary>
    private static bool HasStableFullOutputRepairReason(AiOutputQualityGuardrailResult validationResult)
    {
        return validationResult.ReasonCodes.Any(reason =>
            string.Equals(reason, "FormalGermanStudentAddress", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "ExcessiveResponseSpaceRepetition", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "DuplicateMultipleChoiceOptions", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "StudentPageOnlyInstruction", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "StudentPageBlankTemplate", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingStudentQuestions", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "QuestionsOnlyInSolution", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "ListeningTaskOnlyInSolution", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NoteTakingTableMissingFields", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NoteTakingTableOnlyInSolution", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NoteTakingTableBlankTemplateOnly", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NoteTakingTableRoutedAsSequencing", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongStudentTaskLanguage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongExerciseLanguageForListeningTask", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongExerciseLanguageForTargetSubject", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingTrueFalseLabels", StringComparison.OrdinalIgnoreCase) ||
            IsStableFillInTheGapFullOutputRepairReason(reason));
    }

    /// <summary>
    /// Lists the fill-in-the-gap defects that justify full-output repair. The list also serves as
    /// the last eligibility signal in IsFillInTheGapOneShotRepairEligible.
    /// </summary>
    private static bool IsStableFillInTheGapFullOutputRepairReason(string reason)
    {
        return string.Equals(reason, "MissingStudentPage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NoDetectableItems", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingVisibleBlanks", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingBlank", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MultipleBlanksInItem", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MalformedNumbering", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingSolution", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "SolutionNumberingMismatch", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "NumberingMismatch", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "DuplicateAnswers", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "AnswerLeakedInStudentPage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "AnswerAlreadyPresentNearBlank", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongBlankPlacement", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "ParentheticalHintLeak", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WordBankLeak", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "UnexpectedAnswerListInStudentPage", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MissingFirstItemAfterCleanup", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "HeaderCleanupUnsafeRollback", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "FocusItemsMissing", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "FocusItemsMissing", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MustHaveMissing", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "MustNotHaveViolation", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(reason, "WrongAnswerTargetType", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks signals from strongest to weakest: the task kind, then whether the FillInTheGap
    /// validator ran, then the MaterialType text, and finally whether any fill-in-the-gap reason
    /// code is present. The first signal that matches returns true.
    /// </summary>
    private static bool IsFillInTheGapOneShotRepairEligible(
        AiTaskRequest request,
        AiOutputQualityGuardrailResult validationResult)
    {
        if (request.TaskKind == AiTaskKind.FillInTheGap)
        {
            return true;
        }

        if (validationResult.ValidatorsRun.Any(validator =>
                string.Equals(validator, "FillInTheGap", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A missing MaterialType parameter becomes an empty string and matches nothing. Matching
        // is a case-insensitive substring test, so any type containing "gap" qualifies.
        var materialType = GetParameter(request, "MaterialType") ?? string.Empty;
        if (materialType.Contains("fill-in", StringComparison.OrdinalIgnoreCase) ||
            materialType.Contains("gap", StringComparison.OrdinalIgnoreCase) ||
            materialType.Contains("lueckentext", StringComparison.OrdinalIgnoreCase) ||
            materialType.Contains("luckentext", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return validationResult.ReasonCodes.Any(reason =>
            IsStableFillInTheGapFullOutputRepairReason(reason));
    }

    /// <summary>
    /// Accepts output with warnings when strict validation failed but the material is still usable,
    /// choosing between the original and the repaired output. It returns false when neither is
    /// usable or when applying the chosen draft fails. acceptedStatus is set before the apply step,
    /// so it is filled in even when applying fails.
    /// </summary>
    private bool TryAcceptUsableFillInTheGapOutputAfterRepair(
        AiTaskRequest request,
        AiStructuredMaterialOutput originalOutput,
        AiOutputQualityGuardrailResult originalValidation,
        AiStructuredMaterialOutput? repairedOutput,
        AiOutputQualityGuardrailResult? repairedValidation,
        AiDebugSnapshot snapshot,
        bool repairAttempted,
        bool repairedOutputJsonWasRepaired,
        bool initialOutputJsonWasRepaired,
        out string acceptedStatus)
    {
        // The out parameter is set first so every early return leaves it defined.
        acceptedStatus = string.Empty;
        var originalUsable = IsUsableDirectFillInTheGapOutput(
            request,
            originalOutput,
            originalValidation);
        var repairedUsable = repairedOutput is not null &&
            repairedValidation is not null &&
            IsUsableDirectFillInTheGapOutput(
                request,
                repairedOutput,
                repairedValidation);
        if (!originalUsable && !repairedUsable)
        {
            return false;
        }

        // The repaired output wins when it is usable and either validates fully, replaces an
        // unusable original, or counts as an improvement. For example, if both are usable but the
        // repaired one is invalid and not improved, the original is kept.
        var useRepaired = repairedUsable &&
            repairedValidation is not null &&
            (repairedValidation.IsValid ||
                !originalUsable ||
                IsImprovedFillInTheGapRepair(originalValidation, repairedValidation));
        var draft = useRepaired && repairedOutput is not null
            ? repairedOutput
            : originalOutput;
        var validationResult = useRepaired && repairedValidation is not null
            ? repairedValidation
            : originalValidation;
        // Validity is read once here, before the marking calls, and the same value is passed to
        // both the marking and the snapshot update.
        var validationWasValid = validationResult.IsValid;
        MarkFillInTheGapValidationAcceptedWithWarnings(validationResult, repairAttempted, useRepaired && validationWasValid);
        AddFillInTheGapRelaxedAcceptanceWarnings(draft, validationResult, useRepaired, repairAttempted);
        AiOutputQualityGuardrailService.AddWarningsToDraft(draft, validationResult, request);
        UpdateAiOutputQualityDebugSnapshot(snapshot, validationResult, repairAttempted, useRepaired && validationWasValid);
        // The status names one of three cases: the repair was used, a repair ran but the original
        // was kept, or no repair ran.
        acceptedStatus = useRepaired
            ? "Generated Fill-in-the-Gap material accepted with teacher-review warnings after an imperfect repair."
            : repairAttempted
                ? "Generated Fill-in-the-Gap material accepted with teacher-review warnings after repair did not improve it."
                : "Generated Fill-in-the-Gap material accepted with teacher-review warnings without repair.";
        // The JSON-was-repaired flag passed on matches the output chosen, so the applied draft
        // reports its own parsing history.
        if (!TryApplyStructuredMaterialOutput(
                draft,
                useRepaired ? repairedOutputJsonWasRepaired : initialOutputJsonWasRepaired,
                acceptedStatus,
                request))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Output is usable when it is an eligible fill-in-the-gap output and has a non-blank student
    /// page. When solutions are requested it also needs a solution, and at least one item and one
    /// blank must be detected. For example, 5 items and 5 blanks with IncludeSolutions on but an
    /// empty solution returns false.
    /// </summary>
    private static bool IsUsableDirectFillInTheGapOutput(
        AiTaskRequest request,
        AiStructuredMaterialOutput output,
        AiOutputQualityGuardrailResult validationResult)
    {
        if (!IsFillInTheGapOneShotRepairEligible(request, validationResult))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(output.StudentPage) ||
            (request.IncludeSolutions && string.IsNullOrWhiteSpace(output.Solution)) ||
            validationResult.DetectedStudentItemCount <= 0 ||
            validationResult.DetectedBlankCount <= 0)
        {
            return false;
        }

        // Each blocking reason is checked once, with duplicates removed case-insensitively, and
        // every one of them must be relaxable for this validation. With no blocking reasons, the
        // structural checks above decide alone.
        foreach (var reason in validationResult.BlockingReasonCodes.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!IsRelaxableFillInTheGapReason(reason, validationResult))
            {
                return false;
            }
        }

        return true;
    }
}
