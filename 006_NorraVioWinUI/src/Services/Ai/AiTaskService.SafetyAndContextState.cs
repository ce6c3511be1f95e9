/*
 * Turns a safety-blocked AI request into a failed result that still carries a full debug snapshot,
 * and records the context manager's visible items so they can be compared across a generation run.
 * CaptureVisibleContextState reads the view model into a case-insensitive map keyed by item id.
 * MapContextStateItems merges a before map and an after map, as produced by that capture, with the
 * context bundle's planner decisions into one debug row per id, and uses ContextStateEquals to
 * flag changes. MapWorksheetContextStateItems reshapes those rows for worksheet debugging. The
 * blocked result reads the shared _provider only for its name; the capture reads
 * _contextManagerViewModel.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Ai;

public sealed partial class AiTaskService : IMaterialGenerationService
{
    /// <summary>
    /// Builds the failure for a request stopped before any prompt is sent, so every prompt-derived
    /// figure is a fixed placeholder. Request fields, provider options and named request parameters
    /// are copied through for the debug view. The prompt preview becomes a fixed notice when the
    /// request contains student data and is otherwise an empty string, so no prompt text is ever
    /// recorded here.
    /// </summary>
    private AiTaskResult CreateSafetyBlockedResult(AiTaskRequest request, AiProviderOptions options, string message)
    {
        // The policy is evaluated as if no source context existed, because no context is gathered
        // for a blocked request; its fields fill the GenerationLevel entries of the snapshot.
        var generationLevelPolicy = GenerationLevelPolicy.Evaluate(request, sourceContextPresent: false);
        // Part options supply the Include and Produce flags and the required-parts summary.
        // DidacticRemarksRequested copies IncludeDidacticRemarks, while
        // PromptSlimmedForNoDidacticRemarks and CompletionTokenSavingsMode follow
        // ProduceDidacticRemarks, so the two can disagree when remarks are included but not
        // produced.
        var partOptions = AiOutputPartOptions.FromRequest(request);
        // The same Success, ErrorKind and ErrorMessage values are written into the snapshot below
        // as well.
        var result = new AiTaskResult
        {
            Success = false,
            ErrorKind = AiErrorKind.SafetyBlocked,
            ErrorMessage = message,
            ProviderName = _provider.ProviderName,
        };
        // Placeholders: zero token estimate, zero context and mutation counts, empty item lists
        // and a "Not captured" state summary. Where GetParameter or GetIntParameter yields null,
        // an empty string or zero is stored instead. The timeout is rounded up, so 30.2 seconds is
        // reported as 31. Repair flags are true only when IsRepairAttempt is set;
        // RepairUsedOriginalContext is then also true when a context bundle override exists. The
        // worksheet summary is filled only for WorksheetGeneration and WorksheetSolutions, with
        // UseOnlySelected written as lower-case true or false. SpeakerCueSourceTextAvailable needs
        // an excerpt length above zero.
        var debugSnapshot = new AiDebugSnapshot
        {
            TaskKind = request.TaskKind,
            ProviderName = _provider.ProviderName,
            Endpoint = options.BaseUrl,
            ModelName = options.ModelName,
            AiProcessingMode = options.AiProcessingMode,
            PromptPreview = request.ContainsStudentData ? "Prompt preview hidden for student-data safety." : string.Empty,
            ContainsStudentData = request.ContainsStudentData,
            PrivacyPassCompleted = request.PrivacyPassCompleted,
            EndpointIsLocal = IsLocalEndpoint(options.BaseUrl),
            DataSafetyLevel = request.DataSafetyLevel,
            PrivacyPassReportId = request.PrivacyPassReportId,
            PrivacyWarningCount = CountPrivacyWarnings(request),
            StandardsPresent = GetBooleanParameter(request, "StandardsPresent"),
            StandardsMetadataOnly = GetBooleanParameter(request, "StandardsMetadataOnly"),
            SafetyDecision = message,
            EstimatedInputTokens = 0,
            MaxOutputTokens = options.MaxTokens,
            RequestTimeoutSeconds = (int)Math.Ceiling(options.Timeout.TotalSeconds),
            PromptFragmentsIncluded = string.Empty,
            PromptFragmentsSkippedAsIrrelevant = string.Empty,
            LeanPromptMode = request.PromptVerbosity == AiPromptVerbosity.Lean,
            ContextStateMutationAllowed = request.ContextStateMutationAllowed,
            ContextStateMutationCount = 0,
            ContextStateMutationWarning = string.Empty,
            ContextStateBeforeSummary = "Not captured; request was blocked before AI generation.",
            ContextStateAfterSummary = "Not captured; request was blocked before AI generation.",
            ContextTaskIntent = ResolveContextTaskIntent(request).ToString(),
            PromptContextItemsIncluded = 0,
            PromptContextItemsExcluded = 0,
            RepairUsedOriginalContext = request.IsRepairAttempt && (request.RepairUsedOriginalContext || request.PromptContextBundleOverride is not null),
            RepairExpandedContext = request.IsRepairAttempt && request.RepairExpandedContext,
            RepairOriginalIncludeSolutions = GetBooleanParameter(request, "OriginalIncludeSolutions"),
            RepairIncludeSolutions = GetBooleanParameter(request, "RepairIncludeSolutions"),
            RepairPreservedOutputOptions = GetBooleanParameter(request, "RepairPreservedOutputOptions"),
            ContextStateItems = Array.Empty<AiDebugContextStateItem>(),
            WorksheetContextPackaging = GetParameter(request, "WorksheetContextPackaging") ?? string.Empty,
            WorksheetContextStateMutationAllowed = false,
            WorksheetContextStateMutationCount = 0,
            WorksheetContextStateMutationWarning = false,
            WorksheetContextStateSummary = request.TaskKind is AiTaskKind.WorksheetGeneration or AiTaskKind.WorksheetSolutions
                ? $"WorksheetContextState: StateMutationAllowed=false; StateMutations=0; Candidates=0; IncludedInPrompt=0; UseOnlySelected={GetBooleanParameter(request, "WorksheetUseOnlySelectedMaterial").ToString().ToLowerInvariant()}."
                : string.Empty,
            WorksheetSolutionContentIncluded = GetBooleanParameter(request, "WorksheetSolutionContentIncluded"),
            WorksheetUseOnlySelectedMaterial = GetBooleanParameter(request, "WorksheetUseOnlySelectedMaterial"),
            WorksheetPartialMaterialUsageSchemaIncluded = GetBooleanParameter(request, "WorksheetPartialMaterialUsageSchemaIncluded"),
            WorksheetDuplicateAvoidanceRuleIncluded = GetBooleanParameter(request, "WorksheetDuplicateAvoidanceRuleIncluded"),
            WorksheetActivityIntentPromptSectionIncluded = GetBooleanParameter(request, "WorksheetActivityIntentPromptSectionIncluded"),
            WorksheetRequestedActivityIntents = GetParameter(request, "RequestedActivityIntents") ?? string.Empty,
            WorksheetMaterialContextBudgetTokens = GetIntParameter(request, "WorksheetMaterialContextBudgetTokens") ?? 0,
            WorksheetMaterialContextItems = ParseWorksheetMaterialDebugRows(GetParameter(request, "WorksheetMaterialDescriptorDebugRows")),
            WorksheetMaterialCandidateDecisions = ParseWorksheetMaterialCandidateDecisionRows(GetParameter(request, "WorksheetMaterialCandidateDecisionDebugRows")),
            WorksheetCandidateMaterialIntents = ParseCandidateMaterialIntentRows(GetParameter(request, "CandidateMaterialActivityIntentDebugRows")),
            WorksheetSuggestedActivityMatches = ParseSuggestedActivityMatchRows(GetParameter(request, "SuggestedActivityMatchDebugRows")),
            WizardId = GetParameter(request, "WizardId"),
            MaterialType = GetParameter(request, "MaterialType"),
            RequestedItemCount = request.RequestedItemCount,
            SecondaryItemCount = request.SecondaryItemCount,
            IncludeStudentPage = partOptions.IncludeStudentPage,
            IncludeFocus = partOptions.IncludeFocus,
            FocusVisibleToStudents = partOptions.FocusVisibleToStudents,
            FocusVisibilityPolicy = GetParameter(request, "FocusVisibilityPolicy") ?? string.Empty,
            IncludeSolutions = partOptions.IncludeSolutions,
            IncludeTeacherNotes = partOptions.IncludeTeacherNotes,
            IncludeDidacticRemarks = partOptions.IncludeDidacticRemarks,
            ProduceDidacticRemarks = partOptions.ProduceDidacticRemarks,
            DidacticRemarksRequested = partOptions.IncludeDidacticRemarks,
            FocusRequested = partOptions.IncludeFocus,
            PromptSlimmedForNoDidacticRemarks = !partOptions.ProduceDidacticRemarks,
            CompletionTokenSavingsMode = !partOptions.ProduceDidacticRemarks ? "DidacticRemarksOff" : string.Empty,
            RequireFullSentenceAnswers = request.RequireFullSentenceAnswers,
            FullSentenceAnswerReason = request.FullSentenceAnswerReason,
            RequiredOutputParts = partOptions.RequiredPartsSummary,
            RequestedListeningTaskTypeRaw = GetParameter(request, "RequestedListeningTaskTypeRaw") ?? string.Empty,
            ResolvedListeningTaskType = GetParameter(request, "ResolvedListeningTaskType") ?? string.Empty,
            ListeningTaskTypeResolutionReason = GetParameter(request, "ListeningTaskTypeResolutionReason") ?? string.Empty,
            ListeningSubtypeRulesIncluded = GetBooleanParameter(request, "ListeningSubtypeRulesIncluded"),
            ResolvedTargetLanguage = GetParameter(request, "ResolvedTargetLanguage") ?? string.Empty,
            ResolvedStudentTaskLanguage = GetParameter(request, "ResolvedStudentTaskLanguage") ?? string.Empty,
            ResolvedInstructionLanguage = GetParameter(request, "ResolvedInstructionLanguage") ?? string.Empty,
            ResolvedTeacherLanguage = GetParameter(request, "ResolvedTeacherLanguage") ?? string.Empty,
            LanguageContractIncluded = GetBooleanParameter(request, "LanguageContractIncluded"),
            LanguageContractOverrideReason = GetParameter(request, "LanguageContractOverrideReason") ?? string.Empty,
            TeacherFacingLanguageResolved = GetParameter(request, "TeacherFacingLanguageResolved") ?? string.Empty,
            TeacherFacingLanguageSource = GetParameter(request, "TeacherFacingLanguageSource") ?? string.Empty,
            TeacherFacingLanguagePromptBlockIncluded = GetBooleanParameter(request, "TeacherFacingLanguagePromptBlockIncluded"),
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
            ThirdWaveSourceContextIncluded = GetBooleanParameter(request, "ThirdWaveSourceContextIncluded"),
            ThirdWaveSourceContextItemCount = GetIntParameter(request, "ThirdWaveSourceContextItemCount") ?? 0,
            ThirdWaveSourceContextTitles = GetParameter(request, "ThirdWaveSourceContextTitles") ?? string.Empty,
            ThirdWaveSourceContextTokenEstimate = GetIntParameter(request, "ThirdWaveSourceContextTokenEstimate") ?? 0,
            ThirdWaveSourceContextSelectionReason = GetParameter(request, "ThirdWaveSourceContextSelectionReason") ?? string.Empty,
            CauseEffectSourceContextIncluded = GetBooleanParameter(request, "CauseEffectSourceContextIncluded"),
            ThesisEvidenceSourceContextIncluded = GetBooleanParameter(request, "ThesisEvidenceSourceContextIncluded"),
            ContextItemNames = Array.Empty<string>(),
            ContextItems = Array.Empty<AiDebugContextItem>(),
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
            Success = false,
            ErrorKind = AiErrorKind.SafetyBlocked,
            ErrorMessage = message,
            CreatedAt = DateTime.UtcNow,
        };
        // The snapshot is attached only after both objects are complete, and the result goes back
        // with Success false and ErrorKind SafetyBlocked.
        result.DebugSnapshot = debugSnapshot;
        return result;
    }

    /// <summary>
    /// Snapshots the visible context items as a map keyed by Id, ignoring case both when grouping
    /// and when looking up. If two visible items have ids that differ only in case, such as "Doc1"
    /// followed by "doc1", a single entry is kept under the key "Doc1", so ToDictionary never sees
    /// a duplicate key. The source kind is stored as text; the other captured fields keep their own
    /// types.
    /// </summary>
    private IReadOnlyDictionary<string, ContextStateSnapshotItem> CaptureVisibleContextState()
        => _contextManagerViewModel.GetVisibleContextItems()
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    // The first item in view-model order wins; later items with the same id are
                    // dropped.
                    var item = group.First();
                    return new ContextStateSnapshotItem(
                        item.Id,
                        item.DisplayName,
                        item.SourceKind.ToString(),
                        item.AvailabilityState,
                        item.UseMode,
                        item.ProcessingState,
                        item.ScopeKind,
                        item.RubricKey,
                        item.IsSelected);
                },
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Produces one debug row for each id found in either snapshot, sorted by display name ignoring
    /// case under the current culture. Planner decisions from the bundle only annotate rows and
    /// never add them: a bundle item whose id appears in neither snapshot produces no row.
    /// </summary>
    private static IReadOnlyList<AiDebugContextStateItem> MapContextStateItems(
        IReadOnlyDictionary<string, ContextStateSnapshotItem> contextStateBefore,
        IReadOnlyDictionary<string, ContextStateSnapshotItem> contextStateAfter,
        ContextBundle contextBundle)
    {
        // When both snapshots are empty, an empty list is returned without reading the bundle at
        // all.
        if (contextStateBefore.Count == 0 && contextStateAfter.Count == 0)
        {
            return Array.Empty<AiDebugContextStateItem>();
        }

        // Bundle items are indexed by ContextItemId ignoring case, with the first entry winning,
        // so a repeated planner entry cannot make ToDictionary throw and only the first decision
        // is reported.
        var plannedItems = contextBundle.Items
            .GroupBy(item => item.ContextItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Ids are merged and de-duplicated ignoring case. The sort name comes from the before
        // snapshot when the id is there; otherwise the id was taken, with its exact spelling, from
        // the after keys, so the indexer lookup on the after map succeeds.
        return contextStateBefore.Keys
            .Concat(contextStateAfter.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => contextStateBefore.TryGetValue(id, out var before) ? before.DisplayName : contextStateAfter[id].DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(id =>
            {
                // A TryGetValue miss leaves the variable null, and those nulls select the "Not
                // visible" texts, the "Not considered" decision and the default reason below.
                contextStateBefore.TryGetValue(id, out var before);
                contextStateAfter.TryGetValue(id, out var after);
                plannedItems.TryGetValue(id, out var plannedItem);
                // The title is taken through FirstNonEmpty over the before, after and planner
                // names in that order, while SourceKind comes only from the snapshots.
                // StateChanged negates ContextStateEquals, so an item present in only one snapshot
                // counts as changed.
                return new AiDebugContextStateItem
                {
                    Id = id,
                    Title = FirstNonEmpty(before?.DisplayName, after?.DisplayName, plannedItem?.DisplayName),
                    SourceKind = FirstNonEmpty(before?.SourceKind, after?.SourceKind),
                    UiStateBefore = before is null ? "Not visible before generation" : FormatContextUiState(before),
                    UiStateAfter = after is null ? "Not visible after generation" : FormatContextUiState(after),
                    PromptInclusionDecision = plannedItem is null ? "Not considered" : FormatPlannerDecision(plannedItem.InclusionDecision),
                    Reason = plannedItem?.Reason ?? "No prompt inclusion decision.",
                    StateChanged = !ContextStateEquals(before, after),
                };
            })
            .ToList();
    }

    /// <summary>
    /// Copies each row into the worksheet debug shape in the same order, leaving out UiStateAfter;
    /// StateChanged still reflects the comparison with the after snapshot.
    /// </summary>
    private static IReadOnlyList<AiDebugWorksheetContextStateItem> MapWorksheetContextStateItems(
        IReadOnlyList<AiDebugContextStateItem> contextStateItems)
        => contextStateItems
            .Select(item => new AiDebugWorksheetContextStateItem
            {
                Id = item.Id,
                Title = item.Title,
                SourceKind = item.SourceKind,
                UiStateBefore = item.UiStateBefore,
                PromptInclusionDecision = item.PromptInclusionDecision,
                Reason = item.Reason,
                StateChanged = item.StateChanged,
            })
            .ToList();

    /// <summary>
    /// Decides whether an item's captured state differs between two snapshots. ProcessingState is
    /// captured but not compared, so an item whose processing state alone changed counts as
    /// unchanged.
    /// </summary>
    private static bool ContextStateEquals(ContextStateSnapshotItem? before, ContextStateSnapshotItem? after)
    {
        // Two nulls are equal; exactly one null means the item appeared or disappeared, which
        // counts as a difference.
        if (before is null || after is null)
        {
            return before is null && after is null;
        }

        // The fields follow different case rules: Id and RubricKey ignore case, while DisplayName
        // and SourceKind are compared ordinally. For example, renaming "Notes" to "notes" is a
        // change, but a rubric key going from "A1" to "a1" is not.
        return string.Equals(before.Id, after.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(before.DisplayName, after.DisplayName, StringComparison.Ordinal)
            && string.Equals(before.SourceKind, after.SourceKind, StringComparison.Ordinal)
            && before.AvailabilityState == after.AvailabilityState
            && before.UseMode == after.UseMode
            && before.ScopeKind == after.ScopeKind
            && string.Equals(before.RubricKey, after.RubricKey, StringComparison.OrdinalIgnoreCase)
            && before.IsSelected == after.IsSelected;
    }
}
