/*
 * Collects, in one mutable object, the values describing a single AI task run: privacy flags,
 * token and context budgets, prompt composition, language resolution, review and worksheet
 * targets, output validation and ingestion results, and the request outcome. ResultStatus is the
 * only member that computes anything, reducing the two truncation flags, Success and ErrorKind to
 * one label; every other member holds whatever its caller last assigned, with no checks and no
 * links between related fields. Most strings start as string.Empty and every list starts as an
 * empty array, so readers can skip null checks there. A group of strings has no initializer and
 * stays null until set. CreatedAt is stamped with the UTC time at construction.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Sealed, with only the implicit parameterless constructor, so instances are filled through object
/// initializers or later assignments. Every member except ResultStatus has a public setter and can
/// change at any time, and no setter validates, clamps or cross-checks its value.
/// </summary>
public sealed class AiDebugSnapshot
{
    /// <summary>
    /// Starts at AiTaskKind's zero value until assigned, so a snapshot whose task kind was never
    /// set reports that value rather than a distinct unset marker.
    /// </summary>
    public AiTaskKind TaskKind { get; set; }

    /// <summary>
    /// The privacy members from here through PrivacyWarningCount are independent booleans and a
    /// counter, none derived from another. For example, PrivacyPassCompleted can be true while
    /// ContainsStudentData is false, and only the code filling the snapshot keeps them consistent.
    /// </summary>
    public bool CreateTextPromptProfileFeatureEnabled { get; set; }

    public bool ContainsStudentData { get; set; }

    public bool PrivacyPassCompleted { get; set; }

    public bool EndpointIsLocal { get; set; }

    /// <summary>
    /// Unlike most strings in this class, this one has no initializer and starts as null, so any
    /// code that formats or compares it must handle null as well as empty.
    /// </summary>
    public string PrivacyPassReportId { get; set; }

    /// <summary>
    /// A plain int with a public setter, so zero is both the default and a possible real count, and
    /// negative values are accepted.
    /// </summary>
    public int PrivacyWarningCount { get; set; }

    public bool StandardsPresent { get; set; }

    public bool StandardsMetadataOnly { get; set; }

    /// <summary>
    /// Stored apart from EstimatedPromptTokens, PromptEstimatedTokens and
    /// FinalPackingEstimatedInputSize. The class never makes these equal, so each can hold a
    /// different estimate.
    /// </summary>
    public int EstimatedInputTokens { get; set; }

    /// <summary>
    /// As far as this class is concerned, the FinalPacking integers from here through
    /// FinalPackingSafetyMargin are unrelated. No sum such as mandatory estimate plus optional
    /// budget plus output reserve is computed or compared with the effective window.
    /// </summary>
    public int FinalPackingEffectiveContextWindow { get; set; }

    public int FinalPackingRequiredContextWindow { get; set; }

    public int FinalPackingOutputReserve { get; set; }

    public int FinalPackingMandatoryEstimate { get; set; }

    public int FinalPackingOptionalSourceBudget { get; set; }

    public int FinalPackingEstimatedInputSize { get; set; }

    public int FinalPackingSafetyMargin { get; set; }

    /// <summary>
    /// A stored flag, not computed from FinalPackingEstimatedInputSize and
    /// FinalPackingEffectiveContextWindow. If either number changes afterwards, this flag keeps its
    /// earlier value.
    /// </summary>
    public bool FinalPackingFits { get; set; }

    public bool FinalPackingMeaningfulContextLoss { get; set; }

    /// <summary>
    /// Held as text rather than a number, so its format, precision and culture are whatever the
    /// setter wrote. Reading it back as a number requires knowing that format.
    /// </summary>
    public string FinalPackingSafetyFactor { get; set; } = string.Empty;

    public string FinalPackingSummary { get; set; } = string.Empty;

    /// <summary>
    /// This field, RequestedMaxOutputTokens and EffectiveMaxOutputTokens are three separate values
    /// with no enforced order. Nothing here guarantees that the effective value does not exceed the
    /// requested one.
    /// </summary>
    public int MaxOutputTokens { get; set; }

    public int RequestedMaxOutputTokens { get; set; }

    public int EffectiveMaxOutputTokens { get; set; }

    public int ReservedContextTokens { get; set; }

    public int AvailableOutputTokens { get; set; }

    /// <summary>
    /// Read by ResultStatus. If this flag or OutputTruncatedByMaxTokens is true, the label is
    /// "Incomplete / Truncated" even when Success is true, because the truncation test comes first.
    /// </summary>
    public bool OutputLimitReached { get; set; }

    /// <summary>
    /// The second truncation input to ResultStatus. Setting only this flag is enough, since
    /// ResultStatus joins the two with a logical or.
    /// </summary>
    public bool OutputTruncatedByMaxTokens { get; set; }

    /// <summary>
    /// ResultStatus does not read this flag. A suspected truncation with both truncation flags
    /// false and Success true still shows "Success".
    /// </summary>
    public bool TruncationSuspected { get; set; }

    public int RepairMaxOutputTokens { get; set; }

    /// <summary>
    /// Stored beside the output token fields above but not derived from them, so it stays false
    /// unless a caller sets it, whatever those numbers are.
    /// </summary>
    public bool MaterialOutputBudgetLikelyTooLow { get; set; }

    public int RequestTimeoutSeconds { get; set; }

    /// <summary>
    /// An int holds at most 2,147,483,647, so a duration kept in milliseconds fits only while it is
    /// under about 24.8 days. Larger values must be clamped by the caller before assignment.
    /// </summary>
    public int RequestDurationMs { get; set; }

    public bool RetryAttempted { get; set; }

    /// <summary>
    /// This flag, IsCanceled and AiRequestCanceled are set independently, and ResultStatus reads
    /// none of them. A canceled run with Success false and ErrorKind left at AiErrorKind.None
    /// therefore shows "Not completed", not an error label.
    /// </summary>
    public bool CancellationTokenCanceled { get; set; }

    public bool IsCanceled { get; set; }

    public bool AiRequestCanceled { get; set; }

    /// <summary>
    /// The requested and resolved context sizes are separate fields, both zero until set. The class
    /// does not compare them or require either to be positive.
    /// </summary>
    public int RequestedContextSize { get; set; }

    public int ResolvedContextSize { get; set; }

    public int EstimatedPromptTokens { get; set; }

    public int RequestedCompletionTokens { get; set; }

    public int DefaultContextSize { get; set; }

    public int PerformanceContextSize { get; set; }

    /// <summary>
    /// This flag and PerformanceRoutingSuppressed are not mutually exclusive here; both can be true
    /// at once. The matching text is PerformanceRoutingSuppressedReason near the end of the class.
    /// </summary>
    public bool AutomaticPerformanceRoutingAllowed { get; set; }

    public bool PerformanceRoutingSuppressed { get; set; }

    /// <summary>
    /// Paired by name with ContextEscalationReason further down and with
    /// OriginalRequestedContextSize below, but no code links them. A true flag with an empty reason
    /// is possible.
    /// </summary>
    public bool ContextEscalationUsed { get; set; }

    public int OriginalRequestedContextSize { get; set; }

    public bool ContextReloadOccurred { get; set; }

    /// <summary>
    /// The preflight numbers from here through ContextPreflightDesiredContextWindow are only
    /// stored. ContextPreflightEstimatedTotalTokens is not recomputed here as the sum of the
    /// bundle, instruction, schema and answer parts.
    /// </summary>
    public int ContextPreflightBundleEstimateTokens { get; set; }

    public int ContextPreflightPromptInstructionEstimateTokens { get; set; }

    public int ContextPreflightSchemaAndRulesEstimateTokens { get; set; }

    public int ContextPreflightExpectedAnswerBudgetTokens { get; set; }

    public int ContextPreflightEstimatedTotalTokens { get; set; }

    public int ContextPreflightSafetyAdjustedEstimateTokens { get; set; }

    public int ContextPreflightDesiredContextWindow { get; set; }

    /// <summary>
    /// Starts as string.Empty, so an empty action cannot be told apart from a preflight that never
    /// assigned one.
    /// </summary>
    public string ContextPreflightAction { get; set; } = string.Empty;

    public bool ContextPreflightSimplificationAttempted { get; set; }

    /// <summary>
    /// Both this estimate and the after-simplification estimate default to zero. A pair of zeros
    /// can mean either that no simplification ran or that the values were never set, so check
    /// ContextPreflightSimplificationAttempted first.
    /// </summary>
    public int ContextPreflightEstimateBeforeSimplificationTokens { get; set; }

    public int ContextPreflightEstimateAfterSimplificationTokens { get; set; }

    /// <summary>
    /// Independent of RequestedContextSize, ResolvedContextSize and OriginalRequestedContextSize.
    /// The class keeps five context-size numbers and does not align any of them.
    /// </summary>
    public int PreviousContextSize { get; set; }

    public int NewContextSize { get; set; }

    public bool ModelPathUnchanged { get; set; }

    public int RuntimeOperationElapsedMs { get; set; }

    /// <summary>
    /// Defaults to empty, while RuntimePhaseElapsedMs defaults to zero. The pair does not record
    /// which phase a nonzero time belongs to unless both were assigned together.
    /// </summary>
    public string RuntimePhase { get; set; } = string.Empty;

    public int RuntimePhaseElapsedMs { get; set; }

    /// <summary>
    /// Kept apart from ModelRoutingFallbackReason. Because the reason starts empty, test this flag
    /// rather than the text to learn whether a fallback happened.
    /// </summary>
    public bool ModelRoutingFallbackUsed { get; set; }

    public string ModelRoutingFallbackReason { get; set; } = string.Empty;

    public bool RuntimeModelSwitchOccurred { get; set; }

    public bool RuntimeModelAlreadyReady { get; set; }

    public int RuntimeModelLoadDurationMs { get; set; }

    /// <summary>
    /// The section counts from here through PromptSchemaRulesTokens are not summed into
    /// PromptEstimatedTokens by this class. Updating one part leaves the total at its previous
    /// value.
    /// </summary>
    public int PromptSystemDeveloperTaskTokens { get; set; }

    public int PromptContextTokens { get; set; }

    public int PromptSchemaRulesTokens { get; set; }

    public int PromptEstimatedTokens { get; set; }

    /// <summary>
    /// The fragment and segment members from here through PromptBudgetWarning are single strings,
    /// not collections. The code that fills them chooses any separator between several names, and
    /// an empty string means nothing was recorded.
    /// </summary>
    public string PromptFragmentsIncluded { get; set; } = string.Empty;

    public string PromptFragmentsSkippedAsDuplicate { get; set; } = string.Empty;

    public string PromptFragmentsSkippedAsIrrelevant { get; set; } = string.Empty;

    public string PromptSectionTokenEstimates { get; set; } = string.Empty;

    public string SourceSegmentsIncluded { get; set; } = string.Empty;

    public string SourceSegmentsExcluded { get; set; } = string.Empty;

    public string PromptBudgetWarning { get; set; } = string.Empty;

    public int PromptTaskIdentityTokens { get; set; }

    public int PromptProficiencyContractTokens { get; set; }

    public int PromptTeacherConstraintsTokens { get; set; }

    public int PromptSkeletonRulesTokens { get; set; }

    public int PromptOutputSchemaTokens { get; set; }

    /// <summary>
    /// A separate count kept beside the prompt section counts. The class neither adds it to nor
    /// subtracts it from any total.
    /// </summary>
    public int PromptDebugOnlyTokensNotSent { get; set; }

    public int SourceContextTokens { get; set; }

    public int ExcludedContextItemsNotSent { get; set; }

    public int RepairPromptEstimatedTokens { get; set; }

    public bool RepairPromptLeanMode { get; set; }

    /// <summary>
    /// The skeleton identifiers here and the ThirdWave ones below are plain strings with separate
    /// Used flags. A non-empty identifier does not by itself make DedicatedSkeletonUsed or
    /// ThirdWaveSkeletonUsed true.
    /// </summary>
    public string DedicatedSkeletonId { get; set; } = string.Empty;

    public bool DedicatedSkeletonUsed { get; set; }

    public string DedicatedSkeletonRulesIncluded { get; set; } = string.Empty;

    public string ThirdWaveSkeletonId { get; set; } = string.Empty;

    public string ThirdWaveSkeletonBatch { get; set; } = string.Empty;

    public bool ThirdWaveSkeletonUsed { get; set; }

    public bool LegacyGenericPromptBypassed { get; set; }

    public string SourceRegistryMicroWizardId { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, while WizardId further down has no initializer and starts null. The two
    /// therefore differ in value even when neither has been set.
    /// </summary>
    public string LiveWizardId { get; set; } = string.Empty;

    public string IntendedSkeletonId { get; set; } = string.Empty;

    public string SkeletonIntentSource { get; set; } = string.Empty;

    public bool RegistryMicroWizardIntentReceived { get; set; }

    /// <summary>
    /// The SectionedPlainText members through SectionedPlainTextSourceTitle are set one by one.
    /// SectionedPlainTextParseSucceeded is not derived from the detected section text or the
    /// counts.
    /// </summary>
    public bool SectionedPlainTextOutputUsed { get; set; }

    public string SectionedPlainTextWizardId { get; set; } = string.Empty;

    public string SectionedPlainTextDetectedSections { get; set; } = string.Empty;

    public bool SectionedPlainTextParseSucceeded { get; set; }

    public int SectionedPlainTextStudentPageLength { get; set; }

    public int SectionedPlainTextQuestionCountDetected { get; set; }

    public int SectionedPlainTextOptionCountDetected { get; set; }

    public bool SectionedPlainTextRepairAttempted { get; set; }

    public bool SectionedPlainTextSourceIncluded { get; set; }

    public string SectionedPlainTextSourceKind { get; set; } = string.Empty;

    /// <summary>
    /// This character count and SectionedPlainTextSourceTruncated are stored separately. A large
    /// count does not set the truncated flag.
    /// </summary>
    public int SectionedPlainTextSourceChars { get; set; }

    public bool SectionedPlainTextSourceTruncated { get; set; }

    public string SectionedPlainTextSourceTitle { get; set; } = string.Empty;

    /// <summary>
    /// These PrimarySource members are distinct from the PrimarySourceContext members further down,
    /// which track original and included character counts. Both groups must be filled to describe
    /// the same source in both places.
    /// </summary>
    public bool PrimarySourceIncluded { get; set; }

    public int PrimarySourceChars { get; set; }

    public string PrimarySourceTitle { get; set; } = string.Empty;

    public string PrimarySourceSelectionReason { get; set; } = string.Empty;

    public string PrimarySourceOmittedReason { get; set; } = string.Empty;

    public bool LanguageSubjectProfileResolved { get; set; }

    /// <summary>
    /// This resolved contract and the Resolved… language strings below are independent from the
    /// unprefixed StudentExerciseLanguage, SolutionLanguage and TargetLanguage fields. Assigning
    /// one group does not update the other.
    /// </summary>
    public string FinalResolvedLanguageContract { get; set; } = string.Empty;

    public string ResolvedStudentExerciseLanguage { get; set; } = string.Empty;

    public string ResolvedStudentInstructionLanguage { get; set; } = string.Empty;

    public string ResolvedSolutionLanguage { get; set; } = string.Empty;

    public bool NeedsDetailedLanguageContract { get; set; }

    public bool DetailedLanguageContractRendered { get; set; }

    public string LanguageEducationMode { get; set; } = string.Empty;

    public string LanguageEducationModeSource { get; set; } = string.Empty;

    /// <summary>
    /// A flag beside LanguageEducationMode and its source string. Its value does not change the
    /// mode text; any priority it records was applied before assignment.
    /// </summary>
    public bool TeacherInstructionPriorityApplied { get; set; }

    public string LanguageEducationModeResolved { get; set; } = string.Empty;

    public string TargetLanguage { get; set; } = string.Empty;

    public string StudentInstructionLanguage { get; set; } = string.Empty;

    public string StudentExerciseLanguage { get; set; } = string.Empty;

    public string StudentGrammarMetaLanguage { get; set; } = string.Empty;

    public string SolutionLanguage { get; set; } = string.Empty;

    public string LanguageContractReason { get; set; } = string.Empty;

    public string LanguageRoleResolutionReason { get; set; } = string.Empty;

    public bool GrammarIntentIncluded { get; set; }

    /// <summary>
    /// The intent and its reason are two strings with no required pairing, and both start empty.
    /// </summary>
    public string MultipleChoiceTestIntent { get; set; } = string.Empty;

    public string MultipleChoiceTestIntentReason { get; set; } = string.Empty;

    public string TeacherInstructionSpecificity { get; set; } = string.Empty;

    public string SpecializedIntentSource { get; set; } = string.Empty;

    public string GrammarIntentSuppressedReason { get; set; } = string.Empty;

    public bool GrammarShapeConflictingFragmentsSuppressed { get; set; }

    public string GrammarMultipleChoiceShape { get; set; } = string.Empty;

    public string GrammarShapeSource { get; set; } = string.Empty;

    public string GrammarShapePromptFragment { get; set; } = string.Empty;

    public string SuppressedGrammarShapeFragments { get; set; } = string.Empty;

    /// <summary>
    /// Separate from OutputLimitReached and OutputTruncatedByMaxTokens, so setting it does not
    /// change ResultStatus. An incomplete sectioned output with Success true still reads "Success".
    /// </summary>
    public bool SectionedPlainTextOutputIncomplete { get; set; }

    public string IncompleteOutputReason { get; set; } = string.Empty;

    public bool RepairAttemptedForIncompleteOutput { get; set; }

    public bool BeginnerLanguageLearnerDetected { get; set; }

    public bool LearnerStagePromptIncluded { get; set; }

    public bool GrammarObjectiveDetected { get; set; }

    public string GrammarObjectiveLabel { get; set; } = string.Empty;

    public bool GrammarObjectivePromptRuleIncluded { get; set; }

    public bool LanguageContractRoleBased { get; set; }

    public bool PromptSlimmingV04Applied { get; set; }

    public bool DifferentiationBlockIncluded { get; set; }

    public bool DifferentiationInternalLabelsSuppressed { get; set; }

    public string DifferentiationBlockReason { get; set; } = string.Empty;

    public bool LearningYearIncluded { get; set; }

    public string LearningYearOmittedReason { get; set; } = string.Empty;

    public bool MetadataOnlyRuleIncluded { get; set; }

    public bool PrivateInfoRuleIncluded { get; set; }

    /// <summary>
    /// A flag beside SolutionLanguage. When it is true, the class does not copy
    /// StudentExerciseLanguage into SolutionLanguage; whoever sets the flag must set the language
    /// too.
    /// </summary>
    public bool SolutionLanguageDefaultedToStudentExerciseLanguage { get; set; }

    public string SolutionLanguageOverrideReason { get; set; } = string.Empty;

    public bool StudentPageSourceReprintAllowed { get; set; }

    public string StudentPageSourceReprintReason { get; set; } = string.Empty;

    public int QualityCheckSectionCount { get; set; }

    public bool RepeatedRuleSuppressionApplied { get; set; }

    /// <summary>
    /// These supporting-context counts through SupportingContextMaterialsOmittedBudget are kept
    /// separately, and the class holds no total. Summing them gives the number of materials
    /// considered only if every omission reason was counted exactly once.
    /// </summary>
    public int SupportingContextSummariesIncluded { get; set; }

    public int SupportingContextMaterialsOmittedNoSummary { get; set; }

    public int SupportingContextMaterialsOmittedDuplicate { get; set; }

    public int SupportingContextMaterialsOmittedBudget { get; set; }

    public bool SupportingContextRawGeneratedMaterialExcerptSuppressed { get; set; }

    public int SupportingContextSummaryChars { get; set; }

    /// <summary>
    /// The material summary members through MaterialSummaryFailureReason are independent. A failure
    /// reason can be set while MaterialSummaryCreated is still true, and the length is not read
    /// from any stored summary text.
    /// </summary>
    public bool MaterialSummaryCreated { get; set; }

    public int MaterialSummaryLength { get; set; }

    public bool MaterialSummaryStoredInMetadata { get; set; }

    public string MaterialSummaryVersion { get; set; } = string.Empty;

    public string MaterialSummarySource { get; set; } = string.Empty;

    public string MaterialSummaryFailureReason { get; set; } = string.Empty;

    public bool ProficiencyProfileResolved { get; set; }

    public string ResolvedProficiencyProfileLabel { get; set; } = string.Empty;

    public string ProficiencyProfileResolutionInputs { get; set; } = string.Empty;

    public string DifferentiationAdjustmentApplied { get; set; } = string.Empty;

    public bool ClassroomProficiencyReferenceIncluded { get; set; }

    public string ClassroomProficiencyReferenceTitles { get; set; } = string.Empty;

    /// <summary>
    /// The SoldeRends profile members through SoldeRendsResolutionSource store names as they stand.
    /// AvailableSoldeRends and ExcludedSoldeRends are single strings, so overlap between them is
    /// not detected here.
    /// </summary>
    public bool SoldeRendsProfileResolved { get; set; }

    public string AvailableSoldeRends { get; set; } = string.Empty;

    public string ExcludedSoldeRends { get; set; } = string.Empty;

    public bool SoldeRendsNoteIncluded { get; set; }

    public bool SoldeRendsPromptBlockIncluded { get; set; }

    public string SoldeRendsNote { get; set; } = string.Empty;

    public string SoldeRendsResolutionSource { get; set; } = string.Empty;

    public bool TeachingLinksIgnoredForTeachingMaterialReview { get; set; }

    public bool LegacyTeachingLinksSelectionIgnored { get; set; }

    public bool LegacyMaterialToReviewSelectorRemoved { get; set; }

    public bool ReviewTargetMetadataOnly { get; set; }

    public string ReviewTargetType { get; set; } = string.Empty;

    public string EffectiveReviewTargetType { get; set; } = string.Empty;

    public string EffectiveReviewTargetId { get; set; } = string.Empty;

    public string EffectiveReviewTargetSource { get; set; } = string.Empty;

    /// <summary>
    /// The worksheet review counts through ReviewWorksheetSolutionAvailableCount are stored.
    /// ReviewWorksheetPackageHasContent is a separate flag, not derived from them, so nonzero
    /// counts can sit beside a false value.
    /// </summary>
    public int ReviewWorksheetSectionCount { get; set; }

    public int ReviewWorksheetResolvedContentSectionCount { get; set; }

    public int ReviewWorksheetMaterialReferenceCount { get; set; }

    public int ReviewWorksheetSolutionAvailableCount { get; set; }

    public bool ReviewWorksheetPackageHasContent { get; set; }

    public string ReviewLessonTargetLessonId { get; set; } = string.Empty;

    public string ReviewLessonTargetSequenceId { get; set; } = string.Empty;

    /// <summary>
    /// The lesson review counts through ReviewLessonAttachmentCount follow the same pattern.
    /// ReviewLessonPackageHasContent is assigned, not computed.
    /// </summary>
    public int ReviewLessonPhaseCount { get; set; }

    public int ReviewLessonDurationSum { get; set; }

    public int ReviewLessonAttachmentCount { get; set; }

    public bool ReviewLessonPackageHasContent { get; set; }

    public string ReviewLessonScopeMode { get; set; } = string.Empty;

    /// <summary>
    /// The included counts are not checked against the totals above. For example, an included phase
    /// count of 5 with ReviewLessonPhaseCount of 3 is accepted.
    /// </summary>
    public int ReviewLessonIncludedPhaseCount { get; set; }

    public int ReviewLessonIncludedAttachmentCount { get; set; }

    public int ReviewLessonNeighborLessonsExcludedCount { get; set; }

    public int ReviewLessonNeighborMaterialsExcludedCount { get; set; }

    /// <summary>
    /// These identifier lists are single strings. LessonReviewFinalPhaseDurationSum is not
    /// recomputed from the phases they name.
    /// </summary>
    public string LessonReviewFinalPhaseIds { get; set; } = string.Empty;

    public int LessonReviewFinalPhaseDurationSum { get; set; }

    public string LessonReviewFinalMaterialIds { get; set; } = string.Empty;

    public string LessonReviewRejectedForeignLessonIds { get; set; } = string.Empty;

    public string LessonReviewDurationSource { get; set; } = string.Empty;

    public int LessonReviewRejectedWorksheetSectionCount { get; set; }

    public int LessonReviewRejectedSequencePlanRowCount { get; set; }

    public bool LessonReviewPackageContainsWorksheetSections { get; set; }

    public bool LessonReviewPackageContainsPlanningWarnings { get; set; }

    public bool LessonReviewGenericContextSuppressed { get; set; }

    public int EffectiveTokenLimit { get; set; }

    public int EffectiveContextRequirementEstimate { get; set; }

    public int ReviewPackageSectionCount { get; set; }

    public int ReviewPackagePhaseCount { get; set; }

    /// <summary>
    /// A stored estimate, separate from EffectiveContextRequirementEstimate and the prompt
    /// estimates above.
    /// </summary>
    public int ReviewPackageTokenEstimate { get; set; }

    public bool ReviewPackageMetadataOnly { get; set; }

    public string ReviewPackagePreview { get; set; } = string.Empty;

    public bool ReviewFocusNoteIncluded { get; set; }

    public string TeachingMaterialReviewTargetType { get; set; } = string.Empty;

    public bool ReviewRevisionPathAvailable { get; set; }

    public bool ReviewRevisionActionAvailable { get; set; }

    public bool ReviewGuidedRevision { get; set; }

    public bool ReviewGuidedRevisionOriginalMaterialIncluded { get; set; }

    public bool ReviewGuidedRevisionInstructionsIncluded { get; set; }

    public int ReviewGuidedRevisionRecoveredSourceContextCount { get; set; }

    public int ReviewGuidedRevisionMetadataOnlySourceCount { get; set; }

    /// <summary>
    /// Separate from ProviderName and ModelName near the end of the class. Nothing keeps the
    /// effective and configured names equal, so both pairs must be read to see a difference.
    /// </summary>
    public string EffectiveProvider { get; set; } = string.Empty;

    public string EffectiveModelName { get; set; } = string.Empty;

    public string ModelNotFoundSource { get; set; } = string.Empty;

    public string ReviewFocus { get; set; } = string.Empty;

    public string ReviewRevisionTargetType { get; set; } = string.Empty;

    public string ReviewRevisionTargetId { get; set; } = string.Empty;

    public string ReviewRevisionReviewResultIdOrTimestamp { get; set; } = string.Empty;

    public string ReviewRevisionCreatedCopyId { get; set; } = string.Empty;

    public string ReviewGuidedRevisionSourceMaterialId { get; set; } = string.Empty;

    public string ReviewGuidedRevisionContextMode { get; set; } = string.Empty;

    public string ReviewGuidedRevisionSourceContextTitles { get; set; } = string.Empty;

    /// <summary>
    /// The lesson plan detail members through LessonPlanDetailLevelSource include three
    /// detail-level strings: selected, plain and effective. The class treats them as unrelated, so
    /// the effective level is whatever was last assigned, not a resolution of the others.
    /// </summary>
    public bool LessonPlanDetailLevelPromptBlockIncluded { get; set; }

    public bool LessonPlanVerbosityPromptBlockIncluded { get; set; }

    public bool WorksheetCreateLessonPlanFlyInUsed { get; set; }

    public string LessonPlanDetailLevel { get; set; } = string.Empty;

    public string ExpectedLessonPlanVerbosity { get; set; } = string.Empty;

    public string LessonPlanExpectedStyle { get; set; } = string.Empty;

    public string LessonPlanTargetOutputTokensRange { get; set; } = string.Empty;

    public string SelectedLessonPlanDetailLevel { get; set; } = string.Empty;

    public string LessonPlanDetailLevelEffective { get; set; } = string.Empty;

    public string LessonPlanDetailLevelSource { get; set; } = string.Empty;

    /// <summary>
    /// The parsed, generated and mapped counts are separate. The class does not require the mapped
    /// count to be at most the parsed count.
    /// </summary>
    public int ParsedLessonPlanPhaseCount { get; set; }

    public int LessonPlanGeneratedPhaseCount { get; set; }

    public int MappedLessonPlanItemCount { get; set; }

    public int LessonPlanApproxOutputWordCount { get; set; }

    /// <summary>
    /// These minutes fields do not feed LessonPlanDurationCoverageRatio. For example, with an
    /// expected 45 and coverage 30, the ratio stays at its default 0 unless a caller assigns the
    /// roughly 0.667 itself.
    /// </summary>
    public int LessonPlanExpectedDurationMinutes { get; set; }

    public int LessonPlanMappedDurationSum { get; set; }

    public int LessonPlanDurationCoverageMinutes { get; set; }

    public double LessonPlanDurationCoverageRatio { get; set; }

    /// <summary>
    /// Stored, not derived from the coverage ratio or the phase counts, so no threshold is applied
    /// here.
    /// </summary>
    public bool LessonPlanIncompleteWarning { get; set; }

    public string LessonPlanPhaseMappingWarning { get; set; } = string.Empty;

    public bool LessonPlanVerbosityLikelyTooLong { get; set; }

    public string LessonPlanVerbosityWarning { get; set; } = string.Empty;

    /// <summary>
    /// The SoldeRends override and mention flags are separate from SoldeRendsWarningCount. A count
    /// of zero can sit beside true detection flags because nothing ties them.
    /// </summary>
    public bool SoldeRendsOverrideDetected { get; set; }

    public bool SoldeRendsExcludedMentionDetected { get; set; }

    public bool SoldeRendsUnlistedAdvancedAidDetected { get; set; }

    public string SoldeRendsOverrideConflicts { get; set; } = string.Empty;

    public string SoldeRendsMentionedAids { get; set; } = string.Empty;

    public int SoldeRendsWarningCount { get; set; }

    public string SoldeRendsWarnings { get; set; } = string.Empty;

    /// <summary>
    /// The explicit output language members through OutputLanguageOverrideSkeleton do not change
    /// the resolved language fields elsewhere in the class. An applied override is recorded here
    /// only.
    /// </summary>
    public bool ExplicitOutputLanguageRequested { get; set; }

    public bool OutputLanguageOverrideApplied { get; set; }

    public string ExplicitOutputLanguage { get; set; } = string.Empty;

    public string OutputLanguageOverrideSource { get; set; } = string.Empty;

    public string OutputLanguageOverrideAppliedToSkeleton { get; set; } = string.Empty;

    public string OutputLanguageOverrideSkeleton { get; set; } = string.Empty;

    /// <summary>
    /// This flag and the two learning-objective flags below are independent booleans. Both
    /// TeacherInstructionsOverrideLearningObjective and LearningObjectiveUsedAsBackground may be
    /// true together.
    /// </summary>
    public bool TaskIntentPriorityBlockIncluded { get; set; }

    public bool TeacherInstructionsOverrideLearningObjective { get; set; }

    public bool LearningObjectiveUsedAsBackground { get; set; }

    /// <summary>
    /// The complexity instruction strings through CognitiveDemandInstruction are free text, empty
    /// until set. The class does not check their format.
    /// </summary>
    public string LanguageComplexityInstruction { get; set; } = string.Empty;

    public string SentenceComplexityInstruction { get; set; } = string.Empty;

    public string QuestionComplexityInstruction { get; set; } = string.Empty;

    public string AnswerComplexityInstruction { get; set; } = string.Empty;

    public string CognitiveDemandInstruction { get; set; } = string.Empty;

    public string TeacherConstraintsDetected { get; set; } = string.Empty;

    public string SubjectLanguage { get; set; } = string.Empty;

    public string TeacherConstraintViolationReasons { get; set; } = string.Empty;

    public string ProficiencyMismatchReasons { get; set; } = string.Empty;

    public string SpeakerCueFlexModeUsed { get; set; } = string.Empty;

    public string SpeakerCueMode { get; set; } = string.Empty;

    public string DetectedSpeakerLabels { get; set; } = string.Empty;

    public string SpeakerCueBlockReason { get; set; } = string.Empty;

    /// <summary>
    /// Requested and detected counts are stored side by side, here and for graduated hints below. A
    /// mismatch shows only when a reader compares them; the class raises no warning itself, and
    /// GraduatedHintsLevelCountWarningSuppressed is set by the caller.
    /// </summary>
    public int SequencingRequestedEventCount { get; set; }

    public int SequencingDetectedEventCount { get; set; }

    public int GraduatedHintsRequestedLevelCount { get; set; }

    public int GraduatedHintsDetectedLevelCount { get; set; }

    public bool GraduatedHintsLevelCountWarningSuppressed { get; set; }

    public string GraduatedHintsCountPatternsMatched { get; set; } = string.Empty;

    public bool LeanPromptMode { get; set; }

    /// <summary>
    /// This flag and ContextStateMutationCount are independent. A nonzero count with the flag false
    /// is accepted, and ContextStateMutationWarning is filled, if at all, by the caller.
    /// </summary>
    public bool ContextStateMutationAllowed { get; set; }

    public int ContextStateMutationCount { get; set; }

    public int PromptContextItemsIncluded { get; set; }

    public int PromptContextItemsExcluded { get; set; }

    public string ContextStateMutationWarning { get; set; } = string.Empty;

    public string ContextStateBeforeSummary { get; set; } = string.Empty;

    public string ContextStateAfterSummary { get; set; } = string.Empty;

    public string ContextTaskIntent { get; set; } = string.Empty;

    public bool PromptCandidateFilterApplied { get; set; }

    /// <summary>
    /// The before, after and excluded counts are not checked against each other. For example, 10
    /// before and 7 after with 2 ignored and 1 paused balance, but the class accepts 9 after with
    /// the same exclusions just as well.
    /// </summary>
    public int PromptCandidatesBeforeStateFilter { get; set; }

    public int PromptCandidatesAfterStateFilter { get; set; }

    public int PromptCandidatesExcludedIgnoredCount { get; set; }

    public int PromptCandidatesExcludedPausedCount { get; set; }

    public string PromptExcludedMaterialTitles { get; set; } = string.Empty;

    public string CandidateFilterAppliedToTaskKind { get; set; } = string.Empty;

    /// <summary>
    /// This flag and CandidateFilterAppliedToTaskKind are separate from
    /// PromptCandidateFilterApplied. Each is set on its own.
    /// </summary>
    public bool CandidateFilterAppliedAtFinalGate { get; set; }

    public string PauseScope { get; set; } = string.Empty;

    public string IgnoreScope { get; set; } = string.Empty;

    public string ContextItemStateResolutionSource { get; set; } = string.Empty;

    public bool TimelineSourceContextIncluded { get; set; }

    /// <summary>
    /// The timeline item count and token estimate default to zero and are not derived from
    /// TimelineSourceContextIncluded. A false flag with nonzero numbers is possible.
    /// </summary>
    public int TimelineSourceContextItemCount { get; set; }

    public int TimelineSourceContextTokenEstimate { get; set; }

    public string TimelineContextSelectionReason { get; set; } = string.Empty;

    public string TimelineMode { get; set; } = string.Empty;

    public string TimelineModeReason { get; set; } = string.Empty;

    /// <summary>
    /// The two repair context flags are not mutually exclusive here; both may be true.
    /// </summary>
    public bool RepairUsedOriginalContext { get; set; }

    public bool RepairExpandedContext { get; set; }

    /// <summary>
    /// Defaults to the shared empty array, so readers can enumerate it without a null check. Only
    /// assigning null to the setter would make it null.
    /// </summary>
    public IReadOnlyList<AiDebugContextStateItem> ContextStateItems { get; set; } = Array.Empty<AiDebugContextStateItem>();

    public string WorksheetContextPackaging { get; set; } = string.Empty;

    /// <summary>
    /// The found, included and truncated candidate counts are not constrained. Included is not
    /// required to be at most found.
    /// </summary>
    public int WorksheetMaterialCandidatesFound { get; set; }

    public int WorksheetMaterialCandidatesIncluded { get; set; }

    public int WorksheetMaterialCandidatesTruncated { get; set; }

    public int WorksheetMaterialDescriptorTokens { get; set; }

    /// <summary>
    /// Mirrors the general ContextStateMutationAllowed, Count and Warning above but is stored
    /// separately. Here the warning is a boolean, while the general one is a string.
    /// </summary>
    public bool WorksheetContextStateMutationAllowed { get; set; }

    public int WorksheetContextStateMutationCount { get; set; }

    public bool WorksheetContextStateMutationWarning { get; set; }

    public string WorksheetContextStateSummary { get; set; } = string.Empty;

    public bool WorksheetSolutionContentIncluded { get; set; }

    public string WorksheetRequestedActivityIntents { get; set; } = string.Empty;

    public string WorksheetDetectedMaterialKinds { get; set; } = string.Empty;

    public string WorksheetDescriptorConfidenceSummary { get; set; } = string.Empty;

    public string WorksheetRequestedActivityTypes { get; set; } = string.Empty;

    public string WorksheetMatchedMaterialKinds { get; set; } = string.Empty;

    public string WorksheetMissingRequestedMaterialKinds { get; set; } = string.Empty;

    public string WorksheetMaterialTypeAwarenessVersion { get; set; } = string.Empty;

    public string WorksheetAiOperationMode { get; set; } = string.Empty;

    public string MaterialSelectionReason { get; set; } = string.Empty;

    public string WorksheetSlicingReason { get; set; } = string.Empty;

    /// <summary>
    /// These worksheet prompt flags through WorksheetMaterialDescriptorsBuilt are set individually.
    /// WorksheetMaterialDescriptorCount below is not derived from
    /// WorksheetMaterialDescriptorsBuilt.
    /// </summary>
    public bool WorksheetUseOnlySelectedMaterial { get; set; }

    public bool WorksheetPartialMaterialUsageSchemaIncluded { get; set; }

    public bool WorksheetDuplicateAvoidanceRuleIncluded { get; set; }

    public bool WorksheetActivityIntentPromptSectionIncluded { get; set; }

    public bool WorksheetMaterialDescriptorsBuilt { get; set; }

    public int WorksheetMaterialDescriptorCount { get; set; }

    public int WorksheetSupportMaterialsAvailable { get; set; }

    public int WorksheetExerciseMaterialsAvailable { get; set; }

    public int WorksheetDescriptorPromptTokens { get; set; }

    public int WorksheetMaterialContextBudgetTokens { get; set; }

    public int WorksheetExistingSectionCount { get; set; }

    /// <summary>
    /// Defaults to 0. If section indexes start at zero, the default cannot be told apart from a
    /// deliberate choice of the first section.
    /// </summary>
    public int WorksheetSelectedSectionIndex { get; set; }

    /// <summary>
    /// This flag and WorksheetAppendOnly are not mutually exclusive here; both may be true at once.
    /// </summary>
    public bool WorksheetReplaceExistingSections { get; set; }

    public bool WorksheetAppendOnly { get; set; }

    public bool WorksheetUseAllMaterialsAsCandidatePool { get; set; }

    public bool ExplicitTeacherRequestedAllMaterials { get; set; }

    public bool CandidatePoolExpanded { get; set; }

    public int RequestedWorksheetSectionCount { get; set; }

    public bool WorksheetSectionPlanningNotesIncluded { get; set; }

    public int WorksheetGeneratedSectionCount { get; set; }

    /// <summary>
    /// Stored, not computed. For example, 4 requested and 3 generated sections still leave this
    /// false unless a caller sets it.
    /// </summary>
    public bool WorksheetSectionCountMismatch { get; set; }

    public int WorksheetRequestedItemLimitDetected { get; set; }

    public bool WorksheetSectionItemLimitApplied { get; set; }

    public int WorksheetSectionsWithItemLimit { get; set; }

    public int WorksheetGeneratedCustomSections { get; set; }

    public int WorksheetCustomSectionsSavedAsMaterials { get; set; }

    public bool WorksheetExactMaterialMatchesAvailable { get; set; }

    public bool WorksheetExtraSectionsSuppressed { get; set; }

    public int ExtraSectionsGenerated { get; set; }

    /// <summary>
    /// A flag beside ClearedSectionCount. The count is not set to WorksheetExistingSectionCount
    /// when this becomes true.
    /// </summary>
    public bool WorksheetClearAllSectionsUsed { get; set; }

    public int ClearedSectionCount { get; set; }

    public string WorksheetGeneratedCustomSectionKinds { get; set; } = string.Empty;

    public string GeneratedMaterialIds { get; set; } = string.Empty;

    public string WorksheetMaterialTypeClassificationEvidence { get; set; } = string.Empty;

    public bool WorksheetTimelineDetectedByMetadataOrStructure { get; set; }

    public bool WorksheetComparisonTableDetectedByMetadataOrStructure { get; set; }

    /// <summary>
    /// WizardId and MaterialType have no initializer and start as null, unlike most strings above.
    /// </summary>
    public string WizardId { get; set; }

    public string MaterialType { get; set; }

    public int RequestedItemCount { get; set; }

    /// <summary>
    /// Nullable, so null means no value was assigned, while 0 is a real count. Readers must test
    /// HasValue before using it.
    /// </summary>
    public int? SecondaryItemCount { get; set; }

    public bool IncludeStudentPage { get; set; }

    public bool IncludeFocus { get; set; }

    public bool FocusVisibleToStudents { get; set; }

    public string FocusVisibilityPolicy { get; set; } = string.Empty;

    public bool IncludeSolutions { get; set; }

    public bool IncludeTeacherNotes { get; set; }

    public bool IncludeDidacticRemarks { get; set; }

    /// <summary>
    /// ProduceDidacticRemarks, IncludeDidacticRemarks and DidacticRemarksRequested are three
    /// separate booleans with no enforced relation. The same holds for FocusRequested and
    /// IncludeFocus.
    /// </summary>
    public bool ProduceDidacticRemarks { get; set; }

    public bool DidacticRemarksRequested { get; set; }

    public bool FocusRequested { get; set; }

    public bool PromptSlimmedForNoDidacticRemarks { get; set; }

    public string CompletionTokenSavingsMode { get; set; } = string.Empty;

    public string RequiredOutputParts { get; set; } = string.Empty;

    public bool TextComprehensionTrueFalseRulesIncluded { get; set; }

    public bool TextComprehensionQuestionsToTextRulesIncluded { get; set; }

    public bool ListeningSubtypeRulesIncluded { get; set; }

    public string TextComprehensionRequestedTaskType { get; set; } = string.Empty;

    /// <summary>
    /// The raw request, resolved type and reason are three strings. The resolved type is not
    /// computed from the raw one here, and all three stay empty until set. The listening members
    /// below follow the same pattern.
    /// </summary>
    public string TextComprehensionRequestedTaskTypeRaw { get; set; } = string.Empty;

    public string TextComprehensionResolvedTaskType { get; set; } = string.Empty;

    public string TextComprehensionTaskTypeResolutionReason { get; set; } = string.Empty;

    public string RequestedListeningTaskTypeRaw { get; set; } = string.Empty;

    public string ResolvedListeningTaskType { get; set; } = string.Empty;

    public string ListeningTaskTypeResolutionReason { get; set; } = string.Empty;

    public bool PreviousWizardLanguageIgnored { get; set; }

    public bool InstructionStyleContractIncluded { get; set; }

    public bool InstructionStyleExamplesIncluded { get; set; }

    public bool LanguageContractIncluded { get; set; }

    public bool TeacherFacingLanguagePromptBlockIncluded { get; set; }

    public string ResolvedTargetLanguage { get; set; } = string.Empty;

    public string ResolvedSubjectForLanguageContract { get; set; } = string.Empty;

    public string ResolvedStudentTaskLanguage { get; set; } = string.Empty;

    public string ReviewGuidedRevisionLanguageSource { get; set; } = string.Empty;

    public string ResolvedInstructionLanguage { get; set; } = string.Empty;

    public string ResolvedInstructionAddressingMode { get; set; } = string.Empty;

    public string ResolvedInstructionFormality { get; set; } = string.Empty;

    public string ResolvedTeacherLanguage { get; set; } = string.Empty;

    public string LanguageContractOverrideReason { get; set; } = string.Empty;

    /// <summary>
    /// TeacherFacingLanguageResolved and ResolvedTeacherFacingLanguage, declared further down, are
    /// different members. Assigning one leaves the other empty.
    /// </summary>
    public string TeacherFacingLanguageResolved { get; set; } = string.Empty;

    public string TeacherFacingLanguageSource { get; set; } = string.Empty;

    public bool ExerciseLanguageRulesIncluded { get; set; }

    public string ExerciseLanguagePolicyReason { get; set; } = string.Empty;

    public bool WrongStudentTaskLanguageDetected { get; set; }

    public bool MixedExerciseLanguageDetected { get; set; }

    public bool WrongLanguageRepairEligible { get; set; }

    /// <summary>
    /// Both flags about the previous invalid output can be true at once, because the class does not
    /// treat them as exclusive.
    /// </summary>
    public bool PreviousInvalidOutputIncludedInRepair { get; set; }

    public bool PreviousInvalidOutputSuppressedBecauseWrongLanguage { get; set; }

    public string DetectedSpeakers { get; set; } = string.Empty;

    public int SpeakerCueCount { get; set; }

    public string SpeakerCuePatternMatched { get; set; } = string.Empty;

    public string ReflexiveVerbRestrictionSource { get; set; } = string.Empty;

    public string RepairMode { get; set; } = string.Empty;

    /// <summary>
    /// The patch repair flags through PatchRepairEnabled are independent. PatchRepairSucceeded can
    /// be true while PatchRepairAvailable is false, and the reason strings below are free text.
    /// </summary>
    public bool PatchRepairPreservedExistingOutput { get; set; }

    public bool PatchRepairSucceeded { get; set; }

    public bool PatchRepairAvailable { get; set; }

    public bool PatchRepairEnabled { get; set; }

    public string PatchRepairReasons { get; set; } = string.Empty;

    public string PatchRepairTargetItems { get; set; } = string.Empty;

    public string PatchRepairSkippedReason { get; set; } = string.Empty;

    public string StudentPageOnlyInstructionReasonDetail { get; set; } = string.Empty;

    /// <summary>
    /// The global and detail counts are not checked to sum to MixedListeningItemCount. For example,
    /// 6 with 2 and 4 balances, but 6 with 2 and 2 is equally accepted.
    /// </summary>
    public int MixedListeningItemCount { get; set; }

    public int MixedListeningGlobalItemCount { get; set; }

    public int MixedListeningDetailItemCount { get; set; }

    public bool SpeakerCueSourceTextAvailable { get; set; }

    public string SpeakerMatchingNoSpeakerCuesSeverity { get; set; } = string.Empty;

    public string SkeletonGuardrailReasons { get; set; } = string.Empty;

    public string SkeletonWarningReasons { get; set; } = string.Empty;

    /// <summary>
    /// The count, examples and severity are stored apart. A zero count with a non-empty severity is
    /// possible.
    /// </summary>
    public int TooAdvancedQuestionFormCount { get; set; }

    public string TooAdvancedQuestionFormExamples { get; set; } = string.Empty;

    public string TooAdvancedQuestionFormSeverity { get; set; } = string.Empty;

    public bool TeacherMustNotHaveInversionDetected { get; set; }

    public bool TeacherMustHaveEstCeQueDetected { get; set; }

    public int DetectedNoteTakingFieldCount { get; set; }

    public int DetectedNoteTakingSolutionFieldCount { get; set; }

    public string ResolvedDifferentiationProfile { get; set; } = string.Empty;

    public bool DifferentiationRulesIncluded { get; set; }

    public string DifferentiationEffectSummary { get; set; } = string.Empty;

    public int TextComprehensionPrimarySourceExcerptLength { get; set; }

    public int TextComprehensionUsableSourceContextCount { get; set; }

    public string TextComprehensionPrimarySourceContextItemId { get; set; } = string.Empty;

    public string TextComprehensionPrimarySourceTitle { get; set; } = string.Empty;

    public string TextComprehensionPrimarySourceStatus { get; set; } = string.Empty;

    public int SourceLikeMaterialCandidatesCount { get; set; }

    public int SourceLikeMaterialIncludedCount { get; set; }

    public string SourceLikeMaterialTitles { get; set; } = string.Empty;

    public string SourceContextSkippedReason { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the shared empty array, so it is empty rather than null when no items were
    /// recorded.
    /// </summary>
    public IReadOnlyList<AiDebugTextComprehensionSourceItem> TextComprehensionSourceContextItems { get; set; } = Array.Empty<AiDebugTextComprehensionSourceItem>();

    public bool SourceMaterialIdRecovered { get; set; }

    public bool ThirdWaveSourceContextIncluded { get; set; }

    public int ThirdWaveSourceContextItemCount { get; set; }

    public int ThirdWaveSourceContextTokenEstimate { get; set; }

    public string ThirdWaveSourceContextTitles { get; set; } = string.Empty;

    public string ThirdWaveSourceContextSelectionReason { get; set; } = string.Empty;

    /// <summary>
    /// The original and included character counts do not set PrimarySourceContextTruncated. With
    /// 12000 original and 8000 included, the flag stays false unless a caller sets it.
    /// </summary>
    public int PrimarySourceContextOriginalCharCount { get; set; }

    public int PrimarySourceContextIncludedCharCount { get; set; }

    public bool PrimarySourceContextTruncated { get; set; }

    public string PrimarySourceContextTitle { get; set; } = string.Empty;

    public string PrimarySourceContextTruncationStrategy { get; set; } = string.Empty;

    /// <summary>
    /// The budget and used token counts are not compared here. A used value above the budget is
    /// stored as given.
    /// </summary>
    public int SourceContextBudgetTokens { get; set; }

    public int SourceContextUsedTokens { get; set; }

    /// <summary>
    /// The configured and effective limits through EffectivePromptInputBudget are independent
    /// integers. No clamp from configured to effective is applied here, and TokenLimitClampReason
    /// records any clamp only as text.
    /// </summary>
    public int PromptConfiguredTokenLimit { get; set; }

    public int PromptEffectiveTokenLimit { get; set; }

    public int PromptReservedInstructionTokens { get; set; }

    public int ConfiguredMaterialTokenLimit { get; set; }

    public int EffectiveMaterialTokenLimit { get; set; }

    public string ModelContextWindowAssumed { get; set; } = string.Empty;

    public string TokenLimitSource { get; set; } = string.Empty;

    public string TokenLimitClampReason { get; set; } = string.Empty;

    public int EffectivePromptInputBudget { get; set; }

    public int FillInTheGapPromptEstimatedTokens { get; set; }

    public string FillInTheGapPromptFragmentsIncluded { get; set; } = string.Empty;

    /// <summary>
    /// The detected, expected, mapping and requested multiple-choice counts are separate. A
    /// shortfall, such as 8 detected against 10 requested, must be found by comparing them.
    /// </summary>
    public int MultipleChoiceDetectedQuestionCount { get; set; }

    public int MultipleChoiceExpectedOptionCount { get; set; }

    public int MultipleChoiceSolutionMappingCount { get; set; }

    public int MultipleChoiceRequestedQuestionCount { get; set; }

    public string MultipleChoiceDetectedOptionCounts { get; set; } = string.Empty;

    public string MultipleChoiceDuplicateOptionIssues { get; set; } = string.Empty;

    public string DuplicateMultipleChoiceOptionsQuestionNumbers { get; set; } = string.Empty;

    public string DuplicateMultipleChoiceOptionsSeverity { get; set; } = string.Empty;

    /// <summary>
    /// The duplicate-option flags through DuplicateMultipleChoiceOptionsAllOrMostOptionsSame are
    /// independent of the issue and question-number strings above. A true flag with empty issue
    /// text is accepted.
    /// </summary>
    public bool DuplicateMultipleChoiceOptionsDetected { get; set; }

    public bool DuplicateMultipleChoiceOptionsEscalatedToIncomplete { get; set; }

    public bool DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer { get; set; }

    public bool DuplicateMultipleChoiceOptionsAllOrMostOptionsSame { get; set; }

    public string MultipleChoiceAnswerDistribution { get; set; } = string.Empty;

    public bool MultipleChoiceAnswerDistributionWarning { get; set; }

    public string UnexpectedScriptSamples { get; set; } = string.Empty;

    public bool UnexpectedScriptDetected { get; set; }

    public bool UnexpectedScriptRepairRequested { get; set; }

    public string MultipleChoiceGrammarQualityReasons { get; set; } = string.Empty;

    public bool MultipleChoiceGrammarQualityWarning { get; set; }

    /// <summary>
    /// These shares are doubles with no range check. Values outside 0 to 1 are stored as given, and
    /// the two are not required to add to any total.
    /// </summary>
    public double TechnicalAnalysisQuestionShare { get; set; }

    public double SentenceBasedPracticeQuestionShare { get; set; }

    public bool GrammarShapeWarning { get; set; }

    public bool GrammarShapeRepairCandidate { get; set; }

    public string SentenceFrameQualityReasons { get; set; } = string.Empty;

    public bool SentenceFrameQualityWarning { get; set; }

    public bool AddressStyleCheckedInstructionLinesOnly { get; set; }

    public string AddressStyleDetectedForms { get; set; } = string.Empty;

    public string AddressStyleWarningSuppressedReason { get; set; } = string.Empty;

    public int RequestedItemCountFromNumericInput { get; set; }

    /// <summary>
    /// Nullable like SecondaryItemCount, so null and 0 stay distinct. CountInputClamped below is
    /// not derived from any difference between these inputs and RequestedItemCount.
    /// </summary>
    public int? SecondaryItemCountFromNumericInput { get; set; }

    public bool CountInputClamped { get; set; }

    public string CountInputClampReason { get; set; } = string.Empty;

    public bool CauseEffectSourceContextIncluded { get; set; }

    public bool ThesisEvidenceSourceContextIncluded { get; set; }

    /// <summary>
    /// The guardrail strings from here through AiOutputQualityOptionalParts are single text values.
    /// Blocking and suppressed reason codes are not checked against each other, so the same code
    /// could appear in both.
    /// </summary>
    public bool AiOutputQualityGuardrailRan { get; set; }

    public string AiOutputQualityValidatorsRun { get; set; } = string.Empty;

    public string AiOutputQualitySeverity { get; set; } = string.Empty;

    public string AiOutputQualityReasonCodes { get; set; } = string.Empty;

    public string AiOutputQualityBlockingReasonCodes { get; set; } = string.Empty;

    public string AiOutputQualitySuppressedReasonCodes { get; set; } = string.Empty;

    public string AiOutputQualityMessages { get; set; } = string.Empty;

    public string AiOutputQualitySuppressedMessages { get; set; } = string.Empty;

    public string AiOutputQualityRequiredParts { get; set; } = string.Empty;

    public string AiOutputQualityOptionalParts { get; set; } = string.Empty;

    public bool MissingSolutionSuppressedBecauseSolutionsNotRequested { get; set; }

    public bool RepairAttemptedBecauseStudentPageOnlyInstruction { get; set; }

    public bool RepairPromptIncludedOutputOptions { get; set; }

    /// <summary>
    /// The original and repair solution settings are separate booleans, so a repair can record a
    /// different IncludeSolutions value than the original run.
    /// </summary>
    public bool RepairOriginalIncludeSolutions { get; set; }

    public bool RepairIncludeSolutions { get; set; }

    public bool RepairPreservedOutputOptions { get; set; }

    public string WrongLanguageGuardrailResult { get; set; } = string.Empty;

    public string WeakFalseCorrectionGuardrailResult { get; set; } = string.Empty;

    public int AiOutputQualityDetectedStudentItemCount { get; set; }

    public int AiOutputQualityDetectedSolutionItemCount { get; set; }

    public int AiOutputQualityDetectedBlankCount { get; set; }

    public string AiOutputQualityDetectedOptionCountIssues { get; set; } = string.Empty;

    public bool FocusRulesIncluded { get; set; }

    public bool AiOutputQualityRepairAttempted { get; set; }

    public bool AiOutputQualityRepairSucceeded { get; set; }

    public bool OutputIngestionUsed { get; set; }

    public bool OutputIngestionSuccess { get; set; }

    /// <summary>
    /// The original, extracted and repaired lengths are independent integers. The class does not
    /// require the extracted length to be at most the original length.
    /// </summary>
    public int OriginalOutputLength { get; set; }

    public int ExtractedJsonLength { get; set; }

    public int RepairedJsonLength { get; set; }

    public bool RawFallbackCreated { get; set; }

    public string OutputIngestionFailureKind { get; set; } = string.Empty;

    public string RepairActions { get; set; } = string.Empty;

    public string InitialParseError { get; set; } = string.Empty;

    public string FinalParseError { get; set; } = string.Empty;

    public bool RepairAttemptOutputIngestionSuccess { get; set; }

    /// <summary>
    /// These counters default to zero and are assigned, not incremented, by this class. A caller
    /// that wants running totals must read and add before setting.
    /// </summary>
    public int JsonRepairCount { get; set; }

    public int RawFallbackCount { get; set; }

    public int ParseFailureCount { get; set; }

    public bool OutputIngestionNoThrowBoundaryHit { get; set; }

    public bool IngestionNormalizationFailed { get; set; }

    public string ParsedType { get; set; } = string.Empty;

    public string ProviderTaskKind { get; set; } = string.Empty;

    public bool OutputIngestionOpenContainerDetected { get; set; }

    public string OutputIngestionExceptionCaughtType { get; set; } = string.Empty;

    public string OutputIngestionBalancedContainers { get; set; } = string.Empty;

    /// <summary>
    /// Detection and normalization flags are separate, so HtmlLikeMarkupNormalized can be true with
    /// HtmlLikeMarkupDetected false.
    /// </summary>
    public bool HtmlLikeMarkupDetected { get; set; }

    public bool HtmlLikeMarkupNormalized { get; set; }

    public bool SymbolMarkupNormalized { get; set; }

    public bool TableMarkupNormalized { get; set; }

    public bool MaterialDraftSchemaNormalizationFailed { get; set; }

    public string MaterialDraftSchemaNormalizationExceptionType { get; set; } = string.Empty;

    public string MaterialDraftSchemaNormalizationError { get; set; } = string.Empty;

    /// <summary>
    /// The normalization attempt, success and returned-original flags are independent. Attempted
    /// false with Succeeded true is not prevented, and the input and output lengths are not
    /// compared.
    /// </summary>
    public bool MaterialDraftSchemaNormalizationAttempted { get; set; }

    public bool MaterialDraftSchemaNormalizationSucceeded { get; set; }

    public bool MaterialDraftSchemaNormalizationReturnedOriginal { get; set; }

    public int MaterialDraftSchemaNormalizationInputLength { get; set; }

    public int MaterialDraftSchemaNormalizationOutputLength { get; set; }

    /// <summary>
    /// Each detected and repaired pair through InvalidTextAfterJsonValueUnrepairable is stored as
    /// separate booleans. A repaired flag does not imply the matching detected flag, and the
    /// repaired and unrepairable flags can both be true.
    /// </summary>
    public bool RawNewlineInJsonStringDetected { get; set; }

    public bool RawNewlineInJsonStringRepaired { get; set; }

    public bool NormalizeMaterialDraftSchemaReturnedOriginal { get; set; }

    public bool RawControlCharactersInsideJsonStringDetected { get; set; }

    public bool RawControlCharactersInsideJsonStringEscaped { get; set; }

    public bool TrailingTextAfterJsonDetected { get; set; }

    public bool TrailingTextAfterJsonTrimmed { get; set; }

    public bool InvalidTextAfterJsonValueDetected { get; set; }

    public bool InvalidTextAfterJsonValueRepaired { get; set; }

    public bool InvalidTextAfterJsonValueUnrepairable { get; set; }

    /// <summary>
    /// The firewall flag, exception type and stage are set independently. The type and stage start
    /// empty even when the flag is true, unless the caller fills them.
    /// </summary>
    public bool AiOutputCrashFirewallTriggered { get; set; }

    public string AiOutputCrashFirewallExceptionType { get; set; } = string.Empty;

    public string AiOutputCrashFirewallStage { get; set; } = string.Empty;

    public bool RawOutputPreserved { get; set; }

    public bool RequireFullSentenceAnswers { get; set; }

    public string FullSentenceAnswerReason { get; set; } = string.Empty;

    public string SolutionFullSentenceGuardrailResult { get; set; } = string.Empty;

    /// <summary>
    /// The structured lengths and counts through StructuredWarningsCount are stored, not measured.
    /// StructuredOutputParsed does not depend on them.
    /// </summary>
    public bool StructuredOutputParsed { get; set; }

    public bool StructuredJsonRepairAttempted { get; set; }

    public bool StructuredJsonRepairSucceeded { get; set; }

    public int StructuredStudentPageLength { get; set; }

    public int StructuredSolutionLength { get; set; }

    public int StructuredTeacherNotesLength { get; set; }

    public int StructuredDidacticRemarksLength { get; set; }

    public int StructuredVocabularyCount { get; set; }

    public int StructuredWarningsCount { get; set; }

    public bool RawJsonDisplayedAsMainContent { get; set; }

    public string FillInTheGapStructuredRenderWarnings { get; set; } = string.Empty;

    public bool DeterministicTextComprehensionSplitRepairApplied { get; set; }

    public bool FillInTheGapValidationRan { get; set; }

    /// <summary>
    /// The validation result and reasons are free text. FillInTheGapValidationRan is the flag to
    /// check, since empty strings are also the default.
    /// </summary>
    public string FillInTheGapValidationResult { get; set; } = string.Empty;

    public string FillInTheGapValidationReasons { get; set; } = string.Empty;

    public string FillInTheGapRepairResult { get; set; } = string.Empty;

    public string FillInTheGapRequestedTarget { get; set; } = string.Empty;

    public string FillInTheGapValidAnswerTypes { get; set; } = string.Empty;

    public string FillInTheGapInvalidAnswerTypes { get; set; } = string.Empty;

    public string FillInTheGapRequiredTargets { get; set; } = string.Empty;

    public string FillInTheGapForbiddenTargets { get; set; } = string.Empty;

    public string FillInTheGapFocusItemsUsed { get; set; } = string.Empty;

    public string FillInTheGapFocusItemsMissing { get; set; } = string.Empty;

    public string FillInTheGapHintMode { get; set; } = string.Empty;

    public string ResolvedTeacherFacingLanguage { get; set; } = string.Empty;

    public bool FillInTheGapStructuredDraftRequested { get; set; }

    public bool FillInTheGapStructuredDraftParsed { get; set; }

    /// <summary>
    /// The structured item, valid and invalid counts are not checked to add up. For example, 10
    /// items with 7 valid and 3 invalid balance, but the class also accepts 7 and 1.
    /// </summary>
    public int FillInTheGapStructuredItemCount { get; set; }

    public int FillInTheGapStructuredValidItemCount { get; set; }

    public int FillInTheGapStructuredInvalidItemCount { get; set; }

    public int FillInTheGapRenderedStudentItemCount { get; set; }

    public int FillInTheGapRenderedSolutionCount { get; set; }

    public bool FillInTheGapUsedDirectSchemaFallback { get; set; }

    public int FillInTheGapStudentItemCount { get; set; }

    public int FillInTheGapBlankCount { get; set; }

    public int FillInTheGapSolutionItemCount { get; set; }

    public bool FillInTheGapRepairAttempted { get; set; }

    public bool FillInTheGapNarrowGrammarTargetDetected { get; set; }

    public bool FillInTheGapRegularVerbTargetDetected { get; set; }

    public int FillInTheGapSourceContextItemCount { get; set; }

    public string FillInTheGapSourceContextRoleHints { get; set; } = string.Empty;

    /// <summary>
    /// The excluded counts through GapFillExcludedLanguageMismatchCount do not set
    /// GapFillContextPollutionFilterApplied. The skipped titles and reasons are separate strings,
    /// so pairing them relies on the order the caller wrote.
    /// </summary>
    public bool GapFillContextPollutionFilterApplied { get; set; }

    public int GapFillExcludedGeneratedMaterialCount { get; set; }

    public int GapFillExcludedPlaceholderCount { get; set; }

    public int GapFillExcludedLanguageMismatchCount { get; set; }

    public string GapFillIncludedContextTitles { get; set; } = string.Empty;

    public string GapFillSkippedContextTitles { get; set; } = string.Empty;

    public string GapFillSkippedContextReasons { get; set; } = string.Empty;

    /// <summary>
    /// The quality pass flags through FillInTheGapAiQualityPassFailed are independent. Ran false
    /// with Failed true is accepted, and the token estimates below default to zero.
    /// </summary>
    public bool FillInTheGapAiQualityPassEnabled { get; set; }

    public bool FillInTheGapAiQualityPassRan { get; set; }

    public bool FillInTheGapAiQualityPassNeedsRepair { get; set; }

    public bool FillInTheGapAiQualityPassChangedStudentPage { get; set; }

    public bool FillInTheGapAiQualityPassChangedSolution { get; set; }

    public bool FillInTheGapAiQualityPassFailed { get; set; }

    public string FillInTheGapAiQualityPassTargetLanguage { get; set; } = string.Empty;

    public string FillInTheGapAiQualityPassReason { get; set; } = string.Empty;

    public string FillInTheGapAiQualityPassValidationAfterRepair { get; set; } = string.Empty;

    public string FillInTheGapAiQualityPassWarnings { get; set; } = string.Empty;

    public int FillInTheGapAiQualityPassPromptTokenEstimate { get; set; }

    public int FillInTheGapAiQualityPassCompletionTokenEstimate { get; set; }

    public string FillInTheGapAiQualityPassPromptPreview { get; set; } = string.Empty;

    /// <summary>
    /// Not derived from the raw and displayed warning strings. The suppressed count is whatever the
    /// caller assigned, even if the two strings are identical.
    /// </summary>
    public int QualityPassWarningsSuppressedCount { get; set; }

    public string QualityPassRawWarnings { get; set; } = string.Empty;

    public string QualityPassDisplayedWarnings { get; set; } = string.Empty;

    public bool QualityPassPairwiseCheckRequired { get; set; }

    public bool QualityPassRepairOnlyMode { get; set; }

    public bool QualityPassStructuredItemPlanningRequired { get; set; }

    public bool QualityPassStructuredItemPlanningRan { get; set; }

    /// <summary>
    /// The planned and invalid planned counts are not compared. An invalid count above the planned
    /// count is stored as given.
    /// </summary>
    public int QualityPassPlannedItemCount { get; set; }

    public int QualityPassInvalidPlannedItemCount { get; set; }

    public string SelectedLearningObjective { get; set; } = string.Empty;

    public int SourceContextLength { get; set; }

    public bool OutputSchemaIncluded { get; set; }

    /// <summary>
    /// The prepass flag, turn count and mode through SpeakerPrepassDebugSummary are set
    /// independently. A turn count can be nonzero while SpeakerPrepassEnabled is false.
    /// </summary>
    public bool SpeakerPrepassEnabled { get; set; }

    public int SpeakerPrepassTurnCount { get; set; }

    public string SpeakerPrepassMode { get; set; } = string.Empty;

    public string SpeakerPrepassDetectedSpeakers { get; set; } = string.Empty;

    public bool SpeakerPrepassCanCreateWhoSaysWhat { get; set; }

    public string SpeakerPrepassWarning { get; set; } = string.Empty;

    public string SpeakerPrepassDebugSummary { get; set; } = string.Empty;

    public bool WhoSaysWhatDeterministicFallbackUsed { get; set; }

    public string WhoSaysWhatFallbackReason { get; set; } = string.Empty;

    public string WhoSaysWhatFallbackWarning { get; set; } = string.Empty;

    /// <summary>
    /// The candidate and item counts for the fallback are separate, and neither is required to
    /// match WhoSaysWhatRequestedItemCount.
    /// </summary>
    public int WhoSaysWhatFallbackCandidateCount { get; set; }

    public int WhoSaysWhatFallbackItemCount { get; set; }

    public string WhoSaysWhatFailureReasonsBeforeFallback { get; set; } = string.Empty;

    public string WhoSaysWhatFailureReasonsAfterFallback { get; set; } = string.Empty;

    public bool WhoSaysWhatValidationActive { get; set; }

    /// <summary>
    /// The detected format counts through WhoSaysWhatStatementMatchingItemCount are not summed into
    /// WhoSaysWhatStudentItemCount. WhoSaysWhatDetectedFormat is a separate string that the counts
    /// do not set.
    /// </summary>
    public int WhoSaysWhatStudentItemCount { get; set; }

    public int WhoSaysWhatDetectedQuoteItemCount { get; set; }

    public int WhoSaysWhatDetectedQuiDitItemCount { get; set; }

    public int WhoSaysWhatDetectedWhoSaysItemCount { get; set; }

    public int WhoSaysWhatDetectedStatementMatchingItemCount { get; set; }

    public string WhoSaysWhatDetectedFormat { get; set; } = string.Empty;

    public int WhoSaysWhatNumberedUtteranceCount { get; set; }

    public int WhoSaysWhatSolutionMappingCount { get; set; }

    /// <summary>
    /// The reason lists through WhoSaysWhatFinalFatalReasons are single strings. Removed,
    /// suppressed and final reasons can overlap, because the class does no set arithmetic on them.
    /// </summary>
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

    public int WhoSaysWhatRequestedItemCount { get; set; }

    public bool WhoSaysWhatSolutionsRequested { get; set; }

    public bool WhoSaysWhatPrepassCanBuild { get; set; }

    public bool WhoSaysWhatFallbackEligible { get; set; }

    /// <summary>
    /// The acceptance and bypass flags through WhoSaysWhatFinalAlphaAcceptanceApplied are
    /// independent booleans. Any combination, including accepted together with a final fatal reason
    /// text, is stored as given, and none feeds ResultStatus.
    /// </summary>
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
    /// From here through EvaluationObjectives, every string has no initializer and starts as null,
    /// and the booleans start false. Readers of these members must handle null in a way the
    /// empty-string members above do not need.
    /// </summary>
    public string Subject { get; set; }

    public string GradeLevel { get; set; }

    public string SchoolYear { get; set; }

    public string Term { get; set; }

    public string InstitutionType { get; set; }

    public string PerformanceLevel { get; set; }

    public string InstructionLanguage { get; set; }

    public string AddressingMode { get; set; }

    public string FormalityLevel { get; set; }

    public string ApproximateAgeRange { get; set; }

    public string ClassroomName { get; set; }

    public string SequenceName { get; set; }

    public string LessonName { get; set; }

    public string LearningObjective { get; set; }

    public string GenerationLevelDetectedLevel { get; set; }

    public string GenerationLevelDifficultyInterpretation { get; set; }

    public string GenerationLevelSubjectLanguage { get; set; }

    public string GenerationLevelStudentInstructionLanguage { get; set; }

    public string GenerationLevelTeacherNotesLanguage { get; set; }

    public bool GenerationLevelSameAsSubjectSoftened { get; set; }

    public bool GenerationLevelExplicitTargetLanguageOnlyOverride { get; set; }

    public bool GenerationLevelSourceContextPresent { get; set; }

    public bool GenerationLevelListeningComprehensionLike { get; set; }

    public string EvaluationObjectives { get; set; }

    /// <summary>
    /// Read by ResultStatus only when both truncation flags are false. True then gives "Success"
    /// whatever ErrorKind holds.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Consulted by ResultStatus only when Success is false and neither truncation flag is set.
    /// AiErrorKind.None then gives "Not completed", and any other value gives "Error: " followed by
    /// the value's name from string interpolation.
    /// </summary>
    public AiErrorKind ErrorKind { get; set; }

    /// <summary>
    /// No initializer, so null until set. ResultStatus never reads it, so the label carries the
    /// error kind but not this message.
    /// </summary>
    public string ErrorMessage { get; set; }

    public string ProviderDebugDetails { get; set; } = string.Empty;

    public string FinishReason { get; set; } = string.Empty;

    public string AiCancellationExceptionType { get; set; } = string.Empty;

    public string AiCancellationSource { get; set; } = string.Empty;

    /// <summary>
    /// Recomputed on every read, with no setter. Checks run in a fixed order: truncation first,
    /// then Success, then ErrorKind. For example, OutputTruncatedByMaxTokens true with Success true
    /// gives "Incomplete / Truncated". Success false with ErrorKind None gives "Not completed".
    /// Success false with both truncation flags false and a non-None ErrorKind gives "Error: " plus
    /// that kind.
    /// </summary>
    public string ResultStatus => OutputLimitReached || OutputTruncatedByMaxTokens
        ? "Incomplete / Truncated"
        : Success
            ? "Success"
            : ErrorKind == AiErrorKind.None
                ? "Not completed"
                : $"Error: {ErrorKind}";

    /// <summary>
    /// These identifiers start empty, unlike ClassroomName, SequenceName and LessonName above,
    /// which start null. An unset identifier and an unset name are therefore not equal values.
    /// </summary>
    public string ClassroomId { get; set; } = string.Empty;

    public string SequenceId { get; set; } = string.Empty;

    public string LessonId { get; set; } = string.Empty;

    public string GenerationContextSource { get; set; } = string.Empty;

    public string ContextEvidence { get; set; } = string.Empty;

    /// <summary>
    /// Free text kept apart from the output token fields near the top. Its presence does not mean
    /// EffectiveMaxOutputTokens differs from RequestedMaxOutputTokens.
    /// </summary>
    public string OutputBudgetClampReason { get; set; } = string.Empty;

    public string ProviderName { get; set; } = string.Empty;

    public string Endpoint { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    /// <summary>
    /// The requested, resolved and preferred tier strings are independent. ModelRoutingReason is
    /// not generated from them.
    /// </summary>
    public string RequestedModelTier { get; set; } = string.Empty;

    public string ResolvedModelTier { get; set; } = string.Empty;

    public string ModelRoutingReason { get; set; } = string.Empty;

    public string PreferredModelTier { get; set; } = string.Empty;

    public string PerformanceRoutingSuppressedReason { get; set; } = string.Empty;

    public string ContextEscalationReason { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the shared empty array. It is not kept in step with ContextItems below, so the
    /// two lists can differ in length.
    /// </summary>
    public IReadOnlyList<string> ContextItemNames { get; set; } = Array.Empty<string>();

    public IReadOnlyList<AiDebugContextItem> ContextItems { get; set; } = Array.Empty<AiDebugContextItem>();

    public IReadOnlyList<AiDebugWorksheetMaterialContextItem> WorksheetMaterialContextItems { get; set; } = Array.Empty<AiDebugWorksheetMaterialContextItem>();

    /// <summary>
    /// Like the other worksheet lists here, it starts as the shared empty array and is replaced
    /// only by assigning a new list.
    /// </summary>
    public IReadOnlyList<AiDebugWorksheetMaterialCandidateDecision> WorksheetMaterialCandidateDecisions { get; set; } = Array.Empty<AiDebugWorksheetMaterialCandidateDecision>();

    public IReadOnlyList<AiDebugWorksheetContextStateItem> WorksheetContextStateItems { get; set; } = Array.Empty<AiDebugWorksheetContextStateItem>();

    public IReadOnlyList<AiDebugWorksheetCandidateMaterialIntent> WorksheetCandidateMaterialIntents { get; set; } = Array.Empty<AiDebugWorksheetCandidateMaterialIntent>();

    public IReadOnlyList<AiDebugWorksheetActivityMatch> WorksheetSuggestedActivityMatches { get; set; } = Array.Empty<AiDebugWorksheetActivityMatch>();

    public IReadOnlyList<AiDebugWorksheetSectionPartialUsage> WorksheetPartialMaterialUsageSections { get; set; } = Array.Empty<AiDebugWorksheetSectionPartialUsage>();

    /// <summary>
    /// The initializer runs when the object is constructed, so this is the UTC creation time of the
    /// snapshot, not of the request it describes. The public setter lets callers overwrite it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Empty until set, and separate from ReviewPackagePreview and
    /// FillInTheGapAiQualityPassPromptPreview, which are filled independently.
    /// </summary>
    public string PromptPreview { get; set; } = string.Empty;

    public string PromptProfile { get; set; } = string.Empty;

    public string PromptProtocol { get; set; } = string.Empty;

    /// <summary>
    /// The safety level and decision are strings with no link to ContainsStudentData,
    /// EndpointIsLocal or the privacy flags at the top. Agreement between them depends on the
    /// caller.
    /// </summary>
    public string DataSafetyLevel { get; set; } = string.Empty;

    public string SafetyDecision { get; set; } = string.Empty;

    public string AiProcessingMode { get; set; } = string.Empty;

    public string GenerationLevelPolicySummary { get; set; } = string.Empty;
}
