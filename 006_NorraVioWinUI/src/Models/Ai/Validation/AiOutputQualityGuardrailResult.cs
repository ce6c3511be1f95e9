/*
 * Mutable diagnostic record that validators fill in while checking one AI-generated output:
 * overall validity and severity, repair status, lists of validators and reason codes, and many
 * flat text, flag, count and share fields for specific exercise checks. Lists start empty and most
 * strings start empty, so an untouched instance reads as valid at severity "Info" with nothing
 * recorded. The four summary properties turn the lists into display text, collapsing
 * case-insensitive duplicates and giving "None" for an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorraVio.WinUI.Models.Ai.Validation;

public sealed class AiOutputQualityGuardrailResult
{
    /// <summary>
    /// These defaults describe a passing result; nothing in this class derives IsValid or Severity
    /// from the reason lists, so a validator has to set both itself.
    /// </summary>
    public bool IsValid { get; set; } = true;
    public string Severity { get; set; } = "Info";
    /// <summary>
    /// Three independent flags with no enforced order: RepairSucceeded can be set without
    /// RepairAttempted, so readers check each flag they rely on.
    /// </summary>
    public bool RepairRecommended { get; set; }
    public bool RepairAttempted { get; set; }
    public bool RepairSucceeded { get; set; }
    public string MaterialType { get; set; } = string.Empty;
    /// <summary>
    /// Lists have public setters and start empty, so callers can Add directly on a new instance;
    /// the summary properties read whichever list is currently assigned.
    /// </summary>
    public List<string> ValidatorsRun { get; set; } = new();
    /// <summary>
    /// ReasonCodes, BlockingReasonCodes and SuppressedReasonCodes are separate lists: adding a code
    /// to one does not add it to or remove it from the others, and one code may appear in several.
    /// </summary>
    public List<string> ReasonCodes { get; set; } = new();
    public List<string> BlockingReasonCodes { get; set; } = new();
    public List<string> SuppressedReasonCodes { get; set; } = new();
    public List<string> Messages { get; set; } = new();
    public List<string> SuppressedMessages { get; set; } = new();
    /// <summary>
    /// String fields from here on each hold a single text value, with string.Empty meaning not set;
    /// several values have to be combined into that one string by the writer.
    /// </summary>
    public string WorkflowRepairSkipReason { get; set; } = string.Empty;
    public string SuggestedRepairInstruction { get; set; } = string.Empty;
    public string GuardrailRequiredParts { get; set; } = string.Empty;
    public string GuardrailOptionalParts { get; set; } = string.Empty;
    /// <summary>
    /// The FillInTheGap fields group diagnostics for one exercise type; each is plain text rather
    /// than a list, so any set of targets or answer types arrives pre-formatted.
    /// </summary>
    public string FillInTheGapRequestedTarget { get; set; } = string.Empty;
    public string FillInTheGapValidAnswerTypes { get; set; } = string.Empty;
    public string FillInTheGapInvalidAnswerTypes { get; set; } = string.Empty;
    public string FillInTheGapRequiredTargets { get; set; } = string.Empty;
    public string FillInTheGapForbiddenTargets { get; set; } = string.Empty;
    public string FillInTheGapFocusItemsUsed { get; set; } = string.Empty;
    public string FillInTheGapFocusItemsMissing { get; set; } = string.Empty;
    public string FillInTheGapHintMode { get; set; } = string.Empty;
    /// <summary>
    /// Option-count, duplicate-option and answer-distribution details for multiple choice are kept
    /// as text here, while the matching flags and counts sit further down among the bool and int
    /// properties.
    /// </summary>
    public string DetectedOptionCountIssues { get; set; } = string.Empty;
    public string MultipleChoiceDetectedOptionCounts { get; set; } = string.Empty;
    public string MultipleChoiceDuplicateOptionIssues { get; set; } = string.Empty;
    public string DuplicateMultipleChoiceOptionsQuestionNumbers { get; set; } = string.Empty;
    public string DuplicateMultipleChoiceOptionsSeverity { get; set; } = string.Empty;
    public string MultipleChoiceAnswerDistribution { get; set; } = string.Empty;
    public string UnexpectedScriptSamples { get; set; } = string.Empty;
    public string MultipleChoiceGrammarQualityReasons { get; set; } = string.Empty;
    public string GrammarMultipleChoiceShape { get; set; } = string.Empty;
    public string GrammarShapeSource { get; set; } = string.Empty;
    public string SentenceFrameQualityReasons { get; set; } = string.Empty;
    public string IncompleteOutputReason { get; set; } = string.Empty;
    public string AddressStyleDetectedForms { get; set; } = string.Empty;
    public string AddressStyleWarningSuppressedReason { get; set; } = string.Empty;
    public string SolutionFullSentenceGuardrailResult { get; set; } = string.Empty;
    /// <summary>
    /// RepairMode is the one string here whose default is "None" rather than empty, so a test for
    /// no repair mode compares against that text.
    /// </summary>
    public string RepairMode { get; set; } = "None";
    public string PatchRepairReasons { get; set; } = string.Empty;
    public string PatchRepairTargetItems { get; set; } = string.Empty;
    public string PatchRepairSkippedReason { get; set; } = string.Empty;
    public string StudentPageOnlyInstructionReasonDetail { get; set; } = string.Empty;
    public string SpeakerMatchingNoSpeakerCuesSeverity { get; set; } = string.Empty;
    public string SkeletonGuardrailReasons { get; set; } = string.Empty;
    public string SkeletonWarningReasons { get; set; } = string.Empty;
    public string TooAdvancedQuestionFormExamples { get; set; } = string.Empty;
    public string TooAdvancedQuestionFormSeverity { get; set; } = string.Empty;
    public string TeacherConstraintViolationReasons { get; set; } = string.Empty;
    public string ProficiencyMismatchReasons { get; set; } = string.Empty;
    public string SpeakerCueFlexModeUsed { get; set; } = string.Empty;
    public string SpeakerCueMode { get; set; } = string.Empty;
    public string DetectedSpeakerLabels { get; set; } = string.Empty;
    public string SpeakerCueBlockReason { get; set; } = string.Empty;
    public string GraduatedHintsCountPatternsMatched { get; set; } = string.Empty;
    /// <summary>
    /// These WhoSaysWhat texts keep reasons seen before and after a fallback and reasons removed at
    /// several stages; they are independent strings, and nothing keeps them consistent with the
    /// WhoSaysWhat flags below.
    /// </summary>
    public string WhoSaysWhatFailureReasonsBeforeFallback { get; set; } = string.Empty;
    public string WhoSaysWhatFailureReasonsAfterFallback { get; set; } = string.Empty;
    public string WhoSaysWhatDetectedFormat { get; set; } = string.Empty;
    public string WhoSaysWhatSuppressedBlockingReasons { get; set; } = string.Empty;
    public string WhoSaysWhatSuppressedReasonCodes { get; set; } = string.Empty;
    public string WhoSaysWhatValidationMode { get; set; } = string.Empty;
    public string WhoSaysWhatFallbackRejectedReasons { get; set; } = string.Empty;
    public string WhoSaysWhatRemovedBlockingReasons { get; set; } = string.Empty;
    public string WhoSaysWhatRemovedRepairReasons { get; set; } = string.Empty;
    public string WhoSaysWhatRemovedRepairNotAllowedReasons { get; set; } = string.Empty;
    public string WhoSaysWhatRemovedReasons { get; set; } = string.Empty;
    public string WhoSaysWhatFinalAcceptanceBasis { get; set; } = string.Empty;
    public string WhoSaysWhatRemovedRepairableReasons { get; set; } = string.Empty;
    public string WhoSaysWhatFinalFatalReasons { get; set; } = string.Empty;
    /// <summary>
    /// Boolean diagnostics default to false, which reads as not detected or not done until a
    /// validator sets them.
    /// </summary>
    public bool MissingSolutionSuppressedBecauseSolutionsNotRequested { get; set; }
    public bool RepairAttemptedBecauseStudentPageOnlyInstruction { get; set; }
    public bool RepairPromptIncludedOutputOptions { get; set; }
    /// <summary>
    /// Counts default to 0. RequestedSecondaryItemCount alone is nullable, so null can mark an
    /// absent secondary count while 0 stays a real value.
    /// </summary>
    public int RequestedItemCount { get; set; }
    public int? RequestedSecondaryItemCount { get; set; }
    public int DetectedStudentItemCount { get; set; }
    public int DetectedSolutionItemCount { get; set; }
    public int DetectedBlankCount { get; set; }
    /// <summary>
    /// Expected option count and solution mapping count are stored side by side; nothing here
    /// compares them, so any mismatch is left to the code that fills them.
    /// </summary>
    public int MultipleChoiceExpectedOptionCount { get; set; }
    public int MultipleChoiceSolutionMappingCount { get; set; }
    public bool DuplicateMultipleChoiceOptionsDetected { get; set; }
    public bool DuplicateMultipleChoiceOptionsEscalatedToIncomplete { get; set; }
    public bool DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer { get; set; }
    public bool DuplicateMultipleChoiceOptionsAllOrMostOptionsSame { get; set; }
    public bool MultipleChoiceAnswerDistributionWarning { get; set; }
    public bool UnexpectedScriptDetected { get; set; }
    public bool UnexpectedScriptRepairRequested { get; set; }
    public bool MultipleChoiceGrammarQualityWarning { get; set; }
    /// <summary>
    /// Shares are doubles defaulting to 0 with no enforced range, so whether they hold fractions or
    /// percentages depends on the writing code.
    /// </summary>
    public double TechnicalAnalysisQuestionShare { get; set; }
    public double SentenceBasedPracticeQuestionShare { get; set; }
    public bool GrammarShapeWarning { get; set; }
    public bool GrammarShapeRepairCandidate { get; set; }
    public bool SentenceFrameQualityWarning { get; set; }
    public bool SectionedPlainTextOutputIncomplete { get; set; }
    public bool RepairAttemptedForIncompleteOutput { get; set; }
    public bool AddressStyleCheckedInstructionLinesOnly { get; set; }
    public bool WrongStudentTaskLanguageDetected { get; set; }
    public bool MixedExerciseLanguageDetected { get; set; }
    public bool WrongLanguageRepairEligible { get; set; }
    public bool PatchRepairPreservedExistingOutput { get; set; }
    public bool PatchRepairSucceeded { get; set; }
    public bool PatchRepairAvailable { get; set; }
    public bool PatchRepairEnabled { get; set; }
    public int MixedListeningItemCount { get; set; }
    public int MixedListeningGlobalItemCount { get; set; }
    public int MixedListeningDetailItemCount { get; set; }
    public bool SpeakerCueSourceTextAvailable { get; set; }
    public int TooAdvancedQuestionFormCount { get; set; }
    public bool TeacherMustNotHaveInversionDetected { get; set; }
    public bool TeacherMustHaveEstCeQueDetected { get; set; }
    public int DetectedNoteTakingFieldCount { get; set; }
    public int DetectedNoteTakingSolutionFieldCount { get; set; }
    /// <summary>
    /// Requested and detected counts are stored in pairs for sequencing events and hint levels,
    /// leaving any tolerance decision to the validator, which records it in the matching flag.
    /// </summary>
    public int SequencingRequestedEventCount { get; set; }
    public int SequencingDetectedEventCount { get; set; }
    public bool SequencingEventCountToleranceApplied { get; set; }
    public bool SourceInsufficientForRequestedEventsWarning { get; set; }
    public int GraduatedHintsRequestedLevelCount { get; set; }
    public int GraduatedHintsDetectedLevelCount { get; set; }
    public bool GraduatedHintsLevelCountWarningSuppressed { get; set; }
    /// <summary>
    /// WhoSaysWhat flags and counts record each stage of that check separately; they do not feed
    /// IsValid or Severity, which are set on their own.
    /// </summary>
    public bool WhoSaysWhatValidationActive { get; set; }
    public int WhoSaysWhatStudentItemCount { get; set; }
    public int WhoSaysWhatDetectedQuoteItemCount { get; set; }
    public int WhoSaysWhatDetectedQuiDitItemCount { get; set; }
    public int WhoSaysWhatDetectedWhoSaysItemCount { get; set; }
    public int WhoSaysWhatDetectedStatementMatchingItemCount { get; set; }
    public int WhoSaysWhatNumberedUtteranceCount { get; set; }
    public int WhoSaysWhatSolutionMappingCount { get; set; }
    public int WhoSaysWhatRequestedItemCount { get; set; }
    public bool WhoSaysWhatSolutionsRequested { get; set; }
    public int WhoSaysWhatCandidateCount { get; set; }
    public bool WhoSaysWhatPrepassCanBuild { get; set; }
    public bool WhoSaysWhatFallbackEligible { get; set; }
    public bool WhoSaysWhatFallbackUsed { get; set; }
    public bool WhoSaysWhatAcceptedAsValidShape { get; set; }
    public bool WhoSaysWhatAcceptedWithWarnings { get; set; }
    public bool WhoSaysWhatInstructionDetected { get; set; }
    public bool WhoSaysWhatInstructionLedUtteranceListDetected { get; set; }
    public bool WhoSaysWhatAcceptedByInstructionLedFormat { get; set; }
    public bool WhoSaysWhatCandidateReasonsDemoted { get; set; }
    public bool WhoSaysWhatAuthoritativeShapeAccepted { get; set; }
    public bool WhoSaysWhatLegacyReasonsSuppressed { get; set; }
    public bool LegacySpeakerMatchingValidationSkipped { get; set; }
    public bool LegacyListeningComprehensionValidationSkipped { get; set; }
    public bool WhoSaysWhatFallbackValidatedByShapeDetector { get; set; }
    public bool WhoSaysWhatFallbackAccepted { get; set; }
    public bool WhoSaysWhatMinimalSanityValidationUsed { get; set; }
    public bool WhoSaysWhatCounterproductiveLayerBypassed { get; set; }
    public bool WhoSaysWhatCounterproductiveReasonsRemoved { get; set; }
    public bool WhoSaysWhatBlockingGateDisabled { get; set; }
    public bool WhoSaysWhatFinalAlphaAcceptanceApplied { get; set; }
    /// <summary>
    /// Joins the distinct reason codes with ", ", comparing case-insensitively; for example
    /// ["Missing", "missing", "Short"] gives "Missing, Short", and an empty list gives "None".
    /// </summary>
    public string ReasonSummary => ReasonCodes.Count == 0 ? "None" : string.Join(", ", ReasonCodes.Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Same rule for validator names: duplicates differing only by case collapse, and an empty list
    /// reads "None".
    /// </summary>
    public string ValidatorSummary => ValidatorsRun.Count == 0 ? "None" : string.Join(", ", ValidatorsRun.Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Blocking codes are summarized the same way, independently of ReasonCodes.
    /// </summary>
    public string BlockingReasonSummary => BlockingReasonCodes.Count == 0 ? "None" : string.Join(", ", BlockingReasonCodes.Distinct(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Suppressed codes are summarized the same way; a code present in both the suppressed and
    /// reason lists appears in both summaries.
    /// </summary>
    public string SuppressedReasonSummary => SuppressedReasonCodes.Count == 0 ? "None" : string.Join(", ", SuppressedReasonCodes.Distinct(StringComparer.OrdinalIgnoreCase));
}
