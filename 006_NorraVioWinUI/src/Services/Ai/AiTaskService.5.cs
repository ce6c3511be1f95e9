using System.Text.Json;
using NorraVio.Application.Services;
using NorraVio.Domain;
using NorraVio.WinUI.Contracts;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Ai.BrowsingGuidance;
using NorraVio.WinUI.Services.Ai.Contracts;
using NorraVio.WinUI.Services.Ai.Output;
using NorraVio.WinUI.Services.Ai.Packing;
using NorraVio.WinUI.Services.Ai.PracticeProfile;
using NorraVio.WinUI.Services.Ai.Prompting;
using NorraVio.WinUI.Services.Ai.ReviewFlow;
using NorraVio.WinUI.Services.Ai.Revision;
using NorraVio.WinUI.Services.Ai.SingleLessonPlanning;
using NorraVio.WinUI.Services.Ai.Speech;
using NorraVio.WinUI.Services.Ai.StructuredDrafts;
using NorraVio.WinUI.Services.Ai.VocabularyGrammar;
using NorraVio.WinUI.Services.Ai.Wave4;
using NorraVio.WinUI.Services.AiHealth;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Builds the diagnostic record for one finished AI request. It reads the request, the prompt
    /// that was built, the context bundle, the provider options and the result, and it does not
    /// change any of them. The two context-state maps are compared to report which items changed
    /// state during the request.
    /// </summary>
    private AiDebugSnapshot CreateDebugSnapshot(
        AiTaskRequest request,
        PromptPackage promptPackage,
        ContextBundle contextBundle,
        AiProviderOptions options,
        AiTaskResult result,
        string safetyDecision,
        IReadOnlyDictionary<string, ContextStateSnapshotItem> contextStateBefore,
        IReadOnlyDictionary<string, ContextStateSnapshotItem> contextStateAfter)
    {
        // The result's model name wins over the configured one. "local-model" is only a display
        // label used when both are empty. The same value is the fallback for EffectiveModelName.
        var modelName = FirstNonEmpty(result.ModelName, options.ModelName, "local-model");
        // The policy is evaluated again here from the request and from whether the bundle holds
        // usable context. The snapshot therefore reflects this evaluation, not a value stored on
        // the request.
        var generationLevelPolicy = GenerationLevelPolicy.Evaluate(request, HasUsableContext(contextBundle));
        // Any item whose inclusion decision is not NotIncluded counts as sent to the model. This
        // list drives the included count, SourceContextLength, ContextItemNames and the
        // FillInTheGap role hints, so all of these agree on the same set of items.
        var sourceContextItems = contextBundle.Items
            .Where(item => item.InclusionDecision != ContextInclusionDecision.NotIncluded)
            .ToList();
        // The before and after state maps are paired per item. This yields one row per item, each
        // marked with whether its state changed.
        var contextStateItems = MapContextStateItems(contextStateBefore, contextStateAfter, contextBundle);
        // Number of items whose context state changed. It feeds both the mutation count and the
        // mutation warning.
        var contextStateMutationCount = contextStateItems.Count(item => item.StateChanged);
        // The intent is resolved from the request rather than read from a parameter, and it is
        // stored as its enum name.
        var effectiveContextIntent = ResolveContextTaskIntent(request);
        // The worksheet rows are derived from the general rows, so their mutation count can only
        // cover items that appear in contextStateItems.
        var worksheetContextStateItems = MapWorksheetContextStateItems(contextStateItems);
        var worksheetContextStateMutationCount = worksheetContextStateItems.Count(item => item.StateChanged);
        // The rows come from a serialized request parameter. The parameter may be absent, so the
        // parser receives null in that case.
        var textComprehensionSourceContextItems = ParseTextComprehensionSourceRows(
            GetParameter(request, "TextComprehensionSourceContextDebugRows"));
        // The output-part choices are read from the request once and then reused for all of the
        // Include*, Focus and didactic-remark fields.
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // The finish reason reported in the result takes precedence. Otherwise it is taken from
        // the finishReason entry in the provider debug details.
        var finishReason = FirstNonEmpty(result.FinishReason, ExtractDebugValue(result.ProviderDebugDetails, "finishReason"));
        // The limit counts as reached if any of three sources says so: the result flag, a request
        // parameter, or the provider debug text. The debug value must equal "True", compared
        // without regard to case; any other text counts as false.
        var outputLimitReached = result.OutputLimitReached
            || GetBooleanParameter(request, "OutputLimitReached")
            || string.Equals(ExtractDebugValue(result.ProviderDebugDetails, "OutputLimitReached"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        // Reaching the output limit is treated as truncation by max tokens even when the result
        // flag itself is false. Callers reading this field cannot tell the two causes apart.
        var outputTruncatedByMaxTokens = result.OutputTruncatedByMaxTokens || outputLimitReached;
        // Flags a material draft whose output budget is below the useful minimum. The budget is
        // the EffectiveMaxOutputTokens parameter when set, otherwise options.MaxTokens. An options
        // value of 0 with no parameter is therefore treated as too low. The flag can also arrive
        // already set from the request, and for any task kind it then stays set.
        var materialOutputBudgetLikelyTooLow = GetBooleanParameter(request, "MaterialOutputBudgetLikelyTooLow")
            || (request.TaskKind == AiTaskKind.MaterialDraftGeneration
                && (GetIntParameter(request, "EffectiveMaxOutputTokens") ?? options.MaxTokens) < MinimumUsefulMaterialDraftOutputTokens);

        var snapshot = new AiDebugSnapshot
        {
            TaskKind = request.TaskKind,
            ClassroomId = request.ClassroomId ?? string.Empty,
            SequenceId = request.SequenceId ?? string.Empty,
            LessonId = request.LessonId ?? string.Empty,
            GenerationContextSource = GetParameter(request, "GenerationContextSource") ?? "Legacy",
            ContextEvidence = GetParameter(request, "ContextEvidence") ?? string.Empty,
            ProviderName = string.IsNullOrWhiteSpace(result.ProviderName) ? _provider.ProviderName : result.ProviderName,
            Endpoint = options.BaseUrl,
            ModelName = modelName,
            AiProcessingMode = options.AiProcessingMode,
            PromptPreview = request.ContainsStudentData
                ? "Prompt preview hidden for student-data safety."
                : promptPackage.FullPromptPreview,
            PromptProfile = promptPackage.MaterialPromptProfileSelected
                ? promptPackage.MaterialPromptProfileId
                : "LegacyMaterialPromptProfile",
            PromptProtocol = request.TaskKind == AiTaskKind.StudentWorkFeedbackDraft
                || string.Equals(GetParameter(request, "CreateTextOutputProtocol"), "SectionedPlainText", StringComparison.Ordinal)
                ? "SectionedPlainText"
                : "Json",
            CreateTextPromptProfileFeatureEnabled = AiPromptArchitectureOptions.EnableCreateTextPromptProfile,
            ContainsStudentData = request.ContainsStudentData,
            PrivacyPassCompleted = request.PrivacyPassCompleted,
            EndpointIsLocal = IsLocalEndpoint(options.BaseUrl),
            DataSafetyLevel = request.DataSafetyLevel,
            PrivacyPassReportId = request.PrivacyPassReportId,
            PrivacyWarningCount = CountPrivacyWarnings(request),
            StandardsPresent = GetBooleanParameter(request, "StandardsPresent"),
            StandardsMetadataOnly = GetBooleanParameter(request, "StandardsMetadataOnly"),
            SafetyDecision = safetyDecision,
            EstimatedInputTokens = promptPackage.EstimatedInputTokens,
            FinalPackingEffectiveContextWindow = GetIntParameter(request, "FinalPackingEffectiveContextWindow") ?? 0,
            FinalPackingRequiredContextWindow = GetIntParameter(request, "FinalPackingRequiredContextWindow") ?? 0,
            FinalPackingOutputReserve = GetIntParameter(request, "FinalPackingOutputReserve") ?? 0,
            FinalPackingMandatoryEstimate = GetIntParameter(request, "FinalPackingMandatoryEstimate") ?? 0,
            FinalPackingOptionalSourceBudget = GetIntParameter(request, "FinalPackingOptionalSourceBudget") ?? 0,
            FinalPackingEstimatedInputSize = GetIntParameter(request, "FinalPackingEstimatedInputSize") ?? promptPackage.EstimatedInputTokens,
            FinalPackingSafetyMargin = GetIntParameter(request, "FinalPackingSafetyMargin") ?? 0,
            FinalPackingSafetyFactor = GetParameter(request, "FinalPackingSafetyFactor") ?? string.Empty,
            FinalPackingFits = GetBooleanParameter(request, "FinalPackingFits"),
            FinalPackingMeaningfulContextLoss = GetBooleanParameter(request, "FinalPackingMeaningfulContextLoss"),
            FinalPackingSummary = GetParameter(request, "FinalPackingSummary") ?? string.Empty,
            MaxOutputTokens = GetIntParameter(request, "EffectiveMaxOutputTokens") ?? (options.MaxTokens > 0 ? options.MaxTokens : promptPackage.MaxOutputTokens),
            RequestedMaxOutputTokens = GetIntParameter(request, "RequestedMaxOutputTokens") ?? (options.MaxTokens > 0 ? options.MaxTokens : promptPackage.MaxOutputTokens),
            EffectiveMaxOutputTokens = GetIntParameter(request, "EffectiveMaxOutputTokens") ?? (options.MaxTokens > 0 ? options.MaxTokens : promptPackage.MaxOutputTokens),
            ReservedContextTokens = GetIntParameter(request, "ReservedContextTokens") ?? 0,
            AvailableOutputTokens = GetIntParameter(request, "AvailableOutputTokens") ?? 0,
            OutputBudgetClampReason = GetParameter(request, "OutputBudgetClampReason") ?? string.Empty,
            FinishReason = finishReason,
            OutputLimitReached = outputLimitReached,
            OutputTruncatedByMaxTokens = outputTruncatedByMaxTokens,
            TruncationSuspected = outputTruncatedByMaxTokens || materialOutputBudgetLikelyTooLow,
            RepairMaxOutputTokens = GetIntParameter(request, "RepairMaxOutputTokens") ?? 0,
            MaterialOutputBudgetLikelyTooLow = materialOutputBudgetLikelyTooLow,
            RequestTimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            RequestDurationMs = result.RequestDurationMs,
            RetryAttempted = result.RetryAttempted,
            CancellationTokenCanceled = result.CancellationTokenCanceled,
            IsCanceled = result.IsCanceled,
            AiRequestCanceled = result.AiRequestCanceled || result.ErrorKind == AiErrorKind.Canceled,
            AiCancellationExceptionType = result.AiCancellationExceptionType,
            AiCancellationSource = result.AiCancellationSource,
            ProviderDebugDetails = result.ProviderDebugDetails,
            RequestedModelTier = GetParameter(request, "RequestedModelTier") ?? options.RequestedModelTier.ToString(),
            PreferredModelTier = GetParameter(request, "PreferredModelTier") ?? options.PreferredModelTier.ToString(),
            ResolvedModelTier = GetParameter(request, "ResolvedModelTier") ?? options.ResolvedModelTier.ToString(),
            ModelRoutingReason = GetParameter(request, "ModelRoutingReason") ?? options.ModelRoutingReason,
            RequestedContextSize = GetIntParameter(request, "RequestedContextSize") ?? options.RequestedContextSize,
            ResolvedContextSize = GetIntParameter(request, "ResolvedContextSize") ?? options.ResolvedContextSize,
            EstimatedPromptTokens = GetIntParameter(request, "EstimatedPromptTokens") ?? promptPackage.EstimatedInputTokens,
            RequestedCompletionTokens = GetIntParameter(request, "RequestedCompletionTokens") ?? (options.MaxTokens > 0 ? options.MaxTokens : promptPackage.MaxOutputTokens),
            DefaultContextSize = GetIntParameter(request, "DefaultContextSize") ?? 0,
            PerformanceContextSize = GetIntParameter(request, "PerformanceContextSize") ?? 0,
            AutomaticPerformanceRoutingAllowed = GetBooleanParameter(request, "AutomaticPerformanceRoutingAllowed") || options.AutomaticPerformanceRoutingAllowed,
            PerformanceRoutingSuppressed = GetBooleanParameter(request, "PerformanceRoutingSuppressed") || options.PerformanceRoutingSuppressed,
            PerformanceRoutingSuppressedReason = GetParameter(request, "PerformanceRoutingSuppressedReason") ?? options.PerformanceRoutingSuppressedReason,
            ContextEscalationUsed = GetBooleanParameter(request, "ContextEscalationUsed") || options.ContextEscalationUsed,
            ContextEscalationReason = GetParameter(request, "ContextEscalationReason") ?? options.ContextEscalationReason,
            OriginalRequestedContextSize = GetIntParameter(request, "OriginalRequestedContextSize") ?? options.OriginalRequestedContextSize,
            ContextReloadOccurred = options.ContextReloadOccurred,
            ContextPreflightBundleEstimateTokens = GetIntParameter(request, "ContextPreflightBundleEstimateTokens") ?? 0,
            ContextPreflightPromptInstructionEstimateTokens = GetIntParameter(request, "ContextPreflightPromptInstructionEstimateTokens") ?? 0,
            ContextPreflightSchemaAndRulesEstimateTokens = GetIntParameter(request, "ContextPreflightSchemaAndRulesEstimateTokens") ?? 0,
            ContextPreflightExpectedAnswerBudgetTokens = GetIntParameter(request, "ContextPreflightExpectedAnswerBudgetTokens") ?? 0,
            ContextPreflightEstimatedTotalTokens = GetIntParameter(request, "ContextPreflightEstimatedTotalTokens") ?? 0,
            ContextPreflightSafetyAdjustedEstimateTokens = GetIntParameter(request, "ContextPreflightSafetyAdjustedEstimateTokens") ?? 0,
            ContextPreflightDesiredContextWindow = GetIntParameter(request, "ContextPreflightDesiredContextWindow") ?? 0,
            ContextPreflightSimplificationAttempted = GetBooleanParameter(request, "ContextPreflightSimplificationAttempted"),
            ContextPreflightEstimateBeforeSimplificationTokens = GetIntParameter(request, "ContextPreflightEstimateBeforeSimplificationTokens") ?? 0,
            ContextPreflightEstimateAfterSimplificationTokens = GetIntParameter(request, "ContextPreflightEstimateAfterSimplificationTokens") ?? 0,
            ContextPreflightAction = GetParameter(request, "ContextPreflightAction") ?? string.Empty,
            PreviousContextSize = options.PreviousContextSize,
            NewContextSize = options.NewContextSize,
            ModelPathUnchanged = options.RuntimeModelPathUnchanged,
            RuntimeOperationElapsedMs = options.RuntimeOperationElapsedMs,
            RuntimePhase = options.RuntimePhase,
            RuntimePhaseElapsedMs = options.RuntimePhaseElapsedMs,
            ModelRoutingFallbackUsed = GetBooleanParameter(request, "ModelRoutingFallbackUsed") || options.ModelRoutingFallbackUsed,
            ModelRoutingFallbackReason = GetParameter(request, "ModelRoutingFallbackReason") ?? options.ModelRoutingFallbackReason,
            RuntimeModelSwitchOccurred = options.RuntimeModelSwitchOccurred,
            RuntimeModelAlreadyReady = options.RuntimeModelAlreadyReady,
            RuntimeModelLoadDurationMs = options.RuntimeModelLoadDurationMs,
            PromptFragmentsIncluded = string.Join(", ", promptPackage.PromptFragmentsIncluded),
            PromptFragmentsSkippedAsDuplicate = string.Join(", ", promptPackage.PromptFragmentsSkippedAsDuplicate),
            PromptFragmentsSkippedAsIrrelevant = string.Join(", ", promptPackage.PromptFragmentsSkippedAsIrrelevant),
            PromptSystemDeveloperTaskTokens = promptPackage.SystemDeveloperTaskTokens,
            PromptContextTokens = promptPackage.ContextTokens,
            PromptSchemaRulesTokens = promptPackage.SchemaRulesTokens,
            PromptEstimatedTokens = promptPackage.EstimatedInputTokens,
            PromptTaskIdentityTokens = promptPackage.TaskIdentityTokens,
            PromptProficiencyContractTokens = promptPackage.ProficiencyContractTokens,
            PromptTeacherConstraintsTokens = promptPackage.TeacherConstraintsTokens,
            PromptSkeletonRulesTokens = promptPackage.SkeletonRulesTokens,
            PromptOutputSchemaTokens = promptPackage.OutputSchemaTokens,
            PromptSectionTokenEstimates = promptPackage.SectionTokenEstimates,
            PromptDebugOnlyTokensNotSent = promptPackage.DebugOnlyTokensNotSent,
            SourceContextTokens = GetIntParameter(request, "SourceContextTokens") ?? promptPackage.SourceContextTokens,
            ExcludedContextItemsNotSent = promptPackage.ExcludedContextItemsNotSent,
            SourceSegmentsIncluded = promptPackage.SourceSegmentsIncluded,
            SourceSegmentsExcluded = promptPackage.SourceSegmentsExcluded,
            PromptBudgetWarning = promptPackage.PromptBudgetWarning,
            FinalResolvedLanguageContract = request.FinalResolvedLanguageContract?.ToDiagnosticText()
                ?? GetParameter(request, "FinalResolvedLanguageContract")
                ?? string.Empty,
            RepairPromptEstimatedTokens = promptPackage.RepairPromptEstimatedTokens,
            RepairPromptLeanMode = promptPackage.RepairPromptLeanMode,
            DedicatedSkeletonUsed = promptPackage.DedicatedSkeletonUsed,
            DedicatedSkeletonId = promptPackage.DedicatedSkeletonId,
            DedicatedSkeletonRulesIncluded = promptPackage.DedicatedSkeletonRulesIncluded,
            ThirdWaveSkeletonUsed = promptPackage.ThirdWaveSkeletonUsed,
            ThirdWaveSkeletonId = promptPackage.ThirdWaveSkeletonId,
            ThirdWaveSkeletonBatch = promptPackage.ThirdWaveSkeletonBatch,
            LegacyGenericPromptBypassed = promptPackage.LegacyGenericPromptBypassed,
            SourceRegistryMicroWizardId = promptPackage.SourceRegistryMicroWizardId,
            LiveWizardId = promptPackage.LiveWizardId,
            RegistryMicroWizardIntentReceived = promptPackage.RegistryMicroWizardIntentReceived,
            IntendedSkeletonId = promptPackage.IntendedSkeletonId,
            SkeletonIntentSource = promptPackage.SkeletonIntentSource,
            ProficiencyProfileResolved = promptPackage.ProficiencyProfileResolved,
            ResolvedProficiencyProfileLabel = promptPackage.ResolvedProficiencyProfileLabel,
            ProficiencyProfileResolutionInputs = promptPackage.ProficiencyProfileResolutionInputs,
            DifferentiationAdjustmentApplied = promptPackage.DifferentiationAdjustmentApplied,
            ClassroomProficiencyReferenceIncluded = promptPackage.ClassroomProficiencyReferenceIncluded,
            ClassroomProficiencyReferenceTitles = promptPackage.ClassroomProficiencyReferenceTitles,
            SoldeRendsProfileResolved = GetBooleanParameter(request, "SoldeRendsProfileResolved"),
            AvailableSoldeRends = GetParameter(request, "AvailableSoldeRends") ?? string.Empty,
            ExcludedSoldeRends = GetParameter(request, "ExcludedSoldeRends") ?? string.Empty,
            SoldeRendsNote = GetParameter(request, "SoldeRendsNote") ?? string.Empty,
            SoldeRendsNoteIncluded = GetBooleanParameter(request, "SoldeRendsNoteIncluded"),
            SoldeRendsResolutionSource = GetParameter(request, "SoldeRendsResolutionSource") ?? string.Empty,
            SoldeRendsPromptBlockIncluded = GetBooleanParameter(request, "SoldeRendsPromptBlockIncluded"),
            ReviewTargetType = GetParameter(request, "ReviewTargetType") ?? string.Empty,
            EffectiveReviewTargetType = GetParameter(request, "EffectiveReviewTargetType") ?? string.Empty,
            EffectiveReviewTargetId = GetParameter(request, "EffectiveReviewTargetId") ?? string.Empty,
            EffectiveReviewTargetSource = GetParameter(request, "EffectiveReviewTargetSource") ?? string.Empty,
            TeachingLinksIgnoredForTeachingMaterialReview = GetBooleanParameter(request, "TeachingLinksIgnoredForTeachingMaterialReview"),
            LegacyTeachingLinksSelectionIgnored = GetBooleanParameter(request, "LegacyTeachingLinksSelectionIgnored"),
            LegacyMaterialToReviewSelectorRemoved = GetBooleanParameter(request, "LegacyMaterialToReviewSelectorRemoved"),
            ReviewTargetMetadataOnly = GetBooleanParameter(request, "ReviewTargetMetadataOnly"),
            ReviewWorksheetSectionCount = GetIntParameter(request, "ReviewWorksheetSectionCount") ?? 0,
            ReviewWorksheetResolvedContentSectionCount = GetIntParameter(request, "ReviewWorksheetResolvedContentSectionCount") ?? 0,
            ReviewWorksheetMaterialReferenceCount = GetIntParameter(request, "ReviewWorksheetMaterialReferenceCount") ?? 0,
            ReviewWorksheetSolutionAvailableCount = GetIntParameter(request, "ReviewWorksheetSolutionAvailableCount") ?? 0,
            ReviewWorksheetPackageHasContent = GetBooleanParameter(request, "ReviewWorksheetPackageHasContent"),
            ReviewLessonPhaseCount = GetIntParameter(request, "ReviewLessonPhaseCount") ?? 0,
            ReviewLessonDurationSum = GetIntParameter(request, "ReviewLessonDurationSum") ?? 0,
            ReviewLessonAttachmentCount = GetIntParameter(request, "ReviewLessonAttachmentCount") ?? 0,
            ReviewLessonPackageHasContent = GetBooleanParameter(request, "ReviewLessonPackageHasContent"),
            ReviewLessonTargetLessonId = GetParameter(request, "ReviewLessonTargetLessonId") ?? string.Empty,
            ReviewLessonTargetSequenceId = GetParameter(request, "ReviewLessonTargetSequenceId") ?? string.Empty,
            ReviewLessonIncludedPhaseCount = GetIntParameter(request, "ReviewLessonIncludedPhaseCount") ?? 0,
            ReviewLessonIncludedAttachmentCount = GetIntParameter(request, "ReviewLessonIncludedAttachmentCount") ?? 0,
            ReviewLessonNeighborLessonsExcludedCount = GetIntParameter(request, "ReviewLessonNeighborLessonsExcludedCount") ?? 0,
            ReviewLessonNeighborMaterialsExcludedCount = GetIntParameter(request, "ReviewLessonNeighborMaterialsExcludedCount") ?? 0,
            ReviewLessonScopeMode = GetParameter(request, "ReviewLessonScopeMode") ?? string.Empty,
            LessonReviewFinalPhaseIds = GetParameter(request, "LessonReviewFinalPhaseIds") ?? string.Empty,
            LessonReviewFinalPhaseDurationSum = GetIntParameter(request, "LessonReviewFinalPhaseDurationSum") ?? 0,
            LessonReviewFinalMaterialIds = GetParameter(request, "LessonReviewFinalMaterialIds") ?? string.Empty,
            LessonReviewRejectedForeignLessonIds = GetParameter(request, "LessonReviewRejectedForeignLessonIds") ?? string.Empty,
            LessonReviewRejectedWorksheetSectionCount = GetIntParameter(request, "LessonReviewRejectedWorksheetSectionCount") ?? 0,
            LessonReviewRejectedSequencePlanRowCount = GetIntParameter(request, "LessonReviewRejectedSequencePlanRowCount") ?? 0,
            LessonReviewPackageContainsWorksheetSections = GetBooleanParameter(request, "LessonReviewPackageContainsWorksheetSections"),
            LessonReviewPackageContainsPlanningWarnings = GetBooleanParameter(request, "LessonReviewPackageContainsPlanningWarnings"),
            LessonReviewDurationSource = GetParameter(request, "LessonReviewDurationSource") ?? string.Empty,
            LessonReviewGenericContextSuppressed = GetBooleanParameter(request, "LessonReviewGenericContextSuppressed"),
            ReviewPackagePreview = GetParameter(request, "ReviewPackageText") ?? string.Empty,
            TeachingMaterialReviewTargetType = GetParameter(request, "TeachingMaterialReviewTargetType")
                ?? GetParameter(request, "ReviewTargetType")
                ?? string.Empty,
            EffectiveProvider = GetParameter(request, "EffectiveProvider") ?? _provider.ProviderName,
            EffectiveModelName = GetParameter(request, "EffectiveModelName") ?? modelName,
            EffectiveTokenLimit = GetIntParameter(request, "EffectiveTokenLimit")
                ?? (options.MaxTokens > 0 ? options.MaxTokens : promptPackage.MaxOutputTokens),
            EffectiveContextRequirementEstimate = GetIntParameter(request, "EffectiveContextRequirementEstimate")
                ?? promptPackage.EstimatedInputTokens,
            ModelNotFoundSource = result.ErrorKind == AiErrorKind.ModelNotAvailable
                ? FirstNonEmpty(
                    GetParameter(request, "ModelNotFoundSource"),
                    result.ProviderDebugDetails,
                    "Provider response")
                : FirstNonEmpty(GetParameter(request, "ModelNotFoundSource"), "None"),
            ReviewPackageSectionCount = GetIntParameter(request, "ReviewPackageSectionCount") ?? 0,
            ReviewPackagePhaseCount = GetIntParameter(request, "ReviewPackagePhaseCount") ?? 0,
            ReviewPackageTokenEstimate = GetIntParameter(request, "ReviewPackageTokenEstimate") ?? 0,
            ReviewPackageMetadataOnly = GetBooleanParameter(request, "ReviewPackageMetadataOnly"),
            ReviewFocus = GetParameter(request, "ReviewFocus") ?? string.Empty,
            ReviewFocusNoteIncluded = GetBooleanParameter(request, "ReviewFocusNoteIncluded"),
            ReviewRevisionPathAvailable = IsReviewRevisionTarget(GetParameter(request, "ReviewTargetType")),
            ReviewRevisionTargetType = GetParameter(request, "ReviewTargetType") ?? string.Empty,
            ReviewRevisionTargetId = GetParameter(request, "EffectiveReviewTargetId") ?? string.Empty,
            ReviewRevisionReviewResultIdOrTimestamp = GetParameter(request, "ReviewRevisionReviewResultIdOrTimestamp") ?? string.Empty,
            ReviewRevisionActionAvailable = GetBooleanParameter(request, "ReviewRevisionActionAvailable"),
            ReviewRevisionCreatedCopyId = GetParameter(request, "ReviewRevisionCreatedCopyId") ?? string.Empty,
            ReviewGuidedRevision = GetBooleanParameter(request, "ReviewGuidedRevision"),
            ReviewGuidedRevisionSourceMaterialId = GetParameter(request, "ReviewGuidedRevisionSourceMaterialId") ?? string.Empty,
            ReviewGuidedRevisionOriginalMaterialIncluded = GetBooleanParameter(request, "ReviewGuidedRevisionOriginalMaterialIncluded"),
            ReviewGuidedRevisionInstructionsIncluded = GetBooleanParameter(request, "ReviewGuidedRevisionInstructionsIncluded"),
            ReviewGuidedRevisionContextMode = GetParameter(request, "ReviewGuidedRevisionContextMode") ?? string.Empty,
            ReviewGuidedRevisionRecoveredSourceContextCount = GetIntParameter(request, "ReviewGuidedRevisionRecoveredSourceContextCount") ?? 0,
            ReviewGuidedRevisionMetadataOnlySourceCount = GetIntParameter(request, "ReviewGuidedRevisionMetadataOnlySourceCount") ?? 0,
            ReviewGuidedRevisionSourceContextTitles = GetParameter(request, "ReviewGuidedRevisionSourceContextTitles") ?? string.Empty,
            LessonPlanDetailLevel = GetParameter(request, "LessonPlanDetailLevel") ?? string.Empty,
            LessonPlanDetailLevelPromptBlockIncluded = GetBooleanParameter(request, "LessonPlanDetailLevelPromptBlockIncluded"),
            LessonPlanVerbosityPromptBlockIncluded = GetBooleanParameter(request, "LessonPlanVerbosityPromptBlockIncluded"),
            ExpectedLessonPlanVerbosity = GetParameter(request, "ExpectedLessonPlanVerbosity") ?? string.Empty,
            LessonPlanExpectedStyle = GetParameter(request, "LessonPlanExpectedStyle") ?? string.Empty,
            LessonPlanTargetOutputTokensRange = GetParameter(request, "LessonPlanTargetOutputTokensRange") ?? string.Empty,
            WorksheetCreateLessonPlanFlyInUsed = GetBooleanParameter(request, "WorksheetCreateLessonPlanFlyInUsed"),
            SelectedLessonPlanDetailLevel = GetParameter(request, "SelectedLessonPlanDetailLevel") ?? string.Empty,
            LessonPlanDetailLevelEffective = GetParameter(request, "LessonPlanDetailLevelEffective") ?? GetParameter(request, "LessonPlanDetailLevel") ?? string.Empty,
            LessonPlanDetailLevelSource = GetParameter(request, "LessonPlanDetailLevelSource") ?? string.Empty,
            SoldeRendsOverrideDetected = GetBooleanParameter(request, "SoldeRendsOverrideDetected"),
            SoldeRendsOverrideConflicts = GetParameter(request, "SoldeRendsOverrideConflicts") ?? string.Empty,
            SoldeRendsExcludedMentionDetected = GetBooleanParameter(request, "SoldeRendsExcludedMentionDetected"),
            SoldeRendsUnlistedAdvancedAidDetected = GetBooleanParameter(request, "SoldeRendsUnlistedAdvancedAidDetected"),
            SoldeRendsWarningCount = GetIntParameter(request, "SoldeRendsWarningCount") ?? 0,
            SoldeRendsMentionedAids = GetParameter(request, "SoldeRendsMentionedAids") ?? string.Empty,
            LanguageComplexityInstruction = promptPackage.LanguageComplexityInstruction,
            SentenceComplexityInstruction = promptPackage.SentenceComplexityInstruction,
            QuestionComplexityInstruction = promptPackage.QuestionComplexityInstruction,
            AnswerComplexityInstruction = promptPackage.AnswerComplexityInstruction,
            CognitiveDemandInstruction = promptPackage.CognitiveDemandInstruction,
            TeacherConstraintsDetected = promptPackage.TeacherConstraintsDetected,
            ExplicitOutputLanguageRequested = promptPackage.ExplicitOutputLanguageRequested,
            ExplicitOutputLanguage = promptPackage.ExplicitOutputLanguage,
            OutputLanguageOverrideApplied = promptPackage.OutputLanguageOverrideApplied,
            OutputLanguageOverrideSource = promptPackage.OutputLanguageOverrideSource,
            OutputLanguageOverrideAppliedToSkeleton = promptPackage.OutputLanguageOverrideAppliedToSkeleton,
            OutputLanguageOverrideSkeleton = promptPackage.OutputLanguageOverrideSkeleton,
            SubjectLanguage = promptPackage.SubjectLanguage,
            TaskIntentPriorityBlockIncluded = promptPackage.TaskIntentPriorityBlockIncluded,
            TeacherInstructionsOverrideLearningObjective = promptPackage.TeacherInstructionsOverrideLearningObjective,
            LearningObjectiveUsedAsBackground = promptPackage.LearningObjectiveUsedAsBackground,
            SelectedLearningObjective = request.LearningObjective ?? string.Empty,
            SourceContextLength = sourceContextItems.Sum(item => item.Preview?.Length ?? 0),
            OutputSchemaIncluded = promptPackage.OutputSchemaTokens > 0,
            SpeakerPrepassEnabled = GetBooleanParameter(request, "SpeakerPrepassEnabled"),
            SpeakerPrepassMode = GetParameter(request, "SpeakerPrepassMode") ?? string.Empty,
            SpeakerPrepassDetectedSpeakers = GetParameter(request, "SpeakerPrepassDetectedSpeakers") ?? string.Empty,
            SpeakerPrepassTurnCount = GetIntParameter(request, "SpeakerPrepassTurnCount") ?? 0,
            SpeakerPrepassCanCreateWhoSaysWhat = GetBooleanParameter(request, "SpeakerPrepassCanCreateWhoSaysWhat"),
            SpeakerPrepassWarning = GetParameter(request, "SpeakerPrepassWarning") ?? string.Empty,
            SpeakerPrepassDebugSummary = GetParameter(request, "SpeakerPrepassDebugSummary") ?? string.Empty,
            WhoSaysWhatFallbackCandidateCount = GetIntParameter(request, "WhoSaysWhatCandidateCount") ?? 0,
            WhoSaysWhatFallbackWarning = GetParameter(request, "WhoSaysWhatFallbackWarning") ?? string.Empty,
            LeanPromptMode = request.PromptVerbosity == AiPromptVerbosity.Lean,
            ContextStateMutationAllowed = request.ContextStateMutationAllowed,
            ContextStateMutationCount = contextStateMutationCount,
            ContextStateMutationWarning = BuildContextStateMutationWarning(contextStateMutationCount),
            ContextStateBeforeSummary = BuildContextStateSummary(contextStateBefore),
            ContextStateAfterSummary = BuildContextStateSummary(contextStateAfter),
            ContextTaskIntent = effectiveContextIntent.ToString(),
            PromptContextItemsIncluded = sourceContextItems.Count,
            PromptContextItemsExcluded = contextBundle.Items.Count - sourceContextItems.Count,
            PromptCandidateFilterApplied = GetBooleanParameter(request, "PromptCandidateFilterApplied"),
            PromptCandidatesBeforeStateFilter = GetIntParameter(request, "PromptCandidatesBeforeStateFilter") ?? 0,
            PromptCandidatesAfterStateFilter = GetIntParameter(request, "PromptCandidatesAfterStateFilter") ?? 0,
            PromptCandidatesExcludedIgnoredCount = GetIntParameter(request, "PromptCandidatesExcludedIgnoredCount") ?? 0,
            PromptCandidatesExcludedPausedCount = GetIntParameter(request, "PromptCandidatesExcludedPausedCount") ?? 0,
            PromptExcludedMaterialTitles = GetParameter(request, "PromptExcludedMaterialTitles") ?? string.Empty,
            CandidateFilterAppliedToTaskKind = GetParameter(request, "CandidateFilterAppliedToTaskKind") ?? string.Empty,
            CandidateFilterAppliedAtFinalGate = GetBooleanParameter(request, "CandidateFilterAppliedAtFinalGate"),
            PauseScope = GetParameter(request, "PauseScope") ?? string.Empty,
            IgnoreScope = GetParameter(request, "IgnoreScope") ?? string.Empty,
            ContextItemStateResolutionSource = GetParameter(request, "ContextItemStateResolutionSource") ?? string.Empty,
            TimelineSourceContextIncluded = promptPackage.TimelineSourceContextIncluded,
            TimelineSourceContextItemCount = promptPackage.TimelineSourceContextItemCount,
            TimelineSourceContextTokenEstimate = promptPackage.TimelineSourceContextTokenEstimate,
            TimelineContextSelectionReason = promptPackage.TimelineContextSelectionReason,
            TimelineMode = promptPackage.TimelineMode,
            TimelineModeReason = promptPackage.TimelineModeReason,
            RepairUsedOriginalContext = request.IsRepairAttempt && (request.RepairUsedOriginalContext || request.PromptContextBundleOverride is not null),
            RepairExpandedContext = request.IsRepairAttempt && request.RepairExpandedContext,
            RepairOriginalIncludeSolutions = GetBooleanParameter(request, "OriginalIncludeSolutions"),
            RepairIncludeSolutions = GetBooleanParameter(request, "RepairIncludeSolutions"),
            RepairPreservedOutputOptions = GetBooleanParameter(request, "RepairPreservedOutputOptions"),
            ContextStateItems = contextStateItems,
            WorksheetContextPackaging = GetParameter(request, "WorksheetContextPackaging") ?? string.Empty,
            WorksheetMaterialCandidatesFound = GetIntParameter(request, "WorksheetMaterialCandidatesFound")
                ?? ParsePackagingCount(request, "Candidates"),
            WorksheetMaterialCandidatesIncluded = GetIntParameter(request, "WorksheetMaterialCandidatesIncluded")
                ?? ParsePackagingCount(request, "Included"),
            WorksheetMaterialCandidatesTruncated = GetIntParameter(request, "WorksheetMaterialCandidatesTruncated")
                ?? ParsePackagingCount(request, "Truncated"),
            WorksheetMaterialDescriptorTokens = GetIntParameter(request, "WorksheetMaterialDescriptorTokens")
                ?? ParsePackagingCount(request, "MaterialDescriptorTokens"),
            WorksheetContextStateMutationAllowed = false,
            WorksheetContextStateMutationCount = worksheetContextStateMutationCount,
            WorksheetContextStateMutationWarning = worksheetContextStateMutationCount > 0,
            WorksheetContextStateSummary = BuildWorksheetContextStateSummary(
                request,
                contextBundle,
                worksheetContextStateMutationCount),
            WorksheetSolutionContentIncluded = GetBooleanParameter(request, "WorksheetSolutionContentIncluded"),
            WorksheetUseOnlySelectedMaterial = GetBooleanParameter(request, "WorksheetUseOnlySelectedMaterial"),
            WorksheetPartialMaterialUsageSchemaIncluded = GetBooleanParameter(request, "WorksheetPartialMaterialUsageSchemaIncluded"),
            WorksheetDuplicateAvoidanceRuleIncluded = GetBooleanParameter(request, "WorksheetDuplicateAvoidanceRuleIncluded"),
            WorksheetActivityIntentPromptSectionIncluded = GetBooleanParameter(request, "WorksheetActivityIntentPromptSectionIncluded"),
            WorksheetRequestedActivityIntents = GetParameter(request, "RequestedActivityIntents") ?? string.Empty,
            WorksheetMaterialDescriptorsBuilt = GetBooleanParameter(request, "WorksheetMaterialDescriptorsBuilt"),
            WorksheetMaterialDescriptorCount = GetIntParameter(request, "WorksheetMaterialDescriptorCount")
                ?? ParsePackagingCount(request, "WorksheetMaterialDescriptorCount"),
            WorksheetDetectedMaterialKinds = GetParameter(request, "DetectedMaterialKinds") ?? string.Empty,
            WorksheetDescriptorConfidenceSummary = GetParameter(request, "DescriptorConfidenceSummary") ?? string.Empty,
            WorksheetRequestedActivityTypes = GetParameter(request, "RequestedWorksheetActivityTypes") ?? string.Empty,
            WorksheetMatchedMaterialKinds = GetParameter(request, "MatchedMaterialKinds") ?? string.Empty,
            WorksheetMissingRequestedMaterialKinds = GetParameter(request, "MissingRequestedMaterialKinds") ?? string.Empty,
            WorksheetSupportMaterialsAvailable = GetIntParameter(request, "SupportMaterialsAvailable")
                ?? ParsePackagingCount(request, "SupportMaterialsAvailable"),
            WorksheetExerciseMaterialsAvailable = GetIntParameter(request, "ExerciseMaterialsAvailable")
                ?? ParsePackagingCount(request, "ExerciseMaterialsAvailable"),
            WorksheetDescriptorPromptTokens = GetIntParameter(request, "WorksheetDescriptorPromptTokens")
                ?? ParsePackagingCount(request, "WorksheetDescriptorPromptTokens"),
            WorksheetMaterialTypeAwarenessVersion = GetParameter(request, "MaterialTypeAwarenessVersion") ?? string.Empty,
            WorksheetMaterialContextBudgetTokens = GetIntParameter(request, "WorksheetMaterialContextBudgetTokens") ?? 0,
            WorksheetAiOperationMode = GetParameter(request, "WorksheetAiOperationMode") ?? string.Empty,
            WorksheetExistingSectionCount = GetIntParameter(request, "WorksheetExistingSectionCount") ?? 0,
            WorksheetSelectedSectionIndex = GetIntParameter(request, "WorksheetSelectedSectionIndex") ?? -1,
            WorksheetReplaceExistingSections = GetBooleanParameter(request, "WorksheetReplaceExistingSections"),
            WorksheetAppendOnly = GetBooleanParameter(request, "WorksheetAppendOnly"),
            WorksheetUseAllMaterialsAsCandidatePool = GetBooleanParameter(request, "WorksheetUseAllMaterialsAsCandidatePool"),
            ExplicitTeacherRequestedAllMaterials = GetBooleanParameter(request, "ExplicitTeacherRequestedAllMaterials"),
            CandidatePoolExpanded = GetBooleanParameter(request, "CandidatePoolExpanded"),
            MaterialSelectionReason = GetParameter(request, "MaterialSelectionReason") ?? string.Empty,
            RequestedWorksheetSectionCount = GetIntParameter(request, "RequestedWorksheetSectionCount") ?? 0,
            WorksheetSectionPlanningNotesIncluded = GetBooleanParameter(request, "WorksheetSectionPlanningNotesIncluded"),
            WorksheetGeneratedSectionCount = GetIntParameter(request, "WorksheetGeneratedSectionCount") ?? 0,
            WorksheetSectionCountMismatch = GetBooleanParameter(request, "WorksheetSectionCountMismatch"),
            WorksheetRequestedItemLimitDetected = GetIntParameter(request, "WorksheetRequestedItemLimitDetected") ?? 0,
            WorksheetSectionItemLimitApplied = GetBooleanParameter(request, "WorksheetSectionItemLimitApplied"),
            WorksheetSectionsWithItemLimit = GetIntParameter(request, "WorksheetSectionsWithItemLimit") ?? 0,
            WorksheetSlicingReason = GetParameter(request, "WorksheetSlicingReason") ?? string.Empty,
            WorksheetGeneratedCustomSections = GetIntParameter(request, "WorksheetGeneratedCustomSections")
                ?? GetIntParameter(request, "CustomWorksheetSectionsGenerated") ?? 0,
            WorksheetGeneratedCustomSectionKinds = FirstNonEmpty(
                GetParameter(request, "WorksheetGeneratedCustomSectionKinds"),
                GetParameter(request, "GeneratedCustomSectionKinds")),
            WorksheetCustomSectionsSavedAsMaterials = GetBooleanParameter(request, "GeneratedCustomSectionSavedAsMaterial") != false ? 1 : 0,
            WorksheetExactMaterialMatchesAvailable = GetBooleanParameter(request, "WorksheetExactMaterialMatchesAvailable"),
            WorksheetExtraSectionsSuppressed = GetBooleanParameter(request, "WorksheetExtraSectionsSuppressed"),
            ExtraSectionsGenerated = GetIntParameter(request, "ExtraSectionsGenerated") ?? 0,
            WorksheetMaterialTypeClassificationEvidence = GetParameter(request, "WorksheetMaterialTypeClassificationEvidence") ?? string.Empty,
            WorksheetTimelineDetectedByMetadataOrStructure = GetBooleanParameter(request, "WorksheetTimelineDetectedByMetadataOrStructure"),
            WorksheetComparisonTableDetectedByMetadataOrStructure = GetBooleanParameter(request, "WorksheetComparisonTableDetectedByMetadataOrStructure"),
            WorksheetMaterialContextItems = ParseWorksheetMaterialDebugRows(
                GetParameter(request, "WorksheetMaterialDescriptorDebugRows")),
            WorksheetMaterialCandidateDecisions = ParseWorksheetMaterialCandidateDecisionRows(
                GetParameter(request, "WorksheetMaterialCandidateDecisionDebugRows")),
            WorksheetContextStateItems = worksheetContextStateItems,
            WorksheetCandidateMaterialIntents = ParseCandidateMaterialIntentRows(
                GetParameter(request, "CandidateMaterialActivityIntentDebugRows")),
            WorksheetSuggestedActivityMatches = ParseSuggestedActivityMatchRows(
                GetParameter(request, "SuggestedActivityMatchDebugRows")),
            WizardId = GetParameter(request, "WizardId"),
            MaterialType = GetParameter(request, "MaterialType"),
            RequestedItemCount = request.RequestedItemCount,
            SecondaryItemCount = request.SecondaryItemCount,
            IncludeStudentPage = outputParts.IncludeStudentPage,
            IncludeFocus = outputParts.IncludeFocus,
            FocusVisibleToStudents = outputParts.FocusVisibleToStudents,
            FocusVisibilityPolicy = GetParameter(request, "FocusVisibilityPolicy") ?? string.Empty,
            FocusRulesIncluded = outputParts.IncludeFocus,
            IncludeSolutions = outputParts.IncludeSolutions,
            IncludeTeacherNotes = outputParts.IncludeTeacherNotes,
            IncludeDidacticRemarks = outputParts.IncludeDidacticRemarks,
            ProduceDidacticRemarks = outputParts.ProduceDidacticRemarks,
            DidacticRemarksRequested = outputParts.IncludeDidacticRemarks,
            FocusRequested = outputParts.IncludeFocus,
            PromptSlimmedForNoDidacticRemarks = !outputParts.ProduceDidacticRemarks,
            CompletionTokenSavingsMode = !outputParts.ProduceDidacticRemarks
                ? "DidacticRemarksOff"
                : string.Empty,
            RequireFullSentenceAnswers = request.RequireFullSentenceAnswers,
            FullSentenceAnswerReason = request.FullSentenceAnswerReason,
            RequiredOutputParts = outputParts.RequiredPartsSummary,
            TextComprehensionRequestedTaskType = GetParameter(request, "TextComprehensionTaskType") ?? string.Empty,
            TextComprehensionRequestedTaskTypeRaw = GetParameter(request, "RequestedTaskTypeRaw") ?? string.Empty,
            TextComprehensionResolvedTaskType = GetParameter(request, "ResolvedTextComprehensionTaskType")
                ?? GetParameter(request, "TextComprehensionTaskType") ?? string.Empty,
            TextComprehensionTaskTypeResolutionReason = GetParameter(request, "TaskTypeResolutionReason") ?? string.Empty,
            TextComprehensionTrueFalseRulesIncluded = GetBooleanParameter(request, "TrueFalseRulesIncluded"),
            TextComprehensionQuestionsToTextRulesIncluded = GetBooleanParameter(request, "QuestionsToTextRulesIncluded"),
            RequestedListeningTaskTypeRaw = GetParameter(request, "RequestedListeningTaskTypeRaw") ?? string.Empty,
            ResolvedListeningTaskType = GetParameter(request, "ResolvedListeningTaskType") ?? string.Empty,
            ListeningTaskTypeResolutionReason = GetParameter(request, "ListeningTaskTypeResolutionReason") ?? string.Empty,
            ListeningSubtypeRulesIncluded = GetBooleanParameter(request, "ListeningSubtypeRulesIncluded"),
            ResolvedTargetLanguage = GetParameter(request, "ResolvedTargetLanguage") ?? string.Empty,
            ResolvedSubjectForLanguageContract = GetParameter(request, "ResolvedSubjectForLanguageContract") ?? string.Empty,
            ResolvedStudentTaskLanguage = GetParameter(request, "ResolvedStudentTaskLanguage") ?? string.Empty,
            ReviewGuidedRevisionLanguageSource = GetParameter(request, "ReviewGuidedRevisionLanguageSource") ?? string.Empty,
            PreviousWizardLanguageIgnored = GetBooleanParameter(request, "PreviousWizardLanguageIgnored"),
            ResolvedInstructionLanguage = GetParameter(request, "ResolvedInstructionLanguage") ?? string.Empty,
            ResolvedInstructionAddressingMode = GetParameter(request, "ResolvedInstructionAddressingMode") ?? request.AddressingMode ?? string.Empty,
            ResolvedInstructionFormality = GetParameter(request, "ResolvedInstructionFormality") ?? request.FormalityLevel ?? string.Empty,
            InstructionStyleContractIncluded = GetBooleanParameter(request, "InstructionStyleContractIncluded"),
            InstructionStyleExamplesIncluded = GetBooleanParameter(request, "InstructionStyleExamplesIncluded"),
            ResolvedTeacherLanguage = GetParameter(request, "ResolvedTeacherLanguage") ?? string.Empty,
            LanguageContractIncluded = GetBooleanParameter(request, "LanguageContractIncluded"),
            LanguageContractOverrideReason = GetParameter(request, "LanguageContractOverrideReason") ?? string.Empty,
            TeacherFacingLanguageResolved = promptPackage.TeacherFacingLanguageResolved,
            TeacherFacingLanguageSource = promptPackage.TeacherFacingLanguageSource,
            TeacherFacingLanguagePromptBlockIncluded = promptPackage.TeacherFacingLanguagePromptBlockIncluded,
            ExerciseLanguagePolicyReason = GetParameter(request, "ExerciseLanguagePolicyReason") ?? string.Empty,
            ExerciseLanguageRulesIncluded = GetBooleanParameter(request, "ExerciseLanguageRulesIncluded"),
            PreviousInvalidOutputIncludedInRepair = GetBooleanParameter(request, "PreviousInvalidOutputIncludedInRepair"),
            PreviousInvalidOutputSuppressedBecauseWrongLanguage = GetBooleanParameter(request, "PreviousInvalidOutputSuppressedBecauseWrongLanguage"),
            DetectedSpeakers = GetParameter(request, "DetectedSpeakers") ?? string.Empty,
            SpeakerCuePatternMatched = GetParameter(request, "SpeakerCuePatternMatched") ?? string.Empty,
            SpeakerCueCount = GetIntParameter(request, "SpeakerCueCount") ?? 0,
            ReflexiveVerbRestrictionSource = GetParameter(request, "ReflexiveVerbRestrictionSource") ?? string.Empty,
            RepairMode = GetParameter(request, "RepairMode") ?? string.Empty,
            PatchRepairReasons = GetParameter(request, "PatchRepairReasons") ?? string.Empty,
            PatchRepairTargetItems = GetParameter(request, "PatchRepairTargetItems") ?? string.Empty,
            PatchRepairPreservedExistingOutput = GetBooleanParameter(request, "PatchRepairPreservedExistingOutput"),
            PatchRepairAvailable = GetBooleanParameter(request, "PatchRepairAvailable"),
            PatchRepairEnabled = GetBooleanParameter(request, "PatchRepairEnabled"),
            PatchRepairSkippedReason = GetParameter(request, "PatchRepairSkippedReason") ?? string.Empty,
            SpeakerCueSourceTextAvailable = (GetIntParameter(request, "TextComprehensionPrimarySourceExcerptLength") ?? 0) > 0,
            ResolvedDifferentiationProfile = GetParameter(request, "ResolvedDifferentiationProfile") ?? string.Empty,
            DifferentiationRulesIncluded = GetBooleanParameter(request, "DifferentiationRulesIncluded"),
            DifferentiationEffectSummary = GetParameter(request, "DifferentiationEffectSummary") ?? string.Empty,
            TextComprehensionPrimarySourceContextItemId = GetParameter(request, "TextComprehensionPrimarySourceContextItemId") ?? string.Empty,
            TextComprehensionPrimarySourceTitle = GetParameter(request, "TextComprehensionPrimarySourceTitle") ?? string.Empty,
            TextComprehensionPrimarySourceStatus = GetParameter(request, "TextComprehensionPrimarySourceStatus") ?? string.Empty,
            TextComprehensionPrimarySourceExcerptLength = GetIntParameter(request, "TextComprehensionPrimarySourceExcerptLength") ?? 0,
            TextComprehensionUsableSourceContextCount = GetIntParameter(request, "TextComprehensionUsableSourceContextCount") ?? 0,
            SourceLikeMaterialCandidatesCount = GetIntParameter(request, "SourceLikeMaterialCandidatesCount") ?? 0,
            SourceLikeMaterialIncludedCount = GetIntParameter(request, "SourceLikeMaterialIncludedCount") ?? 0,
            SourceLikeMaterialTitles = GetParameter(request, "SourceLikeMaterialTitles") ?? string.Empty,
            SourceMaterialIdRecovered = GetBooleanParameter(request, "SourceMaterialIdRecovered"),
            SourceContextSkippedReason = GetParameter(request, "SourceContextSkippedReason") ?? string.Empty,
            TextComprehensionSourceContextItems = textComprehensionSourceContextItems,
            ThirdWaveSourceContextIncluded = promptPackage.ThirdWaveSourceContextIncluded,
            ThirdWaveSourceContextItemCount = promptPackage.ThirdWaveSourceContextItemCount,
            ThirdWaveSourceContextTitles = promptPackage.ThirdWaveSourceContextTitles,
            ThirdWaveSourceContextTokenEstimate = promptPackage.ThirdWaveSourceContextTokenEstimate,
            ThirdWaveSourceContextSelectionReason = promptPackage.ThirdWaveSourceContextSelectionReason,
            PrimarySourceContextTitle = promptPackage.PrimarySourceContextTitle,
            PrimarySourceContextOriginalCharCount = promptPackage.PrimarySourceContextOriginalCharCount,
            PrimarySourceContextIncludedCharCount = promptPackage.PrimarySourceContextIncludedCharCount,
            PrimarySourceContextTruncated = promptPackage.PrimarySourceContextTruncated,
            PrimarySourceContextTruncationStrategy = promptPackage.PrimarySourceContextTruncationStrategy,
            SourceContextBudgetTokens = promptPackage.SourceContextBudgetTokens,
            SourceContextUsedTokens = promptPackage.SourceContextUsedTokens,
            PromptConfiguredTokenLimit = promptPackage.PromptConfiguredTokenLimit,
            PromptEffectiveTokenLimit = promptPackage.PromptEffectiveTokenLimit,
            PromptReservedInstructionTokens = promptPackage.PromptReservedInstructionTokens,
            ConfiguredMaterialTokenLimit = GetIntParameter(request, "ConfiguredMaterialTokenLimit") ?? 0,
            EffectiveMaterialTokenLimit = GetIntParameter(request, "EffectiveMaterialTokenLimit") ?? 0,
            EffectivePromptInputBudget = GetIntParameter(request, "EffectivePromptInputBudget") ?? 0,
            ModelContextWindowAssumed = GetParameter(request, "ModelContextWindowAssumed") ?? string.Empty,
            TokenLimitSource = GetParameter(request, "TokenLimitSource") ?? string.Empty,
            TokenLimitClampReason = GetParameter(request, "TokenLimitClampReason") ?? string.Empty,
            FillInTheGapPromptEstimatedTokens = request.TaskKind == AiTaskKind.FillInTheGap ? promptPackage.EstimatedInputTokens : 0,
            FillInTheGapPromptFragmentsIncluded = request.TaskKind == AiTaskKind.FillInTheGap
                ? string.Join(", ", promptPackage.PromptFragmentsIncluded)
                : string.Empty,
            RequestedItemCountFromNumericInput = GetIntParameter(request, "RequestedItemCountFromNumericInput") ?? 0,
            SecondaryItemCountFromNumericInput = GetIntParameter(request, "SecondaryItemCountFromNumericInput"),
            CountInputClamped = GetBooleanParameter(request, "CountInputClamped"),
            CountInputClampReason = GetParameter(request, "CountInputClampReason") ?? string.Empty,
            CauseEffectSourceContextIncluded = promptPackage.CauseEffectSourceContextIncluded,
            ThesisEvidenceSourceContextIncluded = promptPackage.ThesisEvidenceSourceContextIncluded,
            FillInTheGapSourceContextItemCount = request.TaskKind == AiTaskKind.FillInTheGap ? sourceContextItems.Count : 0,
            FillInTheGapSourceContextRoleHints = request.TaskKind == AiTaskKind.FillInTheGap
                ? string.Join(", ", sourceContextItems
                    .Select(item => FirstNonEmpty(item.RoleHint, item.Area, item.RubricKey))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                : string.Empty,
            GapFillContextPollutionFilterApplied = GetBooleanParameter(request, "GapFillContextPollutionFilterApplied"),
            GapFillExcludedGeneratedMaterialCount = GetIntParameter(request, "GapFillExcludedGeneratedMaterialCount") ?? 0,
            GapFillExcludedPlaceholderCount = GetIntParameter(request, "GapFillExcludedPlaceholderCount") ?? 0,
            GapFillExcludedLanguageMismatchCount = GetIntParameter(request, "GapFillExcludedLanguageMismatchCount") ?? 0,
            GapFillIncludedContextTitles = GetParameter(request, "GapFillIncludedContextTitles") ?? string.Empty,
            GapFillSkippedContextTitles = GetParameter(request, "GapFillSkippedContextTitles") ?? string.Empty,
            GapFillSkippedContextReasons = GetParameter(request, "GapFillSkippedContextReasons") ?? string.Empty,
            ContextItemNames = sourceContextItems.Select(item => item.DisplayName).ToList(),
            ContextItems = MapDebugContextItems(contextBundle),
            CreatedAt = DateTime.UtcNow,
            Subject = request.Subject,
            GradeLevel = request.GradeLevel,
            SchoolYear = request.SchoolYear,
            Term = request.Term,
            InstitutionType = request.InstitutionType,
            PerformanceLevel = request.PerformanceLevel,
            InstructionLanguage = request.InstructionLanguage,
            AddressingMode = request.AddressingMode,
            FormalityLevel = request.FormalityLevel,
            ApproximateAgeRange = request.ApproximateAgeRange,
            ClassroomName = request.ClassroomName,
            SequenceName = request.SequenceTitle,
            LessonName = request.LessonTitle,
            LearningObjective = request.LearningObjective,
            EvaluationObjectives = request.EvaluationObjectives,
            GenerationLevelPolicySummary = generationLevelPolicy.ToDebugSummary(),
            GenerationLevelDetectedLevel = generationLevelPolicy.DetectionLevel,
            GenerationLevelDifficultyInterpretation = generationLevelPolicy.DifficultyInterpretation,
            GenerationLevelSubjectLanguage = generationLevelPolicy.SubjectLanguage,
            GenerationLevelStudentInstructionLanguage = generationLevelPolicy.StudentInstructionLanguage,
            GenerationLevelTeacherNotesLanguage = generationLevelPolicy.TeacherNotesLanguage,
            GenerationLevelSameAsSubjectSoftened = generationLevelPolicy.SameAsSubjectLanguageSoftened,
            GenerationLevelExplicitTargetLanguageOnlyOverride = generationLevelPolicy.ExplicitTargetLanguageOnlyOverride,
            GenerationLevelSourceContextPresent = generationLevelPolicy.SourceContextPresent,
            GenerationLevelListeningComprehensionLike = generationLevelPolicy.IsListeningComprehensionLike,
            Success = result.Success,
            ErrorKind = result.ErrorKind,
            ErrorMessage = result.ErrorMessage
        };
        // The snapshot is only returned; storing or showing it is left to the caller.
        return snapshot;
    }
}
