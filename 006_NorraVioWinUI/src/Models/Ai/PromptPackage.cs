/*
 * Carries the three prompt texts, the output-token cap, attachments and a large set of diagnostic
 * fields about how a prompt was assembled, all as settable properties with no logic of their own.
 * Every string starts empty rather than null, the fragment lists start as empty arrays, and the
 * attachment list starts as a new empty list, so readers can skip null checks unless a caller
 * assigns null. No property is derived from another: counts, flags and texts hold whatever the
 * producer writes, so consistency between them, such as section token counts against the overall
 * estimate, is kept by the code that fills the package.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class PromptPackage
{
    public string SystemPrompt { get; set; } = string.Empty;

    public string DeveloperPrompt { get; set; } = string.Empty;

    public string UserPrompt { get; set; } = string.Empty;

    public string FullPromptPreview { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 4096 when the producer does not set it; it is a plain int, so zero or a negative
    /// value is stored as given.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 4096;

    public int EstimatedInputTokens { get; set; }

    public bool ContainsStudentData { get; set; }

    public bool ContainsExternalContext { get; set; }

    /// <summary>
    /// Each instance gets its own new list, so two packages share an attachment list only if a
    /// caller assigns the same list to both.
    /// </summary>
    public List<AiInputAttachment> Attachments { get; set; } = new();

    /// <summary>
    /// The integer section counts from here on default to zero, so a zero can mean either an empty
    /// section or a count that was never filled.
    /// </summary>
    public int SystemDeveloperTaskTokens { get; set; }

    public int ContextTokens { get; set; }

    public int SchemaRulesTokens { get; set; }

    public int TaskIdentityTokens { get; set; }

    public int ProficiencyContractTokens { get; set; }

    public int TeacherConstraintsTokens { get; set; }

    public int SkeletonRulesTokens { get; set; }

    public int OutputSchemaTokens { get; set; }

    public int DebugOnlyTokensNotSent { get; set; }

    /// <summary>
    /// These use read-only list types with an empty-array default, so callers replace the whole
    /// list rather than adding to it.
    /// </summary>
    public IReadOnlyList<string> PromptFragmentsIncluded { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> PromptFragmentsSkippedAsDuplicate { get; set; } = Array.Empty<string>();

    public IReadOnlyList<string> PromptFragmentsSkippedAsIrrelevant { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Unlike the fragment lists, these summaries are single strings, so any per-item structure
    /// lives in whatever formatting the producer chooses.
    /// </summary>
    public string SectionTokenEstimates { get; set; } = string.Empty;

    public string SourceSegmentsIncluded { get; set; } = string.Empty;

    public string SourceSegmentsExcluded { get; set; } = string.Empty;

    public int SourceContextTokens { get; set; }

    public int ExcludedContextItemsNotSent { get; set; }

    public bool RepairPromptLeanMode { get; set; }

    public int RepairPromptEstimatedTokens { get; set; }

    public string PromptBudgetWarning { get; set; } = string.Empty;

    public bool DedicatedSkeletonUsed { get; set; }

    public string DedicatedSkeletonId { get; set; } = string.Empty;

    public string DedicatedSkeletonRulesIncluded { get; set; } = string.Empty;

    public bool ThirdWaveSkeletonUsed { get; set; }

    public string ThirdWaveSkeletonId { get; set; } = string.Empty;

    public string ThirdWaveSkeletonBatch { get; set; } = string.Empty;

    public bool LegacyGenericPromptBypassed { get; set; }

    public string SourceRegistryMicroWizardId { get; set; } = string.Empty;

    public bool RegistryMicroWizardIntentReceived { get; set; }

    public string LiveWizardId { get; set; } = string.Empty;

    public string IntendedSkeletonId { get; set; } = string.Empty;

    public string SkeletonIntentSource { get; set; } = string.Empty;

    public bool ProficiencyProfileResolved { get; set; }

    public string ResolvedProficiencyProfileLabel { get; set; } = string.Empty;

    public string ProficiencyProfileResolutionInputs { get; set; } = string.Empty;

    public string DifferentiationAdjustmentApplied { get; set; } = string.Empty;

    public bool ClassroomProficiencyReferenceIncluded { get; set; }

    public string ClassroomProficiencyReferenceTitles { get; set; } = string.Empty;

    public string LanguageComplexityInstruction { get; set; } = string.Empty;

    public string SentenceComplexityInstruction { get; set; } = string.Empty;

    public string QuestionComplexityInstruction { get; set; } = string.Empty;

    public string AnswerComplexityInstruction { get; set; } = string.Empty;

    public string CognitiveDemandInstruction { get; set; } = string.Empty;

    public string TeacherConstraintsDetected { get; set; } = string.Empty;

    public bool ExplicitOutputLanguageRequested { get; set; }

    public string ExplicitOutputLanguage { get; set; } = string.Empty;

    public string OutputLanguageOverrideSource { get; set; } = string.Empty;

    public bool OutputLanguageOverrideApplied { get; set; }

    public string OutputLanguageOverrideAppliedToSkeleton { get; set; } = string.Empty;

    public string OutputLanguageOverrideSkeleton { get; set; } = string.Empty;

    public bool TaskIntentPriorityBlockIncluded { get; set; }

    public bool TeacherInstructionsOverrideLearningObjective { get; set; }

    public bool LearningObjectiveUsedAsBackground { get; set; }

    public bool TimelineSourceContextIncluded { get; set; }

    public int TimelineSourceContextItemCount { get; set; }

    public int TimelineSourceContextTokenEstimate { get; set; }

    public string SubjectLanguage { get; set; } = string.Empty;

    public string TimelineMode { get; set; } = string.Empty;

    public string TimelineModeReason { get; set; } = string.Empty;

    public string TimelineContextSelectionReason { get; set; } = string.Empty;

    public bool ThirdWaveSourceContextIncluded { get; set; }

    public int ThirdWaveSourceContextItemCount { get; set; }

    public string ThirdWaveSourceContextTitles { get; set; } = string.Empty;

    public int ThirdWaveSourceContextTokenEstimate { get; set; }

    public string ThirdWaveSourceContextSelectionReason { get; set; } = string.Empty;

    /// <summary>
    /// The original and included character counts allow a size comparison, but the truncated flag
    /// below is stored separately and is not computed from them.
    /// </summary>
    public int PrimarySourceContextOriginalCharCount { get; set; }

    public int PrimarySourceContextIncludedCharCount { get; set; }

    public bool PrimarySourceContextTruncated { get; set; }

    public string PrimarySourceContextTitle { get; set; } = string.Empty;

    public string PrimarySourceContextTruncationStrategy { get; set; } = string.Empty;

    public int SourceContextBudgetTokens { get; set; }

    public int SourceContextUsedTokens { get; set; }

    /// <summary>
    /// Configured, effective and reserved limits are independent ints; nothing in this class
    /// requires the effective limit to stay at or below the configured one.
    /// </summary>
    public int PromptConfiguredTokenLimit { get; set; }

    public int PromptEffectiveTokenLimit { get; set; }

    public int PromptReservedInstructionTokens { get; set; }

    public bool CauseEffectSourceContextIncluded { get; set; }

    public bool ThesisEvidenceSourceContextIncluded { get; set; }

    public string TeacherFacingLanguageResolved { get; set; } = string.Empty;

    public string TeacherFacingLanguageSource { get; set; } = string.Empty;

    public bool TeacherFacingLanguagePromptBlockIncluded { get; set; }

    /// <summary>
    /// Starts true while MaterialPromptProfileSelected starts false, so a package that sets neither
    /// reports the legacy path; the class does not keep the two flags mutually exclusive.
    /// </summary>
    public bool MaterialPromptLegacySelected { get; set; } = true;

    public bool MaterialPromptProfileSelected { get; set; }

    public string MaterialPromptProfileId { get; set; } = string.Empty;

    public string MaterialPromptProfileInputContractId { get; set; } = string.Empty;

    public string MaterialPromptProfileOutputContractId { get; set; } = string.Empty;

    public string MaterialPromptProfileParserContractId { get; set; } = string.Empty;

    public string MaterialPromptProfileValidationPolicyId { get; set; } = string.Empty;

    public string MaterialPromptProfileRepairPolicyId { get; set; } = string.Empty;

    public string MaterialPromptProfileRendererContractId { get; set; } = string.Empty;

    public string MaterialPromptProfileDiagnosticsContractId { get; set; } = string.Empty;

    /// <summary>
    /// Legacy and profile sizes sit in pairs, by characters and by approximate tokens, so the two
    /// prompt paths can be compared side by side.
    /// </summary>
    public int MaterialPromptLegacyCharCount { get; set; }

    public int MaterialPromptProfileCharCount { get; set; }

    public int MaterialPromptLegacyApproxTokenCount { get; set; }

    public int MaterialPromptProfileApproxTokenCount { get; set; }

    public string MaterialPromptProfileLargestSections { get; set; } = string.Empty;

    /// <summary>
    /// Nullable and null by default, so readers must check it before use.
    /// </summary>
    public FinalPromptPackingEvidence? FinalPackingEvidence { get; set; }
}
