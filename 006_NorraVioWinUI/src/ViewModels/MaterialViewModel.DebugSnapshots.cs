/*
 * Records validator results for AI-generated material in the AI debug snapshot, and sets up the
 * wizard state of the material view model. The two Update methods copy a validation result's
 * counts, flags and reason summaries onto the matching snapshot properties. When the snapshot is
 * the one held in LastAiDebugSnapshot, they also rebuild the summary and full debug texts and
 * raise the display notifications. Both methods write the same fill-in-the-gap fields, so
 * whichever runs later for a snapshot sets those values. InitializeWizard fills titles, labels and
 * status text from a wizard definition. MarkUnknownMaterialCapability switches to an unavailable
 * state instead.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Services.Ai.Validation;
using System.Linq;
using Windows.ApplicationModel.Resources;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the request parameter stored under key. It returns null when the request is null,
    /// the key is absent, or the value is null, empty or only whitespace, so callers need one null
    /// check instead of three. For example, a parameter set to "  " comes back as null.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request is not null && request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
    }

    /// <summary>
    /// Writes the result of a dedicated fill-in-the-gap validation onto the snapshot. repairResult
    /// is stored exactly as given. UpdateAiOutputQualityDebugSnapshot instead builds "Succeeded" or
    /// "Failed" itself from two flags.
    /// </summary>
    private void UpdateFillInTheGapDebugSnapshot(
        AiDebugSnapshot? snapshot,
        FillInTheGapValidationResult validationResult,
        bool repairAttempted,
        string repairResult)
    {
        // A null snapshot or a null result leaves everything unchanged, including the displayed
        // debug text.
        if (snapshot is null || validationResult is null)
        {
            return;
        }

        // The ran flag is set even when the result is invalid, so an invalid outcome is still
        // recorded as a completed validation.
        snapshot.FillInTheGapValidationRan = true;
        snapshot.FillInTheGapStudentItemCount = validationResult.StudentItemCount;
        snapshot.FillInTheGapBlankCount = validationResult.BlankCount;
        snapshot.FillInTheGapSolutionItemCount = validationResult.SolutionItemCount;
        // The boolean is turned into the fixed strings "Valid" or "Invalid" for the debug output.
        snapshot.FillInTheGapValidationResult = validationResult.IsValid ? "Valid" : "Invalid";
        snapshot.FillInTheGapValidationReasons = validationResult.ReasonSummary;
        snapshot.FillInTheGapRepairAttempted = repairAttempted;
        snapshot.FillInTheGapRepairResult = repairResult;
        // Only this method writes these two detection flags. The fill-in-the-gap block in
        // UpdateAiOutputQualityDebugSnapshot leaves them alone, so they keep the value this method
        // last set.
        snapshot.FillInTheGapNarrowGrammarTargetDetected = validationResult.NarrowGrammarTargetDetected;
        snapshot.FillInTheGapRegularVerbTargetDetected = validationResult.RegularVerbTargetDetected;
        snapshot.FillInTheGapRequestedTarget = validationResult.FillInTheGapRequestedTarget;
        snapshot.FillInTheGapValidAnswerTypes = validationResult.FillInTheGapValidAnswerTypes;
        snapshot.FillInTheGapInvalidAnswerTypes = validationResult.FillInTheGapInvalidAnswerTypes;
        snapshot.FillInTheGapRequiredTargets = validationResult.FillInTheGapRequiredTargets;
        snapshot.FillInTheGapForbiddenTargets = validationResult.FillInTheGapForbiddenTargets;
        snapshot.FillInTheGapFocusItemsUsed = validationResult.FillInTheGapFocusItemsUsed;
        snapshot.FillInTheGapFocusItemsMissing = validationResult.FillInTheGapFocusItemsMissing;
        snapshot.FillInTheGapHintMode = validationResult.FillInTheGapHintMode;
        // Derives the teacher-facing language again from the snapshot's own language fields. The
        // current value is passed first and three alternative fields follow it. Nothing from the
        // validation result feeds this value.
        snapshot.ResolvedTeacherFacingLanguage = FirstNonEmpty(
            snapshot.ResolvedTeacherFacingLanguage,
            snapshot.ResolvedTeacherLanguage,
            snapshot.TeacherFacingLanguageResolved,
            snapshot.ResolvedInstructionLanguage);
        // Only the snapshot currently held in LastAiDebugSnapshot drives the visible debug text.
        // Updating any other snapshot changes its fields but not the display. ReferenceEquals
        // compares identity, so a copy with equal values would not trigger a refresh.
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            // FormatAiDebugText takes an AiTaskResult, so a new result object is built that
            // carries only this snapshot.
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = snapshot });
            // Raised after both text properties are reassigned, so any handlers it notifies read
            // the new texts.
            RaiseAiDebugDisplayPropertiesChanged();
        }
    }

    /// <summary>
    /// Copies the general output-quality guardrail result into the snapshot. Most fields are copied
    /// on every call. Multiple-choice fields are copied only when a multiple-choice validator ran,
    /// and fill-in-the-gap fields only when the FillInTheGap validator ran. When a section is
    /// skipped, its snapshot fields keep their previous values.
    /// </summary>
    private void UpdateAiOutputQualityDebugSnapshot(
        AiDebugSnapshot? snapshot,
        AiOutputQualityGuardrailResult validationResult,
        bool repairAttempted,
        bool repairSucceeded)
    {
        if (snapshot is null || validationResult is null)
        {
            return;
        }

        // These two assignments change the caller's result object as well as the snapshot, so the
        // repair flags stay on the result after this call returns.
        validationResult.RepairAttempted = repairAttempted;
        validationResult.RepairSucceeded = repairSucceeded;
        snapshot.AiOutputQualityGuardrailRan = true;
        snapshot.AiOutputQualityValidatorsRun = validationResult.ValidatorSummary;
        snapshot.AiOutputQualitySeverity = validationResult.Severity;
        snapshot.AiOutputQualityReasonCodes = validationResult.ReasonSummary;
        snapshot.AiOutputQualityBlockingReasonCodes = validationResult.BlockingReasonSummary;
        snapshot.AiOutputQualitySuppressedReasonCodes = validationResult.SuppressedReasonSummary;
        // Message lists are joined with "; " separators; an empty list gives an empty string.
        snapshot.AiOutputQualityMessages = string.Join("; ", validationResult.Messages);
        snapshot.AiOutputQualitySuppressedMessages = string.Join("; ", validationResult.SuppressedMessages);
        snapshot.AiOutputQualityRequiredParts = validationResult.GuardrailRequiredParts;
        snapshot.AiOutputQualityOptionalParts = validationResult.GuardrailOptionalParts;
        snapshot.MissingSolutionSuppressedBecauseSolutionsNotRequested = validationResult.MissingSolutionSuppressedBecauseSolutionsNotRequested;
        // Stored as true only when the result sets this flag and a repair was actually attempted.
        // For example, a true flag with repairAttempted false gives false.
        snapshot.RepairAttemptedBecauseStudentPageOnlyInstruction = validationResult.RepairAttemptedBecauseStudentPageOnlyInstruction && repairAttempted;
        snapshot.RepairPromptIncludedOutputOptions = validationResult.RepairPromptIncludedOutputOptions;
        snapshot.AiOutputQualityDetectedStudentItemCount = validationResult.DetectedStudentItemCount;
        snapshot.AiOutputQualityDetectedSolutionItemCount = validationResult.DetectedSolutionItemCount;
        snapshot.AiOutputQualityDetectedBlankCount = validationResult.DetectedBlankCount;
        snapshot.AiOutputQualityDetectedOptionCountIssues = validationResult.DetectedOptionCountIssues;
        // This is a substring match that ignores case, so any validator name containing
        // "MultipleChoice" with other text around it also opens this block. The fill-in-the-gap
        // check further down uses an exact name match instead.
        if (validationResult.ValidatorsRun.Any(validator => validator.Contains("MultipleChoice", StringComparison.OrdinalIgnoreCase)))
        {
            // The question count reuses the general detected student item count, not a separate
            // multiple-choice count.
            snapshot.MultipleChoiceDetectedQuestionCount = validationResult.DetectedStudentItemCount;
            snapshot.MultipleChoiceDetectedOptionCounts = validationResult.MultipleChoiceDetectedOptionCounts;
            snapshot.MultipleChoiceExpectedOptionCount = validationResult.MultipleChoiceExpectedOptionCount;
            snapshot.MultipleChoiceSolutionMappingCount = validationResult.MultipleChoiceSolutionMappingCount;
            // The requested question count comes from the result's general RequestedItemCount.
            snapshot.MultipleChoiceRequestedQuestionCount = validationResult.RequestedItemCount;
            snapshot.MultipleChoiceDuplicateOptionIssues = validationResult.MultipleChoiceDuplicateOptionIssues;
            snapshot.DuplicateMultipleChoiceOptionsDetected = validationResult.DuplicateMultipleChoiceOptionsDetected;
            snapshot.DuplicateMultipleChoiceOptionsQuestionNumbers = validationResult.DuplicateMultipleChoiceOptionsQuestionNumbers;
            snapshot.DuplicateMultipleChoiceOptionsSeverity = validationResult.DuplicateMultipleChoiceOptionsSeverity;
            snapshot.DuplicateMultipleChoiceOptionsEscalatedToIncomplete = validationResult.DuplicateMultipleChoiceOptionsEscalatedToIncomplete;
            snapshot.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer = validationResult.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer;
            snapshot.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame = validationResult.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame;
            snapshot.MultipleChoiceAnswerDistribution = validationResult.MultipleChoiceAnswerDistribution;
            snapshot.MultipleChoiceAnswerDistributionWarning = validationResult.MultipleChoiceAnswerDistributionWarning;
            snapshot.UnexpectedScriptDetected = validationResult.UnexpectedScriptDetected;
            snapshot.UnexpectedScriptSamples = validationResult.UnexpectedScriptSamples;
            snapshot.UnexpectedScriptRepairRequested = validationResult.UnexpectedScriptRepairRequested;
            snapshot.MultipleChoiceGrammarQualityWarning = validationResult.MultipleChoiceGrammarQualityWarning;
            snapshot.MultipleChoiceGrammarQualityReasons = validationResult.MultipleChoiceGrammarQualityReasons;
            // For both the shape and its source, a blank value in the result keeps the value
            // already on the snapshot. A validator that did not determine a shape therefore does
            // not wipe one recorded earlier.
            snapshot.GrammarMultipleChoiceShape = string.IsNullOrWhiteSpace(validationResult.GrammarMultipleChoiceShape)
                ? snapshot.GrammarMultipleChoiceShape
                : validationResult.GrammarMultipleChoiceShape;
            snapshot.GrammarShapeSource = string.IsNullOrWhiteSpace(validationResult.GrammarShapeSource)
                ? snapshot.GrammarShapeSource
                : validationResult.GrammarShapeSource;
            // Both share values go through EnsureFiniteDiagnosticMetric before they are stored,
            // with the metric's name passed as a label.
            snapshot.TechnicalAnalysisQuestionShare = EnsureFiniteDiagnosticMetric(validationResult.TechnicalAnalysisQuestionShare, "TechnicalAnalysisQuestionShare");
            snapshot.SentenceBasedPracticeQuestionShare = EnsureFiniteDiagnosticMetric(validationResult.SentenceBasedPracticeQuestionShare, "SentenceBasedPracticeQuestionShare");
            snapshot.GrammarShapeWarning = validationResult.GrammarShapeWarning;
            snapshot.GrammarShapeRepairCandidate = validationResult.GrammarShapeRepairCandidate;
            snapshot.SentenceFrameQualityWarning = validationResult.SentenceFrameQualityWarning;
            snapshot.SentenceFrameQualityReasons = validationResult.SentenceFrameQualityReasons;
            snapshot.SectionedPlainTextOutputIncomplete = validationResult.SectionedPlainTextOutputIncomplete;
            snapshot.IncompleteOutputReason = validationResult.IncompleteOutputReason;
            snapshot.RepairAttemptedForIncompleteOutput = validationResult.RepairAttemptedForIncompleteOutput;
        }
        // From here on, fields are copied no matter which validators ran.
        snapshot.AddressStyleCheckedInstructionLinesOnly = validationResult.AddressStyleCheckedInstructionLinesOnly;
        snapshot.AddressStyleDetectedForms = validationResult.AddressStyleDetectedForms;
        snapshot.AddressStyleWarningSuppressedReason = validationResult.AddressStyleWarningSuppressedReason;
        snapshot.SolutionFullSentenceGuardrailResult = validationResult.SolutionFullSentenceGuardrailResult;
        snapshot.WrongStudentTaskLanguageDetected = validationResult.WrongStudentTaskLanguageDetected;
        snapshot.MixedExerciseLanguageDetected = validationResult.MixedExerciseLanguageDetected;
        snapshot.WrongLanguageRepairEligible = validationResult.WrongLanguageRepairEligible;
        // A null, empty or whitespace-only repair mode is recorded as "None".
        snapshot.RepairMode = string.IsNullOrWhiteSpace(validationResult.RepairMode) ? "None" : validationResult.RepairMode;
        snapshot.PatchRepairReasons = validationResult.PatchRepairReasons;
        snapshot.PatchRepairTargetItems = validationResult.PatchRepairTargetItems;
        snapshot.PatchRepairPreservedExistingOutput = validationResult.PatchRepairPreservedExistingOutput;
        snapshot.PatchRepairAvailable = validationResult.PatchRepairAvailable;
        snapshot.PatchRepairEnabled = validationResult.PatchRepairEnabled;
        snapshot.PatchRepairSkippedReason = validationResult.PatchRepairSkippedReason;
        snapshot.MixedListeningItemCount = validationResult.MixedListeningItemCount;
        snapshot.MixedListeningGlobalItemCount = validationResult.MixedListeningGlobalItemCount;
        snapshot.MixedListeningDetailItemCount = validationResult.MixedListeningDetailItemCount;
        snapshot.StudentPageOnlyInstructionReasonDetail = validationResult.StudentPageOnlyInstructionReasonDetail;
        snapshot.SpeakerCueSourceTextAvailable = validationResult.SpeakerCueSourceTextAvailable;
        snapshot.SpeakerMatchingNoSpeakerCuesSeverity = validationResult.SpeakerMatchingNoSpeakerCuesSeverity;
        snapshot.SkeletonGuardrailReasons = validationResult.SkeletonGuardrailReasons;
        snapshot.SkeletonWarningReasons = validationResult.SkeletonWarningReasons;
        snapshot.TooAdvancedQuestionFormCount = validationResult.TooAdvancedQuestionFormCount;
        snapshot.TooAdvancedQuestionFormExamples = validationResult.TooAdvancedQuestionFormExamples;
        snapshot.TooAdvancedQuestionFormSeverity = validationResult.TooAdvancedQuestionFormSeverity;
        snapshot.TeacherMustNotHaveInversionDetected = validationResult.TeacherMustNotHaveInversionDetected;
        snapshot.TeacherMustHaveEstCeQueDetected = validationResult.TeacherMustHaveEstCeQueDetected;
        snapshot.DetectedNoteTakingFieldCount = validationResult.DetectedNoteTakingFieldCount;
        snapshot.DetectedNoteTakingSolutionFieldCount = validationResult.DetectedNoteTakingSolutionFieldCount;
        snapshot.TeacherConstraintViolationReasons = validationResult.TeacherConstraintViolationReasons;
        snapshot.ProficiencyMismatchReasons = validationResult.ProficiencyMismatchReasons;
        snapshot.SpeakerCueFlexModeUsed = validationResult.SpeakerCueFlexModeUsed;
        snapshot.SpeakerCueMode = validationResult.SpeakerCueMode;
        snapshot.DetectedSpeakerLabels = validationResult.DetectedSpeakerLabels;
        snapshot.SpeakerCueBlockReason = validationResult.SpeakerCueBlockReason;
        snapshot.WhoSaysWhatValidationActive = validationResult.WhoSaysWhatValidationActive;
        snapshot.WhoSaysWhatStudentItemCount = validationResult.WhoSaysWhatStudentItemCount;
        snapshot.WhoSaysWhatDetectedQuoteItemCount = validationResult.WhoSaysWhatDetectedQuoteItemCount;
        snapshot.WhoSaysWhatDetectedQuiDitItemCount = validationResult.WhoSaysWhatDetectedQuiDitItemCount;
        snapshot.WhoSaysWhatDetectedWhoSaysItemCount = validationResult.WhoSaysWhatDetectedWhoSaysItemCount;
        snapshot.WhoSaysWhatDetectedStatementMatchingItemCount = validationResult.WhoSaysWhatDetectedStatementMatchingItemCount;
        snapshot.WhoSaysWhatNumberedUtteranceCount = validationResult.WhoSaysWhatNumberedUtteranceCount;
        snapshot.WhoSaysWhatSolutionMappingCount = validationResult.WhoSaysWhatSolutionMappingCount;
        snapshot.WhoSaysWhatRequestedItemCount = validationResult.WhoSaysWhatRequestedItemCount;
        snapshot.WhoSaysWhatSolutionsRequested = validationResult.WhoSaysWhatSolutionsRequested;
        snapshot.WhoSaysWhatPrepassCanBuild = validationResult.WhoSaysWhatPrepassCanBuild;
        snapshot.WhoSaysWhatFallbackEligible = validationResult.WhoSaysWhatFallbackEligible;
        // This is a sticky OR: once the deterministic fallback is recorded as used, it stays true.
        // Repeated calls on one snapshot therefore add up; for example, a true result followed by
        // a false one still leaves true.
        snapshot.WhoSaysWhatDeterministicFallbackUsed = snapshot.WhoSaysWhatDeterministicFallbackUsed || validationResult.WhoSaysWhatFallbackUsed;
        snapshot.WhoSaysWhatFailureReasonsBeforeFallback = validationResult.WhoSaysWhatFailureReasonsBeforeFallback;
        snapshot.WhoSaysWhatFailureReasonsAfterFallback = validationResult.WhoSaysWhatFailureReasonsAfterFallback;
        snapshot.WhoSaysWhatAcceptedAsValidShape = validationResult.WhoSaysWhatAcceptedAsValidShape;
        snapshot.WhoSaysWhatAcceptedWithWarnings = validationResult.WhoSaysWhatAcceptedWithWarnings;
        snapshot.WhoSaysWhatDetectedFormat = validationResult.WhoSaysWhatDetectedFormat;
        snapshot.WhoSaysWhatInstructionDetected = validationResult.WhoSaysWhatInstructionDetected;
        snapshot.WhoSaysWhatInstructionLedUtteranceListDetected = validationResult.WhoSaysWhatInstructionLedUtteranceListDetected;
        snapshot.WhoSaysWhatAcceptedByInstructionLedFormat = validationResult.WhoSaysWhatAcceptedByInstructionLedFormat;
        snapshot.WhoSaysWhatCandidateReasonsDemoted = validationResult.WhoSaysWhatCandidateReasonsDemoted;
        snapshot.WhoSaysWhatSuppressedBlockingReasons = validationResult.WhoSaysWhatSuppressedBlockingReasons;
        snapshot.WhoSaysWhatAuthoritativeShapeAccepted = validationResult.WhoSaysWhatAuthoritativeShapeAccepted;
        snapshot.WhoSaysWhatLegacyReasonsSuppressed = validationResult.WhoSaysWhatLegacyReasonsSuppressed;
        snapshot.WhoSaysWhatSuppressedReasonCodes = validationResult.WhoSaysWhatSuppressedReasonCodes;
        snapshot.WhoSaysWhatValidationMode = validationResult.WhoSaysWhatValidationMode;
        snapshot.LegacySpeakerMatchingValidationSkipped = validationResult.LegacySpeakerMatchingValidationSkipped;
        snapshot.LegacyListeningComprehensionValidationSkipped = validationResult.LegacyListeningComprehensionValidationSkipped;
        snapshot.WhoSaysWhatFallbackValidatedByShapeDetector = validationResult.WhoSaysWhatFallbackValidatedByShapeDetector;
        snapshot.WhoSaysWhatFallbackAccepted = validationResult.WhoSaysWhatFallbackAccepted;
        snapshot.WhoSaysWhatFallbackRejectedReasons = validationResult.WhoSaysWhatFallbackRejectedReasons;
        snapshot.WhoSaysWhatMinimalSanityValidationUsed = validationResult.WhoSaysWhatMinimalSanityValidationUsed;
        snapshot.WhoSaysWhatCounterproductiveLayerBypassed = validationResult.WhoSaysWhatCounterproductiveLayerBypassed;
        snapshot.WhoSaysWhatCounterproductiveReasonsRemoved = validationResult.WhoSaysWhatCounterproductiveReasonsRemoved;
        snapshot.WhoSaysWhatRemovedBlockingReasons = validationResult.WhoSaysWhatRemovedBlockingReasons;
        snapshot.WhoSaysWhatRemovedRepairReasons = validationResult.WhoSaysWhatRemovedRepairReasons;
        snapshot.WhoSaysWhatRemovedRepairNotAllowedReasons = validationResult.WhoSaysWhatRemovedRepairNotAllowedReasons;
        snapshot.WhoSaysWhatRemovedReasons = validationResult.WhoSaysWhatRemovedReasons;
        snapshot.WhoSaysWhatFinalAcceptanceBasis = validationResult.WhoSaysWhatFinalAcceptanceBasis;
        snapshot.WhoSaysWhatBlockingGateDisabled = validationResult.WhoSaysWhatBlockingGateDisabled;
        snapshot.WhoSaysWhatFinalAlphaAcceptanceApplied = validationResult.WhoSaysWhatFinalAlphaAcceptanceApplied;
        snapshot.WhoSaysWhatRemovedRepairableReasons = validationResult.WhoSaysWhatRemovedRepairableReasons;
        snapshot.WhoSaysWhatFinalFatalReasons = validationResult.WhoSaysWhatFinalFatalReasons;
        // Requested and detected counts are stored side by side without any comparison here.
        snapshot.SequencingRequestedEventCount = validationResult.SequencingRequestedEventCount;
        snapshot.SequencingDetectedEventCount = validationResult.SequencingDetectedEventCount;
        snapshot.GraduatedHintsRequestedLevelCount = validationResult.GraduatedHintsRequestedLevelCount;
        snapshot.GraduatedHintsDetectedLevelCount = validationResult.GraduatedHintsDetectedLevelCount;
        snapshot.GraduatedHintsCountPatternsMatched = validationResult.GraduatedHintsCountPatternsMatched;
        snapshot.GraduatedHintsLevelCountWarningSuppressed = validationResult.GraduatedHintsLevelCountWarningSuppressed;
        // True only when three things hold: a repair was attempted, the result's repair mode is
        // "PatchRepair" in any letter case, and the repair succeeded. A successful repair under
        // any other mode gives false.
        snapshot.PatchRepairSucceeded = repairAttempted && string.Equals(validationResult.RepairMode, "PatchRepair", StringComparison.OrdinalIgnoreCase) && repairSucceeded;
        // When any of the four wrong-language or mixed-language reason codes is present, this
        // stores the first message mentioning "language". If no message does, it stores a fixed
        // fallback text. Otherwise it stores an empty string, which clears any earlier value.
        snapshot.WrongLanguageGuardrailResult = validationResult.ReasonCodes.Contains("WrongExerciseLanguageForTargetSubject", StringComparer.OrdinalIgnoreCase)
            || validationResult.ReasonCodes.Contains("WrongExerciseLanguageForListeningTask", StringComparer.OrdinalIgnoreCase)
            || validationResult.ReasonCodes.Contains("WrongStudentTaskLanguage", StringComparer.OrdinalIgnoreCase)
            || validationResult.ReasonCodes.Contains("MixedExerciseLanguage", StringComparer.OrdinalIgnoreCase)
            ? validationResult.Messages.FirstOrDefault(message => message.Contains("language", StringComparison.OrdinalIgnoreCase)) ?? "Wrong exercise language detected."
            : string.Empty;
        // Same pattern for weak false-statement corrections, picking the first message that
        // contains "false", or a fixed text if none does.
        snapshot.WeakFalseCorrectionGuardrailResult = validationResult.ReasonCodes.Contains("WeakFalseStatementCorrection", StringComparer.OrdinalIgnoreCase)
            ? validationResult.Messages.FirstOrDefault(message => message.Contains("false", StringComparison.OrdinalIgnoreCase)) ?? "Weak false-statement correction detected."
            : string.Empty;
        // Recorded here apart from the patch-repair flag above, so AiOutputQualityRepairSucceeded
        // is true for a successful repair in any mode.
        snapshot.AiOutputQualityRepairAttempted = repairAttempted;
        snapshot.AiOutputQualityRepairSucceeded = repairSucceeded;
        // This is an exact name match that ignores case, unlike the substring test for multiple
        // choice. The block overwrites the fields that UpdateFillInTheGapDebugSnapshot writes,
        // using the general detected counts and a repair result built from the two flags.
        if (validationResult.ValidatorsRun.Any(validator => string.Equals(validator, "FillInTheGap", StringComparison.OrdinalIgnoreCase)))
        {
            snapshot.FillInTheGapValidationRan = true;
            snapshot.FillInTheGapStudentItemCount = validationResult.DetectedStudentItemCount;
            snapshot.FillInTheGapBlankCount = validationResult.DetectedBlankCount;
            snapshot.FillInTheGapSolutionItemCount = validationResult.DetectedSolutionItemCount;
            snapshot.FillInTheGapValidationResult = validationResult.IsValid ? "Valid" : "Invalid";
            snapshot.FillInTheGapValidationReasons = validationResult.ReasonSummary;
            snapshot.FillInTheGapRepairAttempted = repairAttempted;
            // Gives "Succeeded" or "Failed" only when a repair was attempted. With no attempt the
            // result is an empty string, even if repairSucceeded is true.
            snapshot.FillInTheGapRepairResult = repairAttempted
                ? (repairSucceeded ? "Succeeded" : "Failed")
                : string.Empty;
            snapshot.FillInTheGapRequestedTarget = validationResult.FillInTheGapRequestedTarget;
            snapshot.FillInTheGapValidAnswerTypes = validationResult.FillInTheGapValidAnswerTypes;
            snapshot.FillInTheGapInvalidAnswerTypes = validationResult.FillInTheGapInvalidAnswerTypes;
            snapshot.FillInTheGapRequiredTargets = validationResult.FillInTheGapRequiredTargets;
            snapshot.FillInTheGapForbiddenTargets = validationResult.FillInTheGapForbiddenTargets;
            snapshot.FillInTheGapFocusItemsUsed = validationResult.FillInTheGapFocusItemsUsed;
            snapshot.FillInTheGapFocusItemsMissing = validationResult.FillInTheGapFocusItemsMissing;
            snapshot.FillInTheGapHintMode = validationResult.FillInTheGapHintMode;
            snapshot.ResolvedTeacherFacingLanguage = FirstNonEmpty(
                snapshot.ResolvedTeacherFacingLanguage,
                snapshot.ResolvedTeacherLanguage,
                snapshot.TeacherFacingLanguageResolved,
                snapshot.ResolvedInstructionLanguage);
        }
        // Same refresh as in UpdateFillInTheGapDebugSnapshot: only the snapshot held in
        // LastAiDebugSnapshot updates the visible texts.
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = snapshot });
            RaiseAiDebugDisplayPropertiesChanged();
        }
    }
    /// <summary>
    /// Prepares the view model for a resolved wizard definition. It copies the definition's texts
    /// and item-count settings and uses fixed labels where the definition leaves one blank. It also
    /// resets the status and context texts.
    /// </summary>
    public void InitializeWizard(MaterialWizardDefinition wizard)
    {
        // The session id comes from the first wizard only. Later calls keep the existing id, so it
        // does not change when another wizard is initialised.
        if (string.IsNullOrWhiteSpace(_wizardSessionId))
        {
            _wizardSessionId = wizard.Id;
        }

        IsMaterialCapabilityResolved = true;
        WizardId = wizard.Id;
        WizardTitle = wizard.Title;
        WizardDescription = wizard.Description;
        WizardExampleText = wizard.ExampleText;
        UsesNumberOfItems = wizard.UsesNumberOfItems;
        // Blank labels and help texts fall back to fixed English defaults. For example, a
        // whitespace-only NumberOfItemsLabel shows "Number of sections/items".
        NumberOfItemsLabel = string.IsNullOrWhiteSpace(wizard.NumberOfItemsLabel)
            ? "Number of sections/items"
            : wizard.NumberOfItemsLabel;
        UsesSecondaryNumberOfItems = wizard.UsesSecondaryNumberOfItems;
        SecondaryNumberOfItemsLabel = string.IsNullOrWhiteSpace(wizard.SecondaryNumberOfItemsLabel)
            ? "Options per question"
            : wizard.SecondaryNumberOfItemsLabel;
        PrimaryItemLabel = string.IsNullOrWhiteSpace(wizard.PrimaryItemLabel)
            ? "Items / required elements"
            : wizard.PrimaryItemLabel;
        PrimaryItemHelpText = string.IsNullOrWhiteSpace(wizard.PrimaryItemHelpText)
            ? "Optional: Enter words, concepts, terms or phrases that should appear."
            : wizard.PrimaryItemHelpText;
        // The saved-copy flag is cleared on every call.
        _isEditingSavedMaterialCopy = false;
        // MaterialType is set from the wizard id before ApplyMicroWizardDisplayIntent is called.
        MaterialType = ResolveWizardMaterialType(wizard.Id);
        ApplyMicroWizardDisplayIntent();
        // An existing topic is kept; only a blank one is filled with the wizard title.
        if (string.IsNullOrWhiteSpace(Topic))
        {
            Topic = WizardTitle;
        }
        StatusText = $"{WizardTitle} wizard ready.";
        SaveStatusText = string.Empty;
        // The context texts are reset to fixed placeholder messages on every initialisation.
        ContextSummaryText = "Context is planned automatically. Open the Context Manager to review included sources.";
        ContextTokenText = "No context plan yet.";
    }

    /// <summary>
    /// Switches to an unavailable state when a material id could not be resolved. It sets the
    /// capability flag to false, clears the id and type, and sets explanatory texts. It leaves
    /// labels, topic and session id from any earlier wizard as they were.
    /// </summary>
    public void MarkUnknownMaterialCapability(string requestedId)
    {
        IsMaterialCapabilityResolved = false;
        WizardId = string.Empty;
        WizardTitle = "Material type unavailable";
        WizardDescription = "The requested material definition or route is not available in this application version.";
        MaterialType = string.Empty;
        StatusText = "This material type could not be loaded. Its definition is missing or incompatible with this application version.";
        // A blank requested id gets its own message. Otherwise the id is repeated in the text, for
        // example "Unknown material type ID: abc".
        SaveStatusText = string.IsNullOrWhiteSpace(requestedId)
            ? "Missing material type ID."
            : $"Unknown material type ID: {requestedId}";
    }
}
