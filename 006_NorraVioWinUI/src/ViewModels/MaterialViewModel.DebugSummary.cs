/*
 * Turns one AiDebugSnapshot into a multi-line plain-text report for diagnosing an AI
 * material-generation request. The single static method reads only its argument and writes into
 * one StringBuilder in a fixed order. That order runs from request identity and skeleton flags,
 * through requested parts, language, context, guardrail, ingestion and token-budget data, to
 * teaching context and per-item context rows. Some sections are written only when a gating flag,
 * count or identifier applies; others are always written. Flags appear as lowercase true/false or
 * yes/no tokens, and most entries use a Key=value; shape so the text can be searched by key.
 */
using System.Text;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the whole report as one string, and a null snapshot yields an empty string rather
    /// than an exception. Every line comes from StringBuilder.AppendLine, which ends each line with
    /// Environment.NewLine. A non-null snapshot therefore always produces text that ends in a
    /// newline and contains at least the always-written headers, such as "Structured material
    /// output:" and "Teaching context:". The method is static and touches no view-model fields, so
    /// its output depends on the snapshot alone.
    /// </summary>
    private static string FormatAiDebugSummaryText(AiDebugSnapshot snapshot)
    {
        // The 'is null' pattern ignores any overloaded equality operator on the snapshot type, so
        // the guard tests only the reference.
        if (snapshot is null)
        {
            return string.Empty;
        }

        // One builder collects the whole report, and nothing leaves the method until ToString at
        // the end. A section can be moved by moving its block without affecting how the other
        // sections are written.
        var sb = new StringBuilder();
        // These four identity lines are written unconditionally. A null property inside an
        // interpolated string renders as nothing, so a missing provider name gives 'Provider: '
        // instead of failing. They use the 'Label: value' shape, unlike the Key=value; entries
        // further down.
        sb.AppendLine($"Provider: {snapshot.ProviderName}");
        sb.AppendLine($"Endpoint: {snapshot.Endpoint}");
        sb.AppendLine($"Model: {snapshot.ModelName}");
        sb.AppendLine($"Task: {snapshot.TaskKind}");
        // Optional text fields are passed to AppendLineIfPresent together with a label chosen for
        // the report, here 'Wizard' and 'Material type', rather than the raw property name.
        AppendLineIfPresent(sb, "Wizard", snapshot.WizardId);
        AppendLineIfPresent(sb, "Material type", snapshot.MaterialType);
        // The count line is written only for positive values, so zero or a negative count leaves
        // no trace here. For example, RequestedItemCount 0 writes nothing, while 8 writes
        // 'Requested item count: 8'. The guardrail section further down prints the same count
        // without this filter.
        if (snapshot.RequestedItemCount > 0)
        {
            sb.AppendLine($"Requested item count: {snapshot.RequestedItemCount}");
        }

        // SecondaryItemCount is nullable, and the test is for null rather than for a positive
        // value. A count of 0 is still printed as 'Secondary item count: 0', and only an absent
        // value is skipped.
        if (snapshot.SecondaryItemCount is not null)
        {
            sb.AppendLine($"Secondary item count: {snapshot.SecondaryItemCount}");
        }

        // This header has no blank line before it, so it runs straight on from the identity lines.
        // Flags are spelled out through a ternary because bool.ToString would give 'True' or
        // 'False'. The lowercase tokens keep every flag in the same Key=true; form.
        sb.AppendLine("Dedicated output skeleton:");
        sb.AppendLine($"DedicatedSkeletonUsed={(snapshot.DedicatedSkeletonUsed ? "true" : "false")};");
        AppendLineIfPresent(sb, "DedicatedSkeletonId", snapshot.DedicatedSkeletonId);
        AppendLineIfPresent(sb, "DedicatedSkeletonRulesIncluded", snapshot.DedicatedSkeletonRulesIncluded);
        // The third-wave skeleton flag and its id are written here whatever the id is. Further
        // down, the same id decides whether the timeline entries are added, since only the value
        // 'timeline-v0' triggers them.
        sb.AppendLine($"ThirdWaveSkeletonUsed={(snapshot.ThirdWaveSkeletonUsed ? "true" : "false")};");
        AppendLineIfPresent(sb, "ThirdWaveSkeletonId", snapshot.ThirdWaveSkeletonId);
        AppendLineIfPresent(sb, "ThirdWaveSkeletonBatch", snapshot.ThirdWaveSkeletonBatch);
        sb.AppendLine($"LegacyGenericPromptBypassed={(snapshot.LegacyGenericPromptBypassed ? "true" : "false")};");
        sb.AppendLine($"RegistryMicroWizardIntentReceived={(snapshot.RegistryMicroWizardIntentReceived ? "true" : "false")};");
        AppendLineIfPresent(sb, "SourceRegistryMicroWizardId", snapshot.SourceRegistryMicroWizardId);
        AppendLineIfPresent(sb, "IntendedSkeletonId", snapshot.IntendedSkeletonId);
        AppendLineIfPresent(sb, "LiveWizardId", snapshot.LiveWizardId);
        AppendLineIfPresent(sb, "SkeletonIntentSource", snapshot.SkeletonIntentSource);
        // The final language contract is a preformatted text block, not a key/value pair. It is
        // written only when it has non-whitespace content. Trim removes leading and trailing
        // whitespace so the block cannot add blank lines at its edges, while any line breaks
        // inside it are kept as they are.
        if (!string.IsNullOrWhiteSpace(snapshot.FinalResolvedLanguageContract))
        {
            sb.AppendLine(snapshot.FinalResolvedLanguageContract.Trim());
        }

        // Everything from here through the material summary entries depends on this one flag. When
        // it is false, none of the language, grammar, differentiation, supporting-context or
        // material-summary entries in this block appear anywhere in the report.
        if (snapshot.SectionedPlainTextOutputUsed)
        {
            sb.AppendLine("Sectioned plain-text output:");
            // Inside this block the flag is already true, so this line always reads
            // 'SectionedPlainTextOutputUsed=true;' and the key is always present whenever the
            // section is.
            sb.AppendLine($"SectionedPlainTextOutputUsed={(snapshot.SectionedPlainTextOutputUsed ? "true" : "false")};");
            AppendLineIfPresent(sb, "SectionedPlainTextWizardId", snapshot.SectionedPlainTextWizardId);
            sb.AppendLine($"SectionedPlainTextParseSucceeded={(snapshot.SectionedPlainTextParseSucceeded ? "true" : "false")};");
            AppendLineIfPresent(sb, "SectionedPlainTextDetectedSections", snapshot.SectionedPlainTextDetectedSections);
            // The student page length and the detected question and option counts are written as
            // plain integers with no filter, so a value of 0 is printed as 0 rather than omitted.
            sb.AppendLine($"SectionedPlainTextStudentPageLength={snapshot.SectionedPlainTextStudentPageLength};");
            sb.AppendLine($"SectionedPlainTextQuestionCountDetected={snapshot.SectionedPlainTextQuestionCountDetected};");
            sb.AppendLine($"SectionedPlainTextOptionCountDetected={snapshot.SectionedPlainTextOptionCountDetected};");
            sb.AppendLine($"SectionedPlainTextRepairAttempted={(snapshot.SectionedPlainTextRepairAttempted ? "true" : "false")};");
            sb.AppendLine($"SectionedPlainTextSourceIncluded={(snapshot.SectionedPlainTextSourceIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "SectionedPlainTextSourceKind", snapshot.SectionedPlainTextSourceKind);
            AppendLineIfPresent(sb, "SectionedPlainTextSourceTitle", snapshot.SectionedPlainTextSourceTitle);
            // The source character count and the truncated flag are written side by side but
            // independently; the method never derives one from the other, so both show exactly
            // what the snapshot holds.
            sb.AppendLine($"SectionedPlainTextSourceChars={snapshot.SectionedPlainTextSourceChars};");
            sb.AppendLine($"SectionedPlainTextSourceTruncated={(snapshot.SectionedPlainTextSourceTruncated ? "true" : "false")};");
            sb.AppendLine($"PrimarySourceIncluded={(snapshot.PrimarySourceIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "PrimarySourceTitle", snapshot.PrimarySourceTitle);
            sb.AppendLine($"PrimarySourceChars={snapshot.PrimarySourceChars};");
            AppendLineIfPresent(sb, "PrimarySourceSelectionReason", snapshot.PrimarySourceSelectionReason);
            AppendLineIfPresent(sb, "PrimarySourceOmittedReason", snapshot.PrimarySourceOmittedReason);
            sb.AppendLine($"LanguageSubjectProfileResolved={(snapshot.LanguageSubjectProfileResolved ? "true" : "false")};");
            AppendLineIfPresent(sb, "LanguageEducationMode", snapshot.LanguageEducationMode);
            AppendLineIfPresent(sb, "LanguageEducationModeSource", snapshot.LanguageEducationModeSource);
            AppendLineIfPresent(sb, "LanguageEducationModeResolved", snapshot.LanguageEducationModeResolved);
            AppendLineIfPresent(sb, "TargetLanguage", snapshot.TargetLanguage);
            AppendLineIfPresent(sb, "StudentInstructionLanguage", snapshot.StudentInstructionLanguage);
            AppendLineIfPresent(sb, "StudentExerciseLanguage", snapshot.StudentExerciseLanguage);
            AppendLineIfPresent(sb, "StudentGrammarMetaLanguage", snapshot.StudentGrammarMetaLanguage);
            AppendLineIfPresent(sb, "SolutionLanguage", snapshot.SolutionLanguage);
            sb.AppendLine($"NeedsDetailedLanguageContract={(snapshot.NeedsDetailedLanguageContract ? "true" : "false")};");
            sb.AppendLine($"DetailedLanguageContractRendered={(snapshot.DetailedLanguageContractRendered ? "true" : "false")};");
            // The two reason texts go through AppendLineIfPresent, while the flags before them are
            // always written. A flag can therefore appear without a matching reason line next to
            // it.
            AppendLineIfPresent(sb, "LanguageContractReason", snapshot.LanguageContractReason);
            AppendLineIfPresent(sb, "LanguageRoleResolutionReason", snapshot.LanguageRoleResolutionReason);
            AppendLineIfPresent(sb, "MultipleChoiceTestIntent", snapshot.MultipleChoiceTestIntent);
            AppendLineIfPresent(sb, "MultipleChoiceTestIntentReason", snapshot.MultipleChoiceTestIntentReason);
            sb.AppendLine($"TeacherInstructionPriorityApplied={(snapshot.TeacherInstructionPriorityApplied ? "true" : "false")};");
            AppendLineIfPresent(sb, "TeacherInstructionSpecificity", snapshot.TeacherInstructionSpecificity);
            AppendLineIfPresent(sb, "SpecializedIntentSource", snapshot.SpecializedIntentSource);
            sb.AppendLine($"GrammarIntentIncluded={(snapshot.GrammarIntentIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "GrammarIntentSuppressedReason", snapshot.GrammarIntentSuppressedReason);
            AppendLineIfPresent(sb, "GrammarMultipleChoiceShape", snapshot.GrammarMultipleChoiceShape);
            AppendLineIfPresent(sb, "GrammarShapeSource", snapshot.GrammarShapeSource);
            AppendLineIfPresent(sb, "GrammarShapePromptFragment", snapshot.GrammarShapePromptFragment);
            sb.AppendLine($"GrammarShapeConflictingFragmentsSuppressed={(snapshot.GrammarShapeConflictingFragmentsSuppressed ? "true" : "false")};");
            AppendLineIfPresent(sb, "SuppressedGrammarShapeFragments", snapshot.SuppressedGrammarShapeFragments);
            // The two share values use the custom format 0.##, which gives up to two decimals and
            // drops trailing zeros: 0.3333 prints as 0.33, 0.5 as 0.5 and 1.0 as 1. Interpolation
            // formats with the current culture, so on a culture with a decimal comma 0.33 appears
            // as 0,33. Anything that parses this report must allow for that.
            sb.AppendLine($"TechnicalAnalysisQuestionShare={snapshot.TechnicalAnalysisQuestionShare:0.##};");
            sb.AppendLine($"SentenceBasedPracticeQuestionShare={snapshot.SentenceBasedPracticeQuestionShare:0.##};");
            sb.AppendLine($"GrammarShapeWarning={(snapshot.GrammarShapeWarning ? "true" : "false")};");
            sb.AppendLine($"GrammarShapeRepairCandidate={(snapshot.GrammarShapeRepairCandidate ? "true" : "false")};");
            sb.AppendLine($"SectionedPlainTextOutputIncomplete={(snapshot.SectionedPlainTextOutputIncomplete ? "true" : "false")};");
            AppendLineIfPresent(sb, "IncompleteOutputReason", snapshot.IncompleteOutputReason);
            sb.AppendLine($"RepairAttemptedForIncompleteOutput={(snapshot.RepairAttemptedForIncompleteOutput ? "true" : "false")};");
            sb.AppendLine($"BeginnerLanguageLearnerDetected={(snapshot.BeginnerLanguageLearnerDetected ? "true" : "false")};");
            sb.AppendLine($"LearnerStagePromptIncluded={(snapshot.LearnerStagePromptIncluded ? "true" : "false")};");
            sb.AppendLine($"GrammarObjectiveDetected={(snapshot.GrammarObjectiveDetected ? "true" : "false")};");
            AppendLineIfPresent(sb, "GrammarObjectiveLabel", snapshot.GrammarObjectiveLabel);
            sb.AppendLine($"GrammarObjectivePromptRuleIncluded={(snapshot.GrammarObjectivePromptRuleIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "ResolvedStudentInstructionLanguage", snapshot.ResolvedStudentInstructionLanguage);
            AppendLineIfPresent(sb, "ResolvedStudentExerciseLanguage", snapshot.ResolvedStudentExerciseLanguage);
            AppendLineIfPresent(sb, "ResolvedTeacherFacingLanguage", snapshot.ResolvedTeacherFacingLanguage);
            AppendLineIfPresent(sb, "ResolvedSolutionLanguage", snapshot.ResolvedSolutionLanguage);
            sb.AppendLine($"LanguageContractRoleBased={(snapshot.LanguageContractRoleBased ? "true" : "false")};");
            sb.AppendLine($"PromptSlimmingV04Applied={(snapshot.PromptSlimmingV04Applied ? "true" : "false")};");
            sb.AppendLine($"DifferentiationBlockIncluded={(snapshot.DifferentiationBlockIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "DifferentiationBlockReason", snapshot.DifferentiationBlockReason);
            sb.AppendLine($"DifferentiationInternalLabelsSuppressed={(snapshot.DifferentiationInternalLabelsSuppressed ? "true" : "false")};");
            sb.AppendLine($"LearningYearIncluded={(snapshot.LearningYearIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "LearningYearOmittedReason", snapshot.LearningYearOmittedReason);
            sb.AppendLine($"MetadataOnlyRuleIncluded={(snapshot.MetadataOnlyRuleIncluded ? "true" : "false")};");
            sb.AppendLine($"PrivateInfoRuleIncluded={(snapshot.PrivateInfoRuleIncluded ? "true" : "false")};");
            sb.AppendLine($"SolutionLanguageDefaultedToStudentExerciseLanguage={(snapshot.SolutionLanguageDefaultedToStudentExerciseLanguage ? "true" : "false")};");
            AppendLineIfPresent(sb, "SolutionLanguageOverrideReason", snapshot.SolutionLanguageOverrideReason);
            sb.AppendLine($"StudentPageSourceReprintAllowed={(snapshot.StudentPageSourceReprintAllowed ? "true" : "false")};");
            AppendLineIfPresent(sb, "StudentPageSourceReprintReason", snapshot.StudentPageSourceReprintReason);
            // QualityCheckSectionCount and the supporting-context counters below are plain numbers
            // written even when zero. A zero here is the stored value, not a dropped line.
            sb.AppendLine($"QualityCheckSectionCount={snapshot.QualityCheckSectionCount};");
            sb.AppendLine($"RepeatedRuleSuppressionApplied={(snapshot.RepeatedRuleSuppressionApplied ? "true" : "false")};");
            sb.AppendLine($"SupportingContextSummariesIncluded={snapshot.SupportingContextSummariesIncluded};");
            sb.AppendLine($"SupportingContextMaterialsOmittedNoSummary={snapshot.SupportingContextMaterialsOmittedNoSummary};");
            sb.AppendLine($"SupportingContextMaterialsOmittedDuplicate={snapshot.SupportingContextMaterialsOmittedDuplicate};");
            sb.AppendLine($"SupportingContextMaterialsOmittedBudget={snapshot.SupportingContextMaterialsOmittedBudget};");
            sb.AppendLine($"SupportingContextRawGeneratedMaterialExcerptSuppressed={(snapshot.SupportingContextRawGeneratedMaterialExcerptSuppressed ? "true" : "false")};");
            sb.AppendLine($"SupportingContextSummaryChars={snapshot.SupportingContextSummaryChars};");
            // Material summary details are part of the sectioned plain-text block. A snapshot that
            // records a summary but has the sectioned flag false shows none of these entries.
            sb.AppendLine($"MaterialSummaryCreated={(snapshot.MaterialSummaryCreated ? "true" : "false")};");
            AppendLineIfPresent(sb, "MaterialSummaryVersion", snapshot.MaterialSummaryVersion);
            sb.AppendLine($"MaterialSummaryLength={snapshot.MaterialSummaryLength};");
            AppendLineIfPresent(sb, "MaterialSummarySource", snapshot.MaterialSummarySource);
            sb.AppendLine($"MaterialSummaryStoredInMetadata={(snapshot.MaterialSummaryStoredInMetadata ? "true" : "false")};");
            AppendLineIfPresent(sb, "MaterialSummaryFailureReason", snapshot.MaterialSummaryFailureReason);
        }

        // The review-guided revision section starts with a blank line and is written only when its
        // flag is true. As with the sectioned flag, the flag line inside therefore always reads
        // 'ReviewGuidedRevision=true;'.
        if (snapshot.ReviewGuidedRevision)
        {
            sb.AppendLine();
            sb.AppendLine("Review-guided revision:");
            sb.AppendLine($"ReviewGuidedRevision={(snapshot.ReviewGuidedRevision ? "true" : "false")};");
            AppendLineIfPresent(sb, "ReviewGuidedRevisionSourceMaterialId", snapshot.ReviewGuidedRevisionSourceMaterialId);
            sb.AppendLine($"ReviewGuidedRevisionOriginalMaterialIncluded={(snapshot.ReviewGuidedRevisionOriginalMaterialIncluded ? "true" : "false")};");
            sb.AppendLine($"ReviewGuidedRevisionInstructionsIncluded={(snapshot.ReviewGuidedRevisionInstructionsIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "ReviewGuidedRevisionContextMode", snapshot.ReviewGuidedRevisionContextMode);
            // Both source-context counts print as raw integers, so a revision with no recovered or
            // metadata-only sources shows 0 for each instead of skipping the lines.
            sb.AppendLine($"ReviewGuidedRevisionRecoveredSourceContextCount={snapshot.ReviewGuidedRevisionRecoveredSourceContextCount};");
            sb.AppendLine($"ReviewGuidedRevisionMetadataOnlySourceCount={snapshot.ReviewGuidedRevisionMetadataOnlySourceCount};");
            AppendLineIfPresent(sb, "ReviewGuidedRevisionSourceContextTitles", snapshot.ReviewGuidedRevisionSourceContextTitles);
        }

        // Requested output parts are always written, with no blank line before the header. These
        // entries interpolate the values directly in 'Label: value' form, so each is rendered with
        // its own ToString. A bool would appear as 'True' or 'False', not as the lowercase tokens
        // used elsewhere.
        sb.AppendLine("Requested output parts:");
        sb.AppendLine($"ProduceDidacticRemarks: {snapshot.ProduceDidacticRemarks}");
        sb.AppendLine($"DidacticRemarksRequested: {snapshot.DidacticRemarksRequested}");
        sb.AppendLine($"FocusRequested: {snapshot.FocusRequested}");
        sb.AppendLine($"IncludeStudentPage: {snapshot.IncludeStudentPage}");
        sb.AppendLine($"IncludeFocus: {snapshot.IncludeFocus}");
        sb.AppendLine($"FocusVisibleToStudents: {snapshot.FocusVisibleToStudents}");
        AppendLineIfPresent(sb, "FocusVisibilityPolicy", snapshot.FocusVisibilityPolicy);
        sb.AppendLine($"IncludeSolutions: {snapshot.IncludeSolutions}");
        sb.AppendLine($"IncludeTeacherNotes: {snapshot.IncludeTeacherNotes}");
        sb.AppendLine($"IncludeDidacticRemarks: {snapshot.IncludeDidacticRemarks}");
        sb.AppendLine($"PromptSlimmedForNoDidacticRemarks: {snapshot.PromptSlimmedForNoDidacticRemarks}");
        AppendLineIfPresent(sb, "CompletionTokenSavingsMode", snapshot.CompletionTokenSavingsMode);
        AppendLineIfPresent(sb, "RequiredOutputParts", snapshot.RequiredOutputParts);
        // The language policy block appears when any one of three things holds: a language
        // contract was included, a proficiency profile was resolved, or the resolved target
        // language has non-whitespace text. For example, a snapshot with both flags false but
        // ResolvedTargetLanguage set still gets the whole block, including the two lines that read
        // false.
        if (snapshot.LanguageContractIncluded || snapshot.ProficiencyProfileResolved || !string.IsNullOrWhiteSpace(snapshot.ResolvedTargetLanguage))
        {
            sb.AppendLine();
            sb.AppendLine("Language policy diagnostics:");
            // The same four resolved-language entries are written again in the comprehension
            // section. For comprehension wizards that also meet the condition above, they appear
            // twice, once under each header.
            AppendLineIfPresent(sb, "ResolvedTargetLanguage", snapshot.ResolvedTargetLanguage);
            AppendLineIfPresent(sb, "ResolvedStudentTaskLanguage", snapshot.ResolvedStudentTaskLanguage);
            AppendLineIfPresent(sb, "ResolvedInstructionLanguage", snapshot.ResolvedInstructionLanguage);
            AppendLineIfPresent(sb, "ResolvedTeacherLanguage", snapshot.ResolvedTeacherLanguage);
            sb.AppendLine($"LanguageContractIncluded={(snapshot.LanguageContractIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "LanguageContractOverrideReason", snapshot.LanguageContractOverrideReason);
            AppendLineIfPresent(sb, "TeacherFacingLanguageResolved", snapshot.TeacherFacingLanguageResolved);
            AppendLineIfPresent(sb, "TeacherFacingLanguageSource", snapshot.TeacherFacingLanguageSource);
            sb.AppendLine($"TeacherFacingLanguagePromptBlockIncluded={(snapshot.TeacherFacingLanguagePromptBlockIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "ReflexiveVerbRestrictionSource", snapshot.ReflexiveVerbRestrictionSource);
            AppendLineIfPresent(sb, "ResolvedDifferentiationProfile", snapshot.ResolvedDifferentiationProfile);
            sb.AppendLine($"DifferentiationRulesIncluded={(snapshot.DifferentiationRulesIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "DifferentiationEffectSummary", snapshot.DifferentiationEffectSummary);
            sb.AppendLine($"ProficiencyProfileResolved={(snapshot.ProficiencyProfileResolved ? "true" : "false")};");
            AppendLineIfPresent(sb, "ResolvedProficiencyProfileLabel", snapshot.ResolvedProficiencyProfileLabel);
            AppendLineIfPresent(sb, "ProficiencyProfileResolutionInputs", snapshot.ProficiencyProfileResolutionInputs);
            AppendLineIfPresent(sb, "DifferentiationAdjustmentApplied", snapshot.DifferentiationAdjustmentApplied);
            sb.AppendLine($"ClassroomProficiencyReferenceIncluded={(snapshot.ClassroomProficiencyReferenceIncluded ? "true" : "false")};");
            AppendLineIfPresent(sb, "ClassroomProficiencyReferenceTitles", snapshot.ClassroomProficiencyReferenceTitles);
            AppendLineIfPresent(sb, "LanguageComplexityInstruction", snapshot.LanguageComplexityInstruction);
            AppendLineIfPresent(sb, "SentenceComplexityInstruction", snapshot.SentenceComplexityInstruction);
            AppendLineIfPresent(sb, "QuestionComplexityInstruction", snapshot.QuestionComplexityInstruction);
            AppendLineIfPresent(sb, "AnswerComplexityInstruction", snapshot.AnswerComplexityInstruction);
            AppendLineIfPresent(sb, "CognitiveDemandInstruction", snapshot.CognitiveDemandInstruction);
            AppendLineIfPresent(sb, "TeacherConstraintsDetected", snapshot.TeacherConstraintsDetected);
            // The explicit output language flag is always written in this block, but the language
            // value and the override source and skeleton entries go through AppendLineIfPresent.
            // The flag and its details are therefore written under different rules.
            sb.AppendLine($"ExplicitOutputLanguageRequested={(snapshot.ExplicitOutputLanguageRequested ? "true" : "false")};");
            AppendLineIfPresent(sb, "ExplicitOutputLanguage", snapshot.ExplicitOutputLanguage);
            sb.AppendLine($"OutputLanguageOverrideApplied={(snapshot.OutputLanguageOverrideApplied ? "true" : "false")};");
            AppendLineIfPresent(sb, "OutputLanguageOverrideSource", snapshot.OutputLanguageOverrideSource);
            AppendLineIfPresent(sb, "OutputLanguageOverrideAppliedToSkeleton", snapshot.OutputLanguageOverrideAppliedToSkeleton);
            AppendLineIfPresent(sb, "OutputLanguageOverrideSkeleton", snapshot.OutputLanguageOverrideSkeleton);
            AppendLineIfPresent(sb, "SubjectLanguage", snapshot.SubjectLanguage);
            sb.AppendLine($"TaskIntentPriorityBlockIncluded={(snapshot.TaskIntentPriorityBlockIncluded ? "true" : "false")};");
            sb.AppendLine($"TeacherInstructionsOverrideLearningObjective={(snapshot.TeacherInstructionsOverrideLearningObjective ? "true" : "false")};");
            sb.AppendLine($"LearningObjectiveUsedAsBackground={(snapshot.LearningObjectiveUsedAsBackground ? "true" : "false")};");
        }

        // The context state section is always written after a blank line.
        // ContextStateMutationAllowed is interpolated directly, so it shows in the value's own
        // ToString form rather than in the lowercase tokens used for other flags.
        sb.AppendLine();
        sb.AppendLine("Context state diagnostics:");
        sb.AppendLine($"ContextStateMutationAllowed={snapshot.ContextStateMutationAllowed};");
        sb.AppendLine($"ContextStateMutationCount={snapshot.ContextStateMutationCount};");
        AppendLineIfPresent(sb, "ContextStateMutationWarning", snapshot.ContextStateMutationWarning);
        AppendLineIfPresent(sb, "ContextTaskIntent", snapshot.ContextTaskIntent);
        // The included and excluded prompt context counts are printed unconditionally. A request
        // with no context still shows both as 0.
        sb.AppendLine($"PromptContextItemsIncluded={snapshot.PromptContextItemsIncluded};");
        sb.AppendLine($"PromptContextItemsExcluded={snapshot.PromptContextItemsExcluded};");
        // The before and after summaries are written under the shorter labels ContextStateBefore
        // and ContextStateAfter, not under their property names, so a search for the property name
        // will not find them.
        AppendLineIfPresent(sb, "ContextStateBefore", snapshot.ContextStateBeforeSummary);
        AppendLineIfPresent(sb, "ContextStateAfter", snapshot.ContextStateAfterSummary);

        // Timeline entries are added only for the third-wave skeleton id 'timeline-v0', compared
        // ignoring case, so 'Timeline-V0' also matches. Static string.Equals returns false when
        // only one side is null, so a null id skips the block. There is no header or blank line
        // here, so these lines run on from the context state entries.
        if (string.Equals(snapshot.ThirdWaveSkeletonId, "timeline-v0", StringComparison.OrdinalIgnoreCase))
        {
            AppendLineIfPresent(sb, "TimelineMode", snapshot.TimelineMode);
            AppendLineIfPresent(sb, "TimelineModeReason", snapshot.TimelineModeReason);
            sb.AppendLine($"TimelineSourceContextIncluded={(snapshot.TimelineSourceContextIncluded ? "true" : "false")};");
            sb.AppendLine($"TimelineSourceContextItemCount={snapshot.TimelineSourceContextItemCount};");
            sb.AppendLine($"TimelineSourceContextTokenEstimate={snapshot.TimelineSourceContextTokenEstimate};");
            AppendLineIfPresent(sb, "TimelineContextSelectionReason", snapshot.TimelineContextSelectionReason);
        }

        // The third-wave source context block is written when any one of three things holds: a
        // positive item count, the included flag, or a non-whitespace selection reason. A snapshot
        // with count 0 and the flag false but a reason set still gets every line, including the
        // token budget and limit numbers.
        if (snapshot.ThirdWaveSourceContextItemCount > 0
            || snapshot.ThirdWaveSourceContextIncluded
            || !string.IsNullOrWhiteSpace(snapshot.ThirdWaveSourceContextSelectionReason))
        {
            sb.AppendLine($"ThirdWaveSourceContextIncluded={(snapshot.ThirdWaveSourceContextIncluded ? "true" : "false")};");
            sb.AppendLine($"ThirdWaveSourceContextItemCount={snapshot.ThirdWaveSourceContextItemCount};");
            AppendLineIfPresent(sb, "ThirdWaveSourceContextTitles", snapshot.ThirdWaveSourceContextTitles);
            sb.AppendLine($"ThirdWaveSourceContextTokenEstimate={snapshot.ThirdWaveSourceContextTokenEstimate};");
            AppendLineIfPresent(sb, "ThirdWaveSourceContextSelectionReason", snapshot.ThirdWaveSourceContextSelectionReason);
            AppendLineIfPresent(sb, "PrimarySourceContextTitle", snapshot.PrimarySourceContextTitle);
            // The original and included character counts are printed next to the truncated flag,
            // but the method does not compare them. All three values come straight from the
            // snapshot.
            sb.AppendLine($"PrimarySourceContextOriginalCharCount={snapshot.PrimarySourceContextOriginalCharCount};");
            sb.AppendLine($"PrimarySourceContextIncludedCharCount={snapshot.PrimarySourceContextIncludedCharCount};");
            sb.AppendLine($"PrimarySourceContextTruncated={(snapshot.PrimarySourceContextTruncated ? "true" : "false")};");
            AppendLineIfPresent(sb, "PrimarySourceContextTruncationStrategy", snapshot.PrimarySourceContextTruncationStrategy);
            // Budget, used tokens and the configured, effective and reserved prompt limits are
            // printed as raw numbers, with no clamping or arithmetic done here.
            sb.AppendLine($"SourceContextBudgetTokens={snapshot.SourceContextBudgetTokens};");
            sb.AppendLine($"SourceContextUsedTokens={snapshot.SourceContextUsedTokens};");
            sb.AppendLine($"PromptConfiguredTokenLimit={snapshot.PromptConfiguredTokenLimit};");
            sb.AppendLine($"PromptEffectiveTokenLimit={snapshot.PromptEffectiveTokenLimit};");
            sb.AppendLine($"PromptReservedInstructionTokens={snapshot.PromptReservedInstructionTokens};");
            sb.AppendLine($"CauseEffectSourceContextIncluded={(snapshot.CauseEffectSourceContextIncluded ? "true" : "false")};");
            sb.AppendLine($"ThesisEvidenceSourceContextIncluded={(snapshot.ThesisEvidenceSourceContextIncluded ? "true" : "false")};");
        }

        // These two repair-context flags are written when a quality repair was attempted or either
        // flag itself is set. If only AiOutputQualityRepairAttempted is true, both lines still
        // appear, each reading false.
        if (snapshot.AiOutputQualityRepairAttempted || snapshot.RepairUsedOriginalContext || snapshot.RepairExpandedContext)
        {
            sb.AppendLine($"RepairUsedOriginalContext={(snapshot.RepairUsedOriginalContext ? "true" : "false")};");
            sb.AppendLine($"RepairExpandedContext={(snapshot.RepairExpandedContext ? "true" : "false")};");
        }

        // The hints section needs a positive requested or detected level count, or the suppressed
        // flag. For example, requested 3 and detected 0 still writes both counts, with 0 shown for
        // the detected side.
        if (snapshot.GraduatedHintsRequestedLevelCount > 0 ||
            snapshot.GraduatedHintsDetectedLevelCount > 0 ||
            snapshot.GraduatedHintsLevelCountWarningSuppressed)
        {
            sb.AppendLine();
            sb.AppendLine("Graduated Hints diagnostics:");
            sb.AppendLine($"GraduatedHintsRequestedLevelCount={snapshot.GraduatedHintsRequestedLevelCount};");
            sb.AppendLine($"GraduatedHintsDetectedLevelCount={snapshot.GraduatedHintsDetectedLevelCount};");
            AppendLineIfPresent(sb, "GraduatedHintsCountPatternsMatched", snapshot.GraduatedHintsCountPatternsMatched);
            sb.AppendLine($"GraduatedHintsLevelCountWarningSuppressed={(snapshot.GraduatedHintsLevelCountWarningSuppressed ? "true" : "false")};");
        }

        // The comprehension section matches either of two wizard ids or either of two material
        // type names, each compared ignoring case. One match is enough, and a null value simply
        // fails its comparison.
        if (string.Equals(snapshot.WizardId, "text-comprehension", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.WizardId, "listening-comprehension", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.MaterialType, "Text Comprehension", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(snapshot.MaterialType, "Listening Comprehension", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine();
            sb.AppendLine("Comprehension source context:");
            AppendLineIfPresent(sb, "Requested task type", snapshot.TextComprehensionRequestedTaskType);
            AppendLineIfPresent(sb, "RequestedTaskTypeRaw", snapshot.TextComprehensionRequestedTaskTypeRaw);
            AppendLineIfPresent(sb, "ResolvedTextComprehensionTaskType", snapshot.TextComprehensionResolvedTaskType);
            AppendLineIfPresent(sb, "TaskTypeResolutionReason", snapshot.TextComprehensionTaskTypeResolutionReason);
            // In this section the rule-inclusion entries use 'Key: yes/no', while the speaker and
            // who-says-what entries use 'Key=true/false;'. A text search must try both forms.
            sb.AppendLine($"TrueFalseRulesIncluded: {(snapshot.TextComprehensionTrueFalseRulesIncluded ? "yes" : "no")}");
            sb.AppendLine($"QuestionsToTextRulesIncluded: {(snapshot.TextComprehensionQuestionsToTextRulesIncluded ? "yes" : "no")}");
            AppendLineIfPresent(sb, "RequestedListeningTaskTypeRaw", snapshot.RequestedListeningTaskTypeRaw);
            AppendLineIfPresent(sb, "ResolvedListeningTaskType", snapshot.ResolvedListeningTaskType);
            AppendLineIfPresent(sb, "ListeningTaskTypeResolutionReason", snapshot.ListeningTaskTypeResolutionReason);
            sb.AppendLine($"ListeningSubtypeRulesIncluded: {(snapshot.ListeningSubtypeRulesIncluded ? "yes" : "no")}");
            AppendLineIfPresent(sb, "ResolvedTargetLanguage", snapshot.ResolvedTargetLanguage);
            AppendLineIfPresent(sb, "ResolvedStudentTaskLanguage", snapshot.ResolvedStudentTaskLanguage);
            AppendLineIfPresent(sb, "ResolvedInstructionLanguage", snapshot.ResolvedInstructionLanguage);
            AppendLineIfPresent(sb, "ResolvedTeacherLanguage", snapshot.ResolvedTeacherLanguage);
            // Here LanguageContractIncluded is written as 'LanguageContractIncluded: yes', while
            // the language policy block writes it as 'LanguageContractIncluded=true;'. The same
            // flag can therefore appear twice, in two formats.
            sb.AppendLine($"LanguageContractIncluded: {(snapshot.LanguageContractIncluded ? "yes" : "no")}");
            AppendLineIfPresent(sb, "LanguageContractOverrideReason", snapshot.LanguageContractOverrideReason);
            AppendLineIfPresent(sb, "ExerciseLanguagePolicyReason", snapshot.ExerciseLanguagePolicyReason);
            sb.AppendLine($"ExerciseLanguageRulesIncluded: {(snapshot.ExerciseLanguageRulesIncluded ? "yes" : "no")}");
            AppendLineIfPresent(sb, "DetectedSpeakers", snapshot.DetectedSpeakers);
            AppendLineIfPresent(sb, "SpeakerCuePatternMatched", snapshot.SpeakerCuePatternMatched);
            // SpeakerCueCount is always written in this section, so a source with no detected cues
            // shows 'SpeakerCueCount: 0' next to the speaker fields passed to AppendLineIfPresent.
            sb.AppendLine($"SpeakerCueCount: {snapshot.SpeakerCueCount}");
            AppendLineIfPresent(sb, "SpeakerCueMode", snapshot.SpeakerCueMode);
            AppendLineIfPresent(sb, "DetectedSpeakerLabels", snapshot.DetectedSpeakerLabels);
            AppendLineIfPresent(sb, "SpeakerCueBlockReason", snapshot.SpeakerCueBlockReason);
            sb.AppendLine($"SpeakerPrepassEnabled={(snapshot.SpeakerPrepassEnabled ? "true" : "false")};");
            AppendLineIfPresent(sb, "SpeakerPrepassMode", snapshot.SpeakerPrepassMode);
            AppendLineIfPresent(sb, "SpeakerPrepassDetectedSpeakers", snapshot.SpeakerPrepassDetectedSpeakers);
            // The prepass turn count and the flag after it are written unconditionally, whether or
            // not the prepass-enabled flag above is true.
            sb.AppendLine($"SpeakerPrepassTurnCount={snapshot.SpeakerPrepassTurnCount};");
            sb.AppendLine($"SpeakerPrepassCanCreateWhoSaysWhat={(snapshot.SpeakerPrepassCanCreateWhoSaysWhat ? "true" : "false")};");
            AppendLineIfPresent(sb, "SpeakerPrepassWarning", snapshot.SpeakerPrepassWarning);
            AppendLineIfPresent(sb, "SpeakerPrepassDebugSummary", snapshot.SpeakerPrepassDebugSummary);
            sb.AppendLine($"WhoSaysWhatDeterministicFallbackUsed={(snapshot.WhoSaysWhatDeterministicFallbackUsed ? "true" : "false")};");
            // The fallback candidate and item counts are written even when the deterministic
            // fallback was not used, so readers see both numbers next to the fallback flag.
            sb.AppendLine($"WhoSaysWhatFallbackCandidateCount={snapshot.WhoSaysWhatFallbackCandidateCount};");
            sb.AppendLine($"WhoSaysWhatFallbackItemCount={snapshot.WhoSaysWhatFallbackItemCount};");
            AppendLineIfPresent(sb, "WhoSaysWhatFallbackReason", snapshot.WhoSaysWhatFallbackReason);
            AppendLineIfPresent(sb, "WhoSaysWhatFallbackWarning", snapshot.WhoSaysWhatFallbackWarning);
            sb.AppendLine($"WhoSaysWhatValidationActive={(snapshot.WhoSaysWhatValidationActive ? "true" : "false")};");
            // This run of who-says-what counters prints every detected item kind as its own
            // integer line, each written even when zero.
            sb.AppendLine($"WhoSaysWhatStudentItemCount={snapshot.WhoSaysWhatStudentItemCount};");
            sb.AppendLine($"WhoSaysWhatDetectedQuoteItemCount={snapshot.WhoSaysWhatDetectedQuoteItemCount};");
            sb.AppendLine($"WhoSaysWhatDetectedQuiDitItemCount={snapshot.WhoSaysWhatDetectedQuiDitItemCount};");
            sb.AppendLine($"WhoSaysWhatDetectedWhoSaysItemCount={snapshot.WhoSaysWhatDetectedWhoSaysItemCount};");
            sb.AppendLine($"WhoSaysWhatDetectedStatementMatchingItemCount={snapshot.WhoSaysWhatDetectedStatementMatchingItemCount};");
            sb.AppendLine($"WhoSaysWhatNumberedUtteranceCount={snapshot.WhoSaysWhatNumberedUtteranceCount};");
            sb.AppendLine($"WhoSaysWhatSolutionMappingCount={snapshot.WhoSaysWhatSolutionMappingCount};");
            sb.AppendLine($"WhoSaysWhatRequestedItemCount={snapshot.WhoSaysWhatRequestedItemCount};");
            sb.AppendLine($"WhoSaysWhatSolutionsRequested={(snapshot.WhoSaysWhatSolutionsRequested ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatPrepassCanBuild={(snapshot.WhoSaysWhatPrepassCanBuild ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatFallbackEligible={(snapshot.WhoSaysWhatFallbackEligible ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatFailureReasonsBeforeFallback", snapshot.WhoSaysWhatFailureReasonsBeforeFallback);
            AppendLineIfPresent(sb, "WhoSaysWhatFailureReasonsAfterFallback", snapshot.WhoSaysWhatFailureReasonsAfterFallback);
            sb.AppendLine($"WhoSaysWhatAcceptedAsValidShape={(snapshot.WhoSaysWhatAcceptedAsValidShape ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatAcceptedWithWarnings={(snapshot.WhoSaysWhatAcceptedWithWarnings ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatDetectedFormat", snapshot.WhoSaysWhatDetectedFormat);
            sb.AppendLine($"WhoSaysWhatInstructionDetected={(snapshot.WhoSaysWhatInstructionDetected ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatInstructionLedUtteranceListDetected={(snapshot.WhoSaysWhatInstructionLedUtteranceListDetected ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatAcceptedByInstructionLedFormat={(snapshot.WhoSaysWhatAcceptedByInstructionLedFormat ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatCandidateReasonsDemoted={(snapshot.WhoSaysWhatCandidateReasonsDemoted ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatSuppressedBlockingReasons", snapshot.WhoSaysWhatSuppressedBlockingReasons);
            sb.AppendLine($"WhoSaysWhatAuthoritativeShapeAccepted={(snapshot.WhoSaysWhatAuthoritativeShapeAccepted ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatLegacyReasonsSuppressed={(snapshot.WhoSaysWhatLegacyReasonsSuppressed ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatSuppressedReasonCodes", snapshot.WhoSaysWhatSuppressedReasonCodes);
            // The validation mode is written under the label ValidationMode rather than its full
            // property name.
            AppendLineIfPresent(sb, "ValidationMode", snapshot.WhoSaysWhatValidationMode);
            sb.AppendLine($"LegacySpeakerMatchingValidationSkipped={(snapshot.LegacySpeakerMatchingValidationSkipped ? "true" : "false")};");
            sb.AppendLine($"LegacyListeningComprehensionValidationSkipped={(snapshot.LegacyListeningComprehensionValidationSkipped ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatFallbackValidatedByShapeDetector={(snapshot.WhoSaysWhatFallbackValidatedByShapeDetector ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatFallbackAccepted={(snapshot.WhoSaysWhatFallbackAccepted ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatFallbackRejectedReasons", snapshot.WhoSaysWhatFallbackRejectedReasons);
            sb.AppendLine($"WhoSaysWhatMinimalSanityValidationUsed={(snapshot.WhoSaysWhatMinimalSanityValidationUsed ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatCounterproductiveLayerBypassed={(snapshot.WhoSaysWhatCounterproductiveLayerBypassed ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatCounterproductiveReasonsRemoved={(snapshot.WhoSaysWhatCounterproductiveReasonsRemoved ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatRemovedBlockingReasons", snapshot.WhoSaysWhatRemovedBlockingReasons);
            AppendLineIfPresent(sb, "WhoSaysWhatRemovedRepairReasons", snapshot.WhoSaysWhatRemovedRepairReasons);
            AppendLineIfPresent(sb, "WhoSaysWhatRemovedRepairNotAllowedReasons", snapshot.WhoSaysWhatRemovedRepairNotAllowedReasons);
            AppendLineIfPresent(sb, "WhoSaysWhatRemovedReasons", snapshot.WhoSaysWhatRemovedReasons);
            AppendLineIfPresent(sb, "WhoSaysWhatFinalAcceptanceBasis", snapshot.WhoSaysWhatFinalAcceptanceBasis);
            sb.AppendLine($"WhoSaysWhatBlockingGateDisabled={(snapshot.WhoSaysWhatBlockingGateDisabled ? "true" : "false")};");
            sb.AppendLine($"WhoSaysWhatFinalAlphaAcceptanceApplied={(snapshot.WhoSaysWhatFinalAlphaAcceptanceApplied ? "true" : "false")};");
            AppendLineIfPresent(sb, "WhoSaysWhatRemovedRepairableReasons", snapshot.WhoSaysWhatRemovedRepairableReasons);
            AppendLineIfPresent(sb, "WhoSaysWhatFinalFatalReasons", snapshot.WhoSaysWhatFinalFatalReasons);
            // The primary source entries use readable labels. The excerpt length, usable item
            // count and token count after them are always written in 'Label: value' form,
            // including when they are zero.
            AppendLineIfPresent(sb, "Primary source id", snapshot.TextComprehensionPrimarySourceContextItemId);
            AppendLineIfPresent(sb, "Primary source title", snapshot.TextComprehensionPrimarySourceTitle);
            AppendLineIfPresent(sb, "Primary source status", snapshot.TextComprehensionPrimarySourceStatus);
            sb.AppendLine($"Primary source excerpt length: {snapshot.TextComprehensionPrimarySourceExcerptLength}");
            sb.AppendLine($"Usable source context items: {snapshot.TextComprehensionUsableSourceContextCount}");
            sb.AppendLine($"Source context tokens sent: {snapshot.SourceContextTokens}");
            AppendLineIfPresent(sb, "SourceSegmentsIncluded", snapshot.SourceSegmentsIncluded);
            AppendLineIfPresent(sb, "SourceSegmentsExcluded", snapshot.SourceSegmentsExcluded);
            // Each source context item becomes one bullet line: title, status, role hint, excerpt
            // length and two yes/no flags, then the free-text reason after a period. An item with
            // title T, status S, role R, length 1500, included and not usable gives '- T: S, Role:
            // R, ExcerptLength=1500, Included=yes, Usable=no. ' followed by its reason.
            foreach (var item in snapshot.TextComprehensionSourceContextItems)
            {
                sb.AppendLine($"- {item.Title}: {item.SourceStatus}, Role: {item.RoleHint}, ExcerptLength={item.ExcerptLength}, Included={(item.Included ? "yes" : "no")}, Usable={(item.Usable ? "yes" : "no")}. {item.Reason}");
            }
        }

        // The guardrail section is written only when the quality guardrail ran. Its first lines
        // interpolate the validator list, severity, reason codes and parts directly, so they are
        // written even when empty; a null value leaves just 'Blocking reasons=;'.
        if (snapshot.AiOutputQualityGuardrailRan)
        {
            sb.AppendLine();
            sb.AppendLine("AI Output Quality Guardrails:");
            sb.AppendLine($"Validators={snapshot.AiOutputQualityValidatorsRun};");
            sb.AppendLine($"Severity={snapshot.AiOutputQualitySeverity};");
            sb.AppendLine($"ReasonCodes={snapshot.AiOutputQualityReasonCodes};");
            sb.AppendLine($"Blocking reasons={snapshot.AiOutputQualityBlockingReasonCodes};");
            sb.AppendLine($"Suppressed reasons={snapshot.AiOutputQualitySuppressedReasonCodes};");
            sb.AppendLine($"GuardrailRequiredParts={snapshot.AiOutputQualityRequiredParts};");
            sb.AppendLine($"GuardrailOptionalParts={snapshot.AiOutputQualityOptionalParts};");
            sb.AppendLine($"MissingSolutionSuppressedBecauseSolutionsNotRequested={snapshot.MissingSolutionSuppressedBecauseSolutionsNotRequested};");
            // RequestedItemCount is written here without the positive-only filter used at the top.
            // A count of 0 shows as 'RequestedItemCount=0;' in this section even though the
            // identity lines left it out.
            sb.AppendLine($"RequestedItemCount={snapshot.RequestedItemCount};");
            sb.AppendLine($"RequestedItemCountFromNumericInput={snapshot.RequestedItemCountFromNumericInput};");
            // Both secondary counts are nullable and are written only when they have a value, so 0
            // still prints while a missing value is skipped.
            if (snapshot.SecondaryItemCount is not null)
            {
                sb.AppendLine($"RequestedSecondaryItemCount={snapshot.SecondaryItemCount};");
            }

            if (snapshot.SecondaryItemCountFromNumericInput is not null)
            {
                sb.AppendLine($"SecondaryItemCountFromNumericInput={snapshot.SecondaryItemCountFromNumericInput};");
            }

            // The clamp flag is always written, but its reason appears only through
            // AppendLineIfPresent, so a clamp can be reported without a reason line.
            sb.AppendLine($"CountInputClamped={(snapshot.CountInputClamped ? "true" : "false")};");
            AppendLineIfPresent(sb, "CountInputClampReason", snapshot.CountInputClampReason);
            sb.AppendLine($"DetectedStudentItems={snapshot.AiOutputQualityDetectedStudentItemCount};");
            sb.AppendLine($"DetectedSolutionItems={snapshot.AiOutputQualityDetectedSolutionItemCount};");
            sb.AppendLine($"DetectedBlanks={snapshot.AiOutputQualityDetectedBlankCount};");
            AppendLineIfPresent(sb, "Detected option count issues", snapshot.AiOutputQualityDetectedOptionCountIssues);
            // The multiple-choice sub-block needs a positive detected question count,
            // non-whitespace option-count text, or a positive solution mapping count. With 10
            // detected questions and nothing else, it writes every entry below, including a zero
            // mapping count and all duplicate, script and sentence-frame flags.
            if (snapshot.MultipleChoiceDetectedQuestionCount > 0 || !string.IsNullOrWhiteSpace(snapshot.MultipleChoiceDetectedOptionCounts) || snapshot.MultipleChoiceSolutionMappingCount > 0)
            {
                sb.AppendLine($"MultipleChoiceDetectedQuestionCount={snapshot.MultipleChoiceDetectedQuestionCount};");
                AppendLineIfPresent(sb, "MultipleChoiceDetectedOptionCounts", snapshot.MultipleChoiceDetectedOptionCounts);
                sb.AppendLine($"MultipleChoiceExpectedOptionCount={snapshot.MultipleChoiceExpectedOptionCount};");
                sb.AppendLine($"MultipleChoiceSolutionMappingCount={snapshot.MultipleChoiceSolutionMappingCount};");
                sb.AppendLine($"MultipleChoiceRequestedQuestionCount={snapshot.MultipleChoiceRequestedQuestionCount};");
                AppendLineIfPresent(sb, "MultipleChoiceDuplicateOptionIssues", snapshot.MultipleChoiceDuplicateOptionIssues);
                sb.AppendLine($"DuplicateMultipleChoiceOptionsDetected={(snapshot.DuplicateMultipleChoiceOptionsDetected ? "true" : "false")};");
                AppendLineIfPresent(sb, "DuplicateMultipleChoiceOptionsQuestionNumbers", snapshot.DuplicateMultipleChoiceOptionsQuestionNumbers);
                AppendLineIfPresent(sb, "DuplicateMultipleChoiceOptionsSeverity", snapshot.DuplicateMultipleChoiceOptionsSeverity);
                sb.AppendLine($"DuplicateMultipleChoiceOptionsEscalatedToIncomplete={(snapshot.DuplicateMultipleChoiceOptionsEscalatedToIncomplete ? "true" : "false")};");
                sb.AppendLine($"DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer={(snapshot.DuplicateMultipleChoiceOptionsAmbiguousCorrectAnswer ? "true" : "false")};");
                sb.AppendLine($"DuplicateMultipleChoiceOptionsAllOrMostOptionsSame={(snapshot.DuplicateMultipleChoiceOptionsAllOrMostOptionsSame ? "true" : "false")};");
                AppendLineIfPresent(sb, "MultipleChoiceAnswerDistribution", snapshot.MultipleChoiceAnswerDistribution);
                sb.AppendLine($"MultipleChoiceAnswerDistributionWarning={(snapshot.MultipleChoiceAnswerDistributionWarning ? "true" : "false")};");
                sb.AppendLine($"UnexpectedScriptDetected={(snapshot.UnexpectedScriptDetected ? "true" : "false")};");
                AppendLineIfPresent(sb, "UnexpectedScriptSamples", snapshot.UnexpectedScriptSamples);
                sb.AppendLine($"UnexpectedScriptRepairRequested={(snapshot.UnexpectedScriptRepairRequested ? "true" : "false")};");
                sb.AppendLine($"MultipleChoiceGrammarQualityWarning={(snapshot.MultipleChoiceGrammarQualityWarning ? "true" : "false")};");
                AppendLineIfPresent(sb, "MultipleChoiceGrammarQualityReasons", snapshot.MultipleChoiceGrammarQualityReasons);
                sb.AppendLine($"SentenceFrameQualityWarning={(snapshot.SentenceFrameQualityWarning ? "true" : "false")};");
                AppendLineIfPresent(sb, "SentenceFrameQualityReasons", snapshot.SentenceFrameQualityReasons);
            }
            // These entries return to the guardrail level and are written whenever the guardrail
            // ran, whether or not the multiple-choice sub-block above appeared.
            sb.AppendLine($"AddressStyleCheckedInstructionLinesOnly={(snapshot.AddressStyleCheckedInstructionLinesOnly ? "true" : "false")};");
            AppendLineIfPresent(sb, "AddressStyleDetectedForms", snapshot.AddressStyleDetectedForms);
            AppendLineIfPresent(sb, "AddressStyleWarningSuppressedReason", snapshot.AddressStyleWarningSuppressedReason);
            // FocusRulesIncluded uses yes/no inside a Key=value; line, unlike the true/false flags
            // around it. The same mix appears for RequireFullSentenceAnswers and the repair
            // entries below.
            sb.AppendLine($"FocusRulesIncluded={(snapshot.FocusRulesIncluded ? "yes" : "no")};");
            sb.AppendLine($"WrongStudentTaskLanguageDetected={(snapshot.WrongStudentTaskLanguageDetected ? "true" : "false")};");
            sb.AppendLine($"MixedExerciseLanguageDetected={(snapshot.MixedExerciseLanguageDetected ? "true" : "false")};");
            sb.AppendLine($"WrongLanguageRepairEligible={(snapshot.WrongLanguageRepairEligible ? "true" : "false")};");
            AppendLineIfPresent(sb, "WrongLanguageGuardrailResult", snapshot.WrongLanguageGuardrailResult);
            AppendLineIfPresent(sb, "WeakFalseCorrectionGuardrailResult", snapshot.WeakFalseCorrectionGuardrailResult);
            sb.AppendLine($"RequireFullSentenceAnswers={(snapshot.RequireFullSentenceAnswers ? "yes" : "no")};");
            AppendLineIfPresent(sb, "FullSentenceAnswerReason", snapshot.FullSentenceAnswerReason);
            AppendLineIfPresent(sb, "SolutionFullSentenceGuardrailResult", snapshot.SolutionFullSentenceGuardrailResult);
            // This RepairAttempted reflects only the quality-guardrail repair. A later
            // RepairAttempted line in the structured output section combines three repair flags,
            // so the two can differ: with only FillInTheGapRepairAttempted set, this line reads no
            // while the later one reads true.
            sb.AppendLine($"RepairAttempted={(snapshot.AiOutputQualityRepairAttempted ? "yes" : "no")};");
            sb.AppendLine($"RepairSucceeded={(snapshot.AiOutputQualityRepairSucceeded ? "yes" : "no")};");
            AppendLineIfPresent(sb, "RepairMode", snapshot.RepairMode);
            AppendLineIfPresent(sb, "PatchRepairReasons", snapshot.PatchRepairReasons);
            AppendLineIfPresent(sb, "PatchRepairTargetItems", snapshot.PatchRepairTargetItems);
            sb.AppendLine($"PatchRepairAvailable={(snapshot.PatchRepairAvailable ? "true" : "false")};");
            sb.AppendLine($"PatchRepairEnabled={(snapshot.PatchRepairEnabled ? "true" : "false")};");
            AppendLineIfPresent(sb, "PatchRepairSkippedReason", snapshot.PatchRepairSkippedReason);
            sb.AppendLine($"MixedListeningItemCount={snapshot.MixedListeningItemCount};");
            sb.AppendLine($"MixedListeningGlobalItemCount={snapshot.MixedListeningGlobalItemCount};");
            sb.AppendLine($"MixedListeningDetailItemCount={snapshot.MixedListeningDetailItemCount};");
            AppendLineIfPresent(sb, "StudentPageOnlyInstructionReasonDetail", snapshot.StudentPageOnlyInstructionReasonDetail);
            sb.AppendLine($"SpeakerCueSourceTextAvailable={(snapshot.SpeakerCueSourceTextAvailable ? "true" : "false")};");
            AppendLineIfPresent(sb, "SpeakerMatchingNoSpeakerCuesSeverity", snapshot.SpeakerMatchingNoSpeakerCuesSeverity);
            AppendLineIfPresent(sb, "SkeletonGuardrailReasons", snapshot.SkeletonGuardrailReasons);
            AppendLineIfPresent(sb, "SkeletonWarningReasons", snapshot.SkeletonWarningReasons);
            AppendLineIfPresent(sb, "TeacherConstraintViolationReasons", snapshot.TeacherConstraintViolationReasons);
            AppendLineIfPresent(sb, "ProficiencyMismatchReasons", snapshot.ProficiencyMismatchReasons);
            AppendLineIfPresent(sb, "SpeakerCueFlexModeUsed", snapshot.SpeakerCueFlexModeUsed);
            // Requested and detected sequencing event counts sit on adjacent lines so they can be
            // compared by eye. Both are printed even when zero.
            sb.AppendLine($"SequencingRequestedEventCount={snapshot.SequencingRequestedEventCount};");
            sb.AppendLine($"SequencingDetectedEventCount={snapshot.SequencingDetectedEventCount};");
            sb.AppendLine($"TooAdvancedQuestionFormCount={snapshot.TooAdvancedQuestionFormCount};");
            AppendLineIfPresent(sb, "TooAdvancedQuestionFormExamples", snapshot.TooAdvancedQuestionFormExamples);
            AppendLineIfPresent(sb, "TooAdvancedQuestionFormSeverity", snapshot.TooAdvancedQuestionFormSeverity);
            sb.AppendLine($"TeacherMustNotHaveInversionDetected={(snapshot.TeacherMustNotHaveInversionDetected ? "true" : "false")};");
            sb.AppendLine($"TeacherMustHaveEstCeQueDetected={(snapshot.TeacherMustHaveEstCeQueDetected ? "true" : "false")};");
            sb.AppendLine($"DetectedNoteTakingFieldCount={snapshot.DetectedNoteTakingFieldCount};");
            sb.AppendLine($"DetectedNoteTakingSolutionFieldCount={snapshot.DetectedNoteTakingSolutionFieldCount};");
            sb.AppendLine($"PatchRepairPreservedExistingOutput={(snapshot.PatchRepairPreservedExistingOutput ? "true" : "false")};");
            sb.AppendLine($"PatchRepairSucceeded={(snapshot.PatchRepairSucceeded ? "true" : "false")};");
            sb.AppendLine($"RepairAttemptedBecauseStudentPageOnlyInstruction={(snapshot.RepairAttemptedBecauseStudentPageOnlyInstruction ? "yes" : "no")};");
            sb.AppendLine($"RepairPromptIncludedOutputOptions={(snapshot.RepairPromptIncludedOutputOptions ? "yes" : "no")};");
            // The original and repair solution flags are shown when a quality repair was
            // attempted, the repair used the original context, or output options were preserved.
            // This condition overlaps the earlier repair-context check but is not the same:
            // RepairExpandedContext alone triggers that block and not this one.
            if (snapshot.AiOutputQualityRepairAttempted || snapshot.RepairUsedOriginalContext || snapshot.RepairPreservedOutputOptions)
            {
                sb.AppendLine($"OriginalIncludeSolutions={(snapshot.RepairOriginalIncludeSolutions ? "true" : "false")};");
                sb.AppendLine($"RepairIncludeSolutions={(snapshot.RepairIncludeSolutions ? "true" : "false")};");
                sb.AppendLine($"RepairPreservedOutputOptions={(snapshot.RepairPreservedOutputOptions ? "true" : "false")};");
            }

            // These two flags about including the previous invalid output in the repair prompt are
            // written whenever the guardrail ran, whether or not a repair was attempted.
            sb.AppendLine($"PreviousInvalidOutputIncludedInRepair={(snapshot.PreviousInvalidOutputIncludedInRepair ? "true" : "false")};");
            sb.AppendLine($"PreviousInvalidOutputSuppressedBecauseWrongLanguage={(snapshot.PreviousInvalidOutputSuppressedBecauseWrongLanguage ? "true" : "false")};");
            AppendLineIfPresent(sb, "Messages", snapshot.AiOutputQualityMessages);
            AppendLineIfPresent(sb, "Suppressed messages", snapshot.AiOutputQualitySuppressedMessages);
        }

        // The structured output section is always written. A request with no ingestion still gets
        // the full list of entries, carrying whatever values the snapshot holds.
        sb.AppendLine();
        sb.AppendLine("Structured material output:");
        sb.AppendLine($"Output ingestion used: {(snapshot.OutputIngestionUsed ? "yes" : "no")};");
        sb.AppendLine($"Output ingestion success: {(snapshot.OutputIngestionSuccess ? "yes" : "no")};");
        AppendLineIfPresent(sb, "Output ingestion failure", snapshot.OutputIngestionFailureKind);
        // Three lengths share one line, each ending in a semicolon. For example, 5000, 4800 and 0
        // give 'OriginalOutputLength=5000; ExtractedJsonLength=4800; RepairedJsonLength=0;'.
        sb.AppendLine($"OriginalOutputLength={snapshot.OriginalOutputLength}; ExtractedJsonLength={snapshot.ExtractedJsonLength}; RepairedJsonLength={snapshot.RepairedJsonLength};");
        AppendLineIfPresent(sb, "Repair actions", snapshot.RepairActions);
        AppendLineIfPresent(sb, "Initial parse error", snapshot.InitialParseError);
        AppendLineIfPresent(sb, "Final parse error", snapshot.FinalParseError);
        sb.AppendLine($"NoThrowBoundaryHit={(snapshot.OutputIngestionNoThrowBoundaryHit ? "yes" : "no")};");
        AppendLineIfPresent(sb, "Output ingestion exception caught", snapshot.OutputIngestionExceptionCaughtType);
        sb.AppendLine($"IngestionNormalizationFailed={(snapshot.IngestionNormalizationFailed ? "yes" : "no")};");
        sb.AppendLine($"OpenContainerDetected={(snapshot.OutputIngestionOpenContainerDetected ? "yes" : "no")};");
        AppendLineIfPresent(sb, "Balanced containers", snapshot.OutputIngestionBalancedContainers);
        sb.AppendLine($"HtmlLikeMarkupDetected={(snapshot.HtmlLikeMarkupDetected ? "true" : "false")};");
        sb.AppendLine($"HtmlLikeMarkupNormalized={(snapshot.HtmlLikeMarkupNormalized ? "true" : "false")};");
        sb.AppendLine($"SymbolMarkupNormalized={(snapshot.SymbolMarkupNormalized ? "true" : "false")};");
        sb.AppendLine($"TableMarkupNormalized={(snapshot.TableMarkupNormalized ? "true" : "false")};");
        // Attempted, succeeded and failed are three separate flags written one after another, and
        // the method does not enforce any relation between them.
        sb.AppendLine($"MaterialDraftSchemaNormalizationAttempted={(snapshot.MaterialDraftSchemaNormalizationAttempted ? "true" : "false")};");
        sb.AppendLine($"MaterialDraftSchemaNormalizationSucceeded={(snapshot.MaterialDraftSchemaNormalizationSucceeded ? "true" : "false")};");
        sb.AppendLine($"MaterialDraftSchemaNormalizationFailed={(snapshot.MaterialDraftSchemaNormalizationFailed ? "true" : "false")};");
        AppendLineIfPresent(sb, "MaterialDraftSchemaNormalizationExceptionType", snapshot.MaterialDraftSchemaNormalizationExceptionType);
        AppendLineIfPresent(sb, "MaterialDraftSchemaNormalizationError", snapshot.MaterialDraftSchemaNormalizationError);
        sb.AppendLine($"MaterialDraftSchemaNormalizationReturnedOriginal={(snapshot.MaterialDraftSchemaNormalizationReturnedOriginal ? "true" : "false")};");
        // The schema normalization input and output lengths share one line. Reading them together
        // shows whether normalization changed the text length, for example 3000 and 3000 against
        // 3000 and 2950.
        sb.AppendLine($"MaterialDraftSchemaNormalizationInputLength={snapshot.MaterialDraftSchemaNormalizationInputLength}; MaterialDraftSchemaNormalizationOutputLength={snapshot.MaterialDraftSchemaNormalizationOutputLength};");
        sb.AppendLine($"RawControlCharactersInsideJsonStringDetected={(snapshot.RawControlCharactersInsideJsonStringDetected ? "true" : "false")};");
        sb.AppendLine($"RawControlCharactersInsideJsonStringEscaped={(snapshot.RawControlCharactersInsideJsonStringEscaped ? "true" : "false")};");
        sb.AppendLine($"RawNewlineInJsonStringDetected={(snapshot.RawNewlineInJsonStringDetected ? "true" : "false")};");
        sb.AppendLine($"RawNewlineInJsonStringRepaired={(snapshot.RawNewlineInJsonStringRepaired ? "true" : "false")};");
        sb.AppendLine($"NormalizeMaterialDraftSchemaReturnedOriginal={(snapshot.NormalizeMaterialDraftSchemaReturnedOriginal ? "true" : "false")};");
        sb.AppendLine($"TrailingTextAfterJsonDetected={(snapshot.TrailingTextAfterJsonDetected ? "true" : "false")};");
        sb.AppendLine($"TrailingTextAfterJsonTrimmed={(snapshot.TrailingTextAfterJsonTrimmed ? "true" : "false")};");
        sb.AppendLine($"InvalidTextAfterJsonValueDetected={(snapshot.InvalidTextAfterJsonValueDetected ? "true" : "false")};");
        sb.AppendLine($"InvalidTextAfterJsonValueRepaired={(snapshot.InvalidTextAfterJsonValueRepaired ? "true" : "false")};");
        sb.AppendLine($"InvalidTextAfterJsonValueUnrepairable={(snapshot.InvalidTextAfterJsonValueUnrepairable ? "true" : "false")};");
        // The crash firewall flag uses yes/no, and its exception type and stage go through
        // AppendLineIfPresent, so a triggered firewall can appear with or without those details.
        sb.AppendLine($"AiOutputCrashFirewallTriggered={(snapshot.AiOutputCrashFirewallTriggered ? "yes" : "no")};");
        AppendLineIfPresent(sb, "AiOutputCrashFirewallExceptionType", snapshot.AiOutputCrashFirewallExceptionType);
        AppendLineIfPresent(sb, "AiOutputCrashFirewallStage", snapshot.AiOutputCrashFirewallStage);
        sb.AppendLine($"RawOutputPreserved={(snapshot.RawOutputPreserved ? "yes" : "no")};");
        // Four values are packed onto this line in mixed styles: two yes/no flags, plus ParsedType
        // and ProviderTaskKind, which are interpolated directly and render through their own
        // ToString.
        sb.AppendLine($"RawFallbackCreated={(snapshot.RawFallbackCreated ? "yes" : "no")}; ParsedType={snapshot.ParsedType}; ProviderTaskKind={snapshot.ProviderTaskKind}; RepairAttemptOutputIngestionSuccess={(snapshot.RepairAttemptOutputIngestionSuccess ? "yes" : "no")};");
        sb.AppendLine($"JsonRepairCount={snapshot.JsonRepairCount}; RawFallbackCount={snapshot.RawFallbackCount}; ParseFailureCount={snapshot.ParseFailureCount};");
        sb.AppendLine($"Raw output parsed: {(snapshot.StructuredOutputParsed ? "yes" : "no")};");
        sb.AppendLine($"JSON repair attempted: {(snapshot.StructuredJsonRepairAttempted ? "yes" : "no")};");
        sb.AppendLine($"JSON repair succeeded: {(snapshot.StructuredJsonRepairSucceeded ? "yes" : "no")};");
        sb.AppendLine($"Raw JSON displayed as main content: {(snapshot.RawJsonDisplayedAsMainContent ? "yes" : "no")};");
        sb.AppendLine($"Deterministic split repair applied: {(snapshot.DeterministicTextComprehensionSplitRepairApplied ? "yes" : "no")};");
        // All material part sizes sit on one line. The four text parts are the snapshot's
        // ...Length values, while Vocabulary and Warnings are its ...Count values.
        sb.AppendLine($"Material parts: StudentPage={snapshot.StructuredStudentPageLength}, Solution={snapshot.StructuredSolutionLength}, TeacherNotes={snapshot.StructuredTeacherNotesLength}, DidacticRemarks={snapshot.StructuredDidacticRemarksLength}, Vocabulary={snapshot.StructuredVocabularyCount}, Warnings={snapshot.StructuredWarningsCount};");
        // EstimatedPromptTokens and 'Estimated input tokens' come from two different properties
        // and are printed in two formats; the method does not reconcile them.
        sb.AppendLine($"EstimatedPromptTokens={snapshot.PromptEstimatedTokens};");
        sb.AppendLine($"Estimated input tokens: {snapshot.EstimatedInputTokens}");
        // The preflight estimates are printed one per line as stored.
        // ContextPreflightEstimatedTotalTokens is read from the snapshot, not summed here from the
        // parts above it.
        sb.AppendLine($"ContextPreflightBundleEstimateTokens={snapshot.ContextPreflightBundleEstimateTokens};");
        sb.AppendLine($"ContextPreflightPromptInstructionEstimateTokens={snapshot.ContextPreflightPromptInstructionEstimateTokens};");
        sb.AppendLine($"ContextPreflightSchemaAndRulesEstimateTokens={snapshot.ContextPreflightSchemaAndRulesEstimateTokens};");
        sb.AppendLine($"ContextPreflightExpectedAnswerBudgetTokens={snapshot.ContextPreflightExpectedAnswerBudgetTokens};");
        sb.AppendLine($"ContextPreflightEstimatedTotalTokens={snapshot.ContextPreflightEstimatedTotalTokens};");
        sb.AppendLine($"ContextPreflightDesiredContextWindow={snapshot.ContextPreflightDesiredContextWindow};");
        AppendLineIfPresent(sb, "ContextPreflightAction", snapshot.ContextPreflightAction);
        // Configured and effective limits are printed next to each other, and any clamping between
        // them is reported only through the TokenLimitClampReason entry below.
        sb.AppendLine($"ConfiguredMaterialTokenLimit={snapshot.ConfiguredMaterialTokenLimit};");
        sb.AppendLine($"EffectiveMaterialTokenLimit={snapshot.EffectiveMaterialTokenLimit};");
        sb.AppendLine($"EffectivePromptInputBudget={snapshot.EffectivePromptInputBudget};");
        // MaxOutputTokens is written here as 'MaxOutputTokens=...;' and again further down as 'Max
        // output tokens: ...'. Both come from the same property, so they always agree.
        sb.AppendLine($"MaxOutputTokens={snapshot.MaxOutputTokens};");
        AppendLineIfPresent(sb, "ModelContextWindowAssumed", snapshot.ModelContextWindowAssumed);
        AppendLineIfPresent(sb, "TokenLimitSource", snapshot.TokenLimitSource);
        AppendLineIfPresent(sb, "TokenLimitClampReason", snapshot.TokenLimitClampReason);
        // Requested and effective output tokens, the resolved context size, reserved tokens and
        // available output tokens are all printed raw. The method derives none of them from the
        // others.
        sb.AppendLine($"RequestedMaxOutputTokens={snapshot.RequestedMaxOutputTokens};");
        sb.AppendLine($"EffectiveMaxOutputTokens={snapshot.EffectiveMaxOutputTokens};");
        sb.AppendLine($"ResolvedContextSize={snapshot.ResolvedContextSize};");
        sb.AppendLine($"ReservedContextTokens={snapshot.ReservedContextTokens};");
        sb.AppendLine($"AvailableOutputTokens={snapshot.AvailableOutputTokens};");
        AppendLineIfPresent(sb, "OutputBudgetClampReason", snapshot.OutputBudgetClampReason);
        AppendLineIfPresent(sb, "FinishReason", snapshot.FinishReason);
        sb.AppendLine($"OutputLimitReached={(snapshot.OutputLimitReached ? "true" : "false")};");
        sb.AppendLine($"OutputTruncatedByMaxTokens={(snapshot.OutputTruncatedByMaxTokens ? "true" : "false")};");
        sb.AppendLine($"TruncationSuspected={(snapshot.TruncationSuspected ? "true" : "false")};");
        // This line ORs three repair flags: the quality-guardrail repair, the sectioned plain-text
        // repair and the fill-in-the-gap repair. With only the sectioned repair set, it reads
        // 'RepairAttempted=true;' even though the guardrail section, if written, reports
        // RepairAttempted=no.
        sb.AppendLine($"RepairAttempted={((snapshot.AiOutputQualityRepairAttempted || snapshot.SectionedPlainTextRepairAttempted || snapshot.FillInTheGapRepairAttempted) ? "true" : "false")};");
        sb.AppendLine($"RepairMaxOutputTokens={snapshot.RepairMaxOutputTokens};");
        // A full sentence, not a key, is added only when the output budget is flagged as likely
        // too low; otherwise nothing is written.
        if (snapshot.MaterialOutputBudgetLikelyTooLow)
        {
            sb.AppendLine("Max output tokens likely too low for structured MaterialDraft.");
        }

        // The fill-in-the-gap prompt estimate and its fragment list appear only for a positive
        // estimate, so 0 hides both lines.
        if (snapshot.FillInTheGapPromptEstimatedTokens > 0)
        {
            sb.AppendLine($"FillInTheGapPromptEstimatedTokens={snapshot.FillInTheGapPromptEstimatedTokens};");
            AppendLineIfPresent(sb, "FillInTheGapPromptFragmentsIncluded", snapshot.FillInTheGapPromptFragmentsIncluded);
        }
        // The prompt token split packs five numbers onto one line. For example, 800, 1200, 400, 50
        // and 2 give 'system/developer=800; context=1200; schema/rules=400;
        // debug-only-not-sent=50; excluded-context-not-sent=2;'.
        sb.AppendLine($"Prompt token split: system/developer={snapshot.PromptSystemDeveloperTaskTokens}; context={snapshot.PromptContextTokens}; schema/rules={snapshot.PromptSchemaRulesTokens}; debug-only-not-sent={snapshot.PromptDebugOnlyTokensNotSent}; excluded-context-not-sent={snapshot.ExcludedContextItemsNotSent};");
        AppendLineIfPresent(sb, "Prompt section token estimates", snapshot.PromptSectionTokenEstimates);
        AppendLineIfPresent(sb, "Prompt budget warning", snapshot.PromptBudgetWarning);
        AppendLineIfPresent(sb, "Prompt fragments skipped as duplicate", snapshot.PromptFragmentsSkippedAsDuplicate);
        AppendLineIfPresent(sb, "Prompt fragments skipped as irrelevant", snapshot.PromptFragmentsSkippedAsIrrelevant);
        // The repair prompt lines appear when lean mode is on or the repair estimate is positive.
        // Lean mode alone therefore still prints 'RepairPromptEstimatedTokens=0;'.
        if (snapshot.RepairPromptLeanMode || snapshot.RepairPromptEstimatedTokens > 0)
        {
            sb.AppendLine($"RepairPromptLeanMode={(snapshot.RepairPromptLeanMode ? "true" : "false")};");
            sb.AppendLine($"RepairPromptEstimatedTokens={snapshot.RepairPromptEstimatedTokens};");
        }
        sb.AppendLine($"Max output tokens: {snapshot.MaxOutputTokens}");
        sb.AppendLine($"Timeout seconds: {snapshot.RequestTimeoutSeconds}");
        // The request duration is written only when positive, so a zero duration leaves no line,
        // while the timeout above is always written.
        if (snapshot.RequestDurationMs > 0)
        {
            sb.AppendLine($"Request duration ms: {snapshot.RequestDurationMs}");
        }
        sb.AppendLine($"Retry attempted: {(snapshot.RetryAttempted ? "yes" : "no")}");
        sb.AppendLine($"Cancellation token canceled: {(snapshot.CancellationTokenCanceled ? "yes" : "no")}");
        AppendLineIfPresent(sb, "Prompt fragments included", snapshot.PromptFragmentsIncluded);
        AppendLineIfPresent(sb, "Provider debug details", snapshot.ProviderDebugDetails);
        sb.AppendLine($"Result: {snapshot.ResultStatus}");
        // The error message is written only when it has non-whitespace text, so a whitespace-only
        // message is dropped entirely.
        if (!string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
        {
            sb.AppendLine($"Error message: {snapshot.ErrorMessage}");
        }

        // The fill-in-the-gap section repeats values shown earlier, such as DedicatedSkeletonId,
        // PromptFragmentsIncluded, IngestionNormalizationFailed and RawOutputPreserved. The last
        // two switch from yes/no to true/false here, so when this section runs the same flag
        // appears in both forms.
        if (snapshot.FillInTheGapValidationRan)
        {
            sb.AppendLine();
            sb.AppendLine("FillInTheGapValidation:");
            AppendLineIfPresent(sb, "SelectedLearningObjective", snapshot.SelectedLearningObjective);
            AppendLineIfPresent(sb, "DedicatedSkeletonId", snapshot.DedicatedSkeletonId);
            sb.AppendLine($"PromptEstimatedTokens={snapshot.PromptEstimatedTokens};");
            AppendLineIfPresent(sb, "PromptFragmentsIncluded", snapshot.PromptFragmentsIncluded);
            sb.AppendLine($"SourceContextLength={snapshot.SourceContextLength};");
            sb.AppendLine($"OutputSchemaIncluded={(snapshot.OutputSchemaIncluded ? "true" : "false")};");
            sb.AppendLine($"IngestionNormalizationFailed={(snapshot.IngestionNormalizationFailed ? "true" : "false")};");
            sb.AppendLine($"RawOutputPreserved={(snapshot.RawOutputPreserved ? "true" : "false")};");
            // Requested prints RequestedItemCount again without the positive-only filter, next to
            // the detected student item, blank and solution counts.
            sb.AppendLine($"Requested={snapshot.RequestedItemCount};");
            sb.AppendLine($"StudentItems={snapshot.FillInTheGapStudentItemCount};");
            sb.AppendLine($"StudentBlanks={snapshot.FillInTheGapBlankCount};");
            sb.AppendLine($"SolutionItems={snapshot.FillInTheGapSolutionItemCount};");
            sb.AppendLine($"Result={snapshot.FillInTheGapValidationResult};");
            sb.AppendLine($"Reason={snapshot.FillInTheGapValidationReasons};");
            sb.AppendLine($"NarrowGrammarTargetDetected={(snapshot.FillInTheGapNarrowGrammarTargetDetected ? "yes" : "no")};");
            sb.AppendLine($"RegularVerbTargetDetected={(snapshot.FillInTheGapRegularVerbTargetDetected ? "yes" : "no")};");
            AppendLineIfPresent(sb, "FillInTheGapRequestedTarget", snapshot.FillInTheGapRequestedTarget);
            AppendLineIfPresent(sb, "FillInTheGapValidAnswerTypes", snapshot.FillInTheGapValidAnswerTypes);
            AppendLineIfPresent(sb, "FillInTheGapInvalidAnswerTypes", snapshot.FillInTheGapInvalidAnswerTypes);
            AppendLineIfPresent(sb, "FillInTheGapRequiredTargets", snapshot.FillInTheGapRequiredTargets);
            AppendLineIfPresent(sb, "FillInTheGapForbiddenTargets", snapshot.FillInTheGapForbiddenTargets);
            AppendLineIfPresent(sb, "FillInTheGapFocusItemsUsed", snapshot.FillInTheGapFocusItemsUsed);
            AppendLineIfPresent(sb, "FillInTheGapFocusItemsMissing", snapshot.FillInTheGapFocusItemsMissing);
            AppendLineIfPresent(sb, "FillInTheGapHintMode", snapshot.FillInTheGapHintMode);
            AppendLineIfPresent(sb, "ResolvedTeacherFacingLanguage", snapshot.ResolvedTeacherFacingLanguage);
            AppendLineIfPresent(sb, "ResolvedStudentTaskLanguage", snapshot.ResolvedStudentTaskLanguage);
            AppendLineIfPresent(sb, "ReflexiveVerbRestrictionSource", snapshot.ReflexiveVerbRestrictionSource);
            sb.AppendLine($"SourceContextItems={snapshot.FillInTheGapSourceContextItemCount};");
            AppendLineIfPresent(sb, "Source context role hints", snapshot.FillInTheGapSourceContextRoleHints);
            // The pollution filter flag and its three exclusion counts are always written in this
            // section, while the included and skipped titles and reasons go through
            // AppendLineIfPresent.
            sb.AppendLine($"GapFillContextPollutionFilterApplied={(snapshot.GapFillContextPollutionFilterApplied ? "true" : "false")};");
            sb.AppendLine($"GapFillExcludedGeneratedMaterialCount={snapshot.GapFillExcludedGeneratedMaterialCount};");
            sb.AppendLine($"GapFillExcludedPlaceholderCount={snapshot.GapFillExcludedPlaceholderCount};");
            sb.AppendLine($"GapFillExcludedLanguageMismatchCount={snapshot.GapFillExcludedLanguageMismatchCount};");
            AppendLineIfPresent(sb, "GapFillIncludedContextTitles", snapshot.GapFillIncludedContextTitles);
            AppendLineIfPresent(sb, "GapFillSkippedContextTitles", snapshot.GapFillSkippedContextTitles);
            AppendLineIfPresent(sb, "GapFillSkippedContextReasons", snapshot.GapFillSkippedContextReasons);
            // The AI quality pass entries list the enabled, ran, repair-needed, changed and failed
            // flags separately, and each is written whatever the others say.
            sb.AppendLine($"AiQualityPassEnabled={(snapshot.FillInTheGapAiQualityPassEnabled ? "true" : "false")};");
            sb.AppendLine($"AiQualityPassRan={(snapshot.FillInTheGapAiQualityPassRan ? "true" : "false")};");
            AppendLineIfPresent(sb, "AiQualityPassTargetLanguage", snapshot.FillInTheGapAiQualityPassTargetLanguage);
            sb.AppendLine($"AiQualityPassNeedsRepair={(snapshot.FillInTheGapAiQualityPassNeedsRepair ? "true" : "false")};");
            sb.AppendLine($"AiQualityPassChangedStudentPage={(snapshot.FillInTheGapAiQualityPassChangedStudentPage ? "true" : "false")};");
            sb.AppendLine($"AiQualityPassChangedSolution={(snapshot.FillInTheGapAiQualityPassChangedSolution ? "true" : "false")};");
            sb.AppendLine($"AiQualityPassFailed={(snapshot.FillInTheGapAiQualityPassFailed ? "true" : "false")};");
            AppendLineIfPresent(sb, "AiQualityPassReason", snapshot.FillInTheGapAiQualityPassReason);
            sb.AppendLine($"AiQualityPassPromptTokenEstimate={snapshot.FillInTheGapAiQualityPassPromptTokenEstimate};");
            sb.AppendLine($"AiQualityPassCompletionTokenEstimate={snapshot.FillInTheGapAiQualityPassCompletionTokenEstimate};");
            AppendLineIfPresent(sb, "AiQualityPassValidationAfterRepair", snapshot.FillInTheGapAiQualityPassValidationAfterRepair);
            AppendLineIfPresent(sb, "AiQualityPassWarnings", snapshot.FillInTheGapAiQualityPassWarnings);
            // The quality pass planning flags and the planned and invalid item counts print
            // unconditionally here, as does the count of suppressed warnings.
            sb.AppendLine($"QualityPassPairwiseCheckRequired={(snapshot.QualityPassPairwiseCheckRequired ? "true" : "false")};");
            sb.AppendLine($"QualityPassRepairOnlyMode={(snapshot.QualityPassRepairOnlyMode ? "true" : "false")};");
            sb.AppendLine($"QualityPassStructuredItemPlanningRequired={(snapshot.QualityPassStructuredItemPlanningRequired ? "true" : "false")};");
            sb.AppendLine($"QualityPassStructuredItemPlanningRan={(snapshot.QualityPassStructuredItemPlanningRan ? "true" : "false")};");
            sb.AppendLine($"QualityPassPlannedItemCount={snapshot.QualityPassPlannedItemCount};");
            sb.AppendLine($"QualityPassInvalidPlannedItemCount={snapshot.QualityPassInvalidPlannedItemCount};");
            AppendLineIfPresent(sb, "QualityPassRawWarnings", snapshot.QualityPassRawWarnings);
            AppendLineIfPresent(sb, "QualityPassDisplayedWarnings", snapshot.QualityPassDisplayedWarnings);
            sb.AppendLine($"QualityPassWarningsSuppressedCount={snapshot.QualityPassWarningsSuppressedCount};");
            // RepairAttempted here reports only the fill-in-the-gap repair. The report can
            // therefore hold up to three RepairAttempted lines with different sources and formats:
            // yes/no in the guardrail section, the combined true/false line, and this one.
            sb.AppendLine($"RepairAttempted={(snapshot.FillInTheGapRepairAttempted ? "true" : "false")};");
            AppendLineIfPresent(sb, "Repair result", snapshot.FillInTheGapRepairResult);
        }

        // The teaching context section is always written after a blank line. Each field is passed
        // to AppendLineIfPresent under a readable label.
        sb.AppendLine();
        sb.AppendLine("Teaching context:");
        AppendLineIfPresent(sb, "Subject", snapshot.Subject);
        AppendLineIfPresent(sb, "Grade level", snapshot.GradeLevel);
        AppendLineIfPresent(sb, "School year", snapshot.SchoolYear);
        AppendLineIfPresent(sb, "Term", snapshot.Term);
        AppendLineIfPresent(sb, "Institution type", snapshot.InstitutionType);
        AppendLineIfPresent(sb, "Performance level", snapshot.PerformanceLevel);
        AppendLineIfPresent(sb, "Instruction language", snapshot.InstructionLanguage);
        AppendLineIfPresent(sb, "Addressing mode", snapshot.AddressingMode);
        AppendLineIfPresent(sb, "Formality level", snapshot.FormalityLevel);
        AppendLineIfPresent(sb, "Approximate age range", snapshot.ApproximateAgeRange);
        AppendLineIfPresent(sb, "Classroom", snapshot.ClassroomName);
        AppendLineIfPresent(sb, "Sequence", snapshot.SequenceName);
        AppendLineIfPresent(sb, "Lesson", snapshot.LessonName);
        AppendLineIfPresent(sb, "Learning objective", snapshot.LearningObjective);
        // The generation-level policy summary is a preformatted block, written after a blank line
        // when it has non-whitespace text. Unlike the language contract near the top, it is not
        // trimmed, so any leading or trailing whitespace or line breaks in it are written as is.
        if (!string.IsNullOrWhiteSpace(snapshot.GenerationLevelPolicySummary))
        {
            sb.AppendLine();
            sb.AppendLine(snapshot.GenerationLevelPolicySummary);
        }
        // Context items are listed as bullets only when the collection has entries. With none,
        // neither the header nor its blank line is written.
        if (snapshot.ContextItems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Context items:");
            foreach (var item in snapshot.ContextItems)
            {
                // Each bullet joins the display name, area, content status, role hint and planner
                // decision, then the reason after a period. An empty reason still leaves the line
                // ending in a period and a space.
                sb.AppendLine($"- {item.DisplayName}: {item.Area}, {item.ContentStatus}, Role: {item.RoleHint}, {item.PlannerDecision}. {item.Reason}");
            }
        }

        // Context state rows follow the same rule as the context items: no rows means no blank
        // line and no header.
        if (snapshot.ContextStateItems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Context state rows:");
            foreach (var row in snapshot.ContextStateItems)
            {
                // StateChanged is taken from the row as stored. This method does not compare
                // Before and After to derive it, so the flag and the two states are shown exactly
                // as recorded.
                sb.AppendLine($"- {row.Title}: Before={row.UiStateBefore}; After={row.UiStateAfter}; Prompt={row.PromptInclusionDecision}; StateChanged={(row.StateChanged ? "yes" : "no")}. {row.Reason}");
            }
        }

        // The finished report ends with the newline from the last AppendLine, and callers that
        // display or copy it get that trailing line break too.
        return sb.ToString();
    }

}
