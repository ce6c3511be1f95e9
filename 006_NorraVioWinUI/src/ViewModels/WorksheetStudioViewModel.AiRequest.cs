/*
 * Builds the AI task requests that the worksheet studio sends. One is a worksheet draft request
 * assembled from the view model's current fields, its material candidates and matches between
 * requested activity intents and material descriptors. The other is a worksheet-to-lesson-plan
 * request built from a planning package plus a classroom profile resolved by
 * _classroomSoldeRendsResolver. Both requests carry context in typed properties and in a
 * string-keyed Parameters map, where flags and counts are stored as strings. After a lesson plan
 * is generated, ValidateGeneratedSoldeRends checks the rows against a re-resolved profile and
 * writes its findings into the request and into LastAiDebugSnapshot. Small static helpers fold
 * warnings into status messages or into structured output.
 */
using System.Globalization;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Every derived value is computed up front and then placed into one object initializer. The
    /// candidate list is resolved once and reused, so the filter debug counts, the prompt materials
    /// and the decision debug rows all describe the same set of candidates.
    /// </summary>
    private AiTaskRequest BuildWorksheetAiTaskRequest()
    {
        var materialCandidates = ResolveGenerationMaterialCandidates();
        // Filter debug is built from the full candidate list before any filtering, so its before,
        // after and excluded counts reflect candidates that never reach the prompt.
        var candidateFilterDebug = BuildWorksheetPromptCandidateFilterDebug(materialCandidates);
        // Only candidates flagged IncludedInPrompt supply materials to the prompt. The unfiltered
        // total still goes to the descriptor builder as materialCandidates.Count.
        var promptMaterials = materialCandidates
            .Where(candidate => candidate.IncludedInPrompt)
            .Select(candidate => candidate.Material)
            .ToList();
        // Returns the compact material prompt text and three out values. The descriptors it
        // produces drive the later intent matching, the material counts and the Timeline and
        // ComparisonTable detection flags.
        var availableMaterials = BuildWorksheetMaterialDescriptorPrompt(
            promptMaterials,
            materialCandidates.Count,
            out var contextPackaging,
            out var descriptorDebugRows,
            out var worksheetMaterialDescriptors);
        // Decision rows pair each candidate, including excluded ones, with the descriptors built
        // for the prompt.
        var descriptorCandidateDebugRows = FormatWorksheetMaterialCandidateDecisionDebugRows(
            materialCandidates,
            worksheetMaterialDescriptors);
        // Intents are extracted from six teacher-facing text fields together. A requested activity
        // type mentioned in the title or the worksheet type counts just as one mentioned in the
        // instructions.
        var requestedIntents = _materialActivityIntentService.ExtractRequestedActivityIntents(new[]
        {
            GenerationInstructions,
            Notes,
            LearningObjectives,
            EvaluationObjectives,
            Title,
            WorksheetType
        });
        // A match whose IsMissing is false has a material behind it. exactMatchesAvailable below
        // is true when at least one such match exists.
        var suggestedMatches = _materialActivityIntentService.SuggestMatches(
            requestedIntents,
            worksheetMaterialDescriptors);
        var requestedIntentResult = FormatRequestedActivityIntents(requestedIntents);
        var suggestedMatchResult = FormatSuggestedActivityMatches(suggestedMatches);
        var candidateIntentDebugRows = FormatCandidateActivityIntentDebugRows(worksheetMaterialDescriptors);
        var suggestedMatchDebugRows = FormatSuggestedActivityMatchDebugRows(suggestedMatches);
        var detectedMaterialKinds = FormatDetectedMaterialKinds(worksheetMaterialDescriptors);
        var descriptorConfidenceSummary = FormatDescriptorConfidenceSummary(worksheetMaterialDescriptors);
        var matchedMaterialKinds = FormatMatchedMaterialKinds(
            suggestedMatches,
            worksheetMaterialDescriptors);
        var missingRequestedMaterialKinds = FormatMissingRequestedMaterialKinds(suggestedMatches);
        // The item limit is read only from GenerationInstructions and Notes. When none is detected
        // it is null and becomes an empty string in Parameters.
        var requestedWorksheetItemLimit = ExtractRequestedWorksheetItemLimit(new[]
        {
            GenerationInstructions,
            Notes
        });
        // The section count is nullable. Only a positive value turns SectionPreference into an
        // "exactly N" sentence: 3 gives "Use exactly 3 editable worksheet sections…", while null
        // or 0 gives the generic sentence.
        var requestedWorksheetSectionCount = TryGetRequestedWorksheetSectionCount();
        var worksheetSectionPlanningNotes = WorksheetSectionPlanningNotes.Trim();
        var effectiveWorksheetMode = ResolveEffectiveWorksheetAiOperationMode();
        var existingWorksheetSectionCount = WorksheetSections.Count;
        // The index is -1 when no section is selected. IndexOf also yields -1 if the selected
        // section is not in WorksheetSections.
        var selectedWorksheetSectionIndex = SelectedWorksheetSection == null
            ? -1
            : WorksheetSections.IndexOf(SelectedWorksheetSection);
        var explicitlyRequestedAllMaterials = TeacherExplicitlyRequestedAllMaterials(new[]
        {
            GenerationInstructions,
            Notes
        });
        // Extra sections are allowed when the teacher's text allows them, or in ReplaceWorksheet
        // mode when no activity intents were requested. For example, a replace with blank
        // instructions allows them, but a replace that asks for one specific activity type does
        // not.
        var extraSectionsAllowed = TeacherExplicitlyAllowsExtraSections(new[]
        {
            GenerationInstructions,
            Notes
        }) || (effectiveWorksheetMode == WorksheetAiOperationMode.ReplaceWorksheet && requestedIntents.Count == 0);
        var exactMatchesAvailable = suggestedMatches.Any(match => !match.IsMissing);
        // Custom generation is the negation of a forbid check over the same two fields, so it
        // stays allowed unless the text forbids invented sections.
        var customGenerationAllowed = !TeacherForbidsInventedSections(new[]
        {
            GenerationInstructions,
            Notes
        });
        // A descriptor that is both a student task and support material counts only as support.
        // The exercise count excludes it, so no descriptor is counted in both totals.
        var supportMaterialsAvailable = worksheetMaterialDescriptors.Count(descriptor => descriptor.IsSupportMaterial);
        var exerciseMaterialsAvailable = worksheetMaterialDescriptors.Count(descriptor => descriptor.IsStudentTask && !descriptor.IsSupportMaterial);
        var promptEstimatedTokens = EstimatePromptTokens(availableMaterials);
        // A title is sent only when the matching id is non-blank. The loaded entity's title is
        // preferred over the name field shown in the view.
        var selectedSequenceTitle = string.IsNullOrWhiteSpace(SequenceId)
            ? null
            : FirstNonEmpty(_loadedSequence?.Title, SequenceName);
        var selectedLessonTitle = string.IsNullOrWhiteSpace(LessonId)
            ? null
            : FirstNonEmpty(_loadedLesson?.Title, LessonName);

        // Prompt verbosity is fixed to Lean, and ContainsStudentData and AllowExternalProvider are
        // always false for this task. Parameter values are strings, so booleans appear as "True"
        // or "False", and several counts use the invariant culture. Keys for generated-section
        // counts, item-limit slicing and extra or custom sections are set to fixed initial values
        // ("0", "False" or empty) that nothing in this method changes. TargetGroup falls back to
        // "General learners" when GradeLevel is empty. PointsPerAnswerOverride defaults to 1 when
        // null.
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.WorksheetDraft,
            PromptVerbosity = AiPromptVerbosity.Lean,
            ClassroomId = ClassroomId,
            SequenceId = SequenceId,
            LessonId = LessonId,
            WorksheetId = WorksheetId,
            UserInstructions = FirstNonEmpty(GenerationInstructions, Notes),
            LearningObjective = LearningObjectives,
            EvaluationObjectives = EvaluationObjectives,
            Subject = Subject,
            TargetGroup = FirstNonEmpty(GradeLevel, "General learners"),
            ClassroomName = HasClassroom ? ClassroomName : null,
            GradeLevel = GradeLevel,
            InstitutionType = InstitutionType,
            PerformanceLevel = PerformanceLevel,
            InstructionLanguage = _loadedClassroom?.InstructionLanguage,
            AddressingMode = _loadedClassroom?.AddressingMode,
            FormalityLevel = _loadedClassroom?.FormalityLevel,
            SchoolYear = SelectedSchoolYear,
            Term = SelectedTerm,
            SequenceTitle = selectedSequenceTitle,
            LessonTitle = selectedLessonTitle,
            ApproximateAgeRange = CreateApproximateAgeRange(GradeLevel),
            OutputFormat = WorksheetType,
            IncludeSolutions = IncludeSolutions,
            IncludeTeacherNotes = IncludeTeacherNotes,
            ContainsStudentData = false,
            AllowExternalProvider = false,
            Parameters =
            {
                ["GenerationContextSource"] = "ActiveContext",
                ["WorksheetType"] = WorksheetType,
                ["LanguageEducationMode"] = _loadedClassroom?.LanguageEducationMode ?? string.Empty,
                ["WorksheetTitle"] = Title,
                ["LengthMinutes"] = LengthMinutes,
                ["AvailableMaterialTitles"] = BuildAvailableMaterialTitles(promptMaterials),
                ["AvailableMaterials"] = availableMaterials,
                ["WorksheetMaterialCandidatesCompact"] = availableMaterials,
                ["WorksheetContextPackaging"] = contextPackaging,
                ["WorksheetMaterialDescriptorDebugRows"] = descriptorDebugRows,
                ["WorksheetMaterialCandidateDecisionDebugRows"] = descriptorCandidateDebugRows,
                ["RequestedActivityIntents"] = requestedIntentResult,
                ["WorksheetMaterialDescriptorsBuilt"] = (worksheetMaterialDescriptors.Count > 0).ToString(),
                ["WorksheetMaterialDescriptorCount"] = worksheetMaterialDescriptors.Count.ToString(),
                ["DetectedMaterialKinds"] = detectedMaterialKinds,
                ["DescriptorConfidenceSummary"] = descriptorConfidenceSummary,
                ["RequestedWorksheetActivityTypes"] = requestedIntentResult,
                ["RequestedWorksheetSectionCount"] = requestedWorksheetSectionCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                ["WorksheetPointsPerAnswer"] = (PointsPerAnswerOverride ?? 1).ToString(CultureInfo.InvariantCulture),
                ["WorksheetSectionPlanningNotes"] = worksheetSectionPlanningNotes,
                ["WorksheetSectionPlanningNotesIncluded"] = (!string.IsNullOrWhiteSpace(worksheetSectionPlanningNotes)).ToString(),
                ["WorksheetGeneratedSectionCount"] = "0",
                ["WorksheetSectionCountMismatch"] = "False",
                ["MatchedMaterialKinds"] = matchedMaterialKinds,
                ["MissingRequestedMaterialKinds"] = missingRequestedMaterialKinds,
                ["SupportMaterialsAvailable"] = supportMaterialsAvailable.ToString(),
                ["ExerciseMaterialsAvailable"] = exerciseMaterialsAvailable.ToString(),
                ["WorksheetDescriptorPromptTokens"] = promptEstimatedTokens.ToString(),
                ["WorksheetMaterialTypeClassificationEvidence"] = FormatClassificationEvidence(worksheetMaterialDescriptors),
                ["WorksheetTimelineDetectedByMetadataOrStructure"] = worksheetMaterialDescriptors.Any(descriptor => descriptor.DetectedMaterialKind == "Timeline" && (descriptor.ClassificationMetadataMatched || descriptor.ClassificationStructureMatched)).ToString(),
                ["WorksheetComparisonTableDetectedByMetadataOrStructure"] = worksheetMaterialDescriptors.Any(descriptor => descriptor.DetectedMaterialKind == "ComparisonTable" && (descriptor.ClassificationMetadataMatched || descriptor.ClassificationStructureMatched)).ToString(),
                ["MaterialTypeAwarenessVersion"] = "v1",
                ["CandidateMaterialActivityIntentDebugRows"] = candidateIntentDebugRows,
                ["SuggestedActivityMatches"] = suggestedMatchResult,
                ["SuggestedActivityMatchDebugRows"] = suggestedMatchDebugRows,
                ["WorksheetActivityIntentPromptSectionIncluded"] = (!string.IsNullOrWhiteSpace(requestedIntentResult)).ToString(),
                ["WorksheetMaterialContextBudgetTokens"] = WorksheetMaterialDescriptorBudgetTokens.ToString(),
                ["WorksheetUseOnlySelectedMaterial"] = (!UseAllAvailableMaterials && SelectedAvailableMaterial is not null).ToString(),
                ["WorksheetAiOperationMode"] = effectiveWorksheetMode.ToString(),
                ["WorksheetExistingSectionCount"] = existingWorksheetSectionCount.ToString(),
                ["WorksheetSelectedSectionIndex"] = selectedWorksheetSectionIndex.ToString(),
                ["WorksheetReplaceExistingSections"] = (effectiveWorksheetMode == WorksheetAiOperationMode.ReplaceWorksheet).ToString(),
                ["WorksheetAppendOnly"] = (effectiveWorksheetMode is WorksheetAiOperationMode.AppendSections
                    or WorksheetAiOperationMode.InsertAfterSelectedSection
                    or WorksheetAiOperationMode.GenerateActivityFromContext).ToString(),
                ["WorksheetExistingSectionsSummary"] = BuildExistingWorksheetSectionsPrompt(),
                ["WorksheetSelectedSectionSummary"] = BuildSelectedWorksheetSectionPrompt(),
                ["WorksheetUseAllMaterialsAsCandidatePool"] = UseAllAvailableMaterials.ToString(),
                ["ExplicitTeacherRequestedAllMaterials"] = explicitlyRequestedAllMaterials.ToString(),
                ["CandidatePoolExpanded"] = UseAllAvailableMaterials.ToString(),
                ["MaterialSelectionReason"] = UseAllAvailableMaterials
                    ? "All available materials are candidates only; exact requested types still dominate selection."
                    : "Only the selected material is considered unless context-selected materials are explicitly included.",
                ["WorksheetRequestedItemLimitDetected"] = requestedWorksheetItemLimit?.ToString() ?? string.Empty,
                ["WorksheetSectionItemLimitApplied"] = "False",
                ["WorksheetSectionsWithItemLimit"] = "0",
                ["WorksheetSlicingReason"] = string.Empty,
                ["MissingRequestedMaterialKinds"] = missingRequestedMaterialKinds,
                ["CustomWorksheetSectionsGenerated"] = "0",
                ["GeneratedCustomSectionKinds"] = string.Empty,
                ["GeneratedCustomSectionSavedAsMaterial"] = SaveGeneratedSectionsAsMaterials.ToString(),
                ["ExtraSectionsAllowed"] = extraSectionsAllowed.ToString(),
                ["ExtraSectionsGenerated"] = "0",
                ["WorksheetExtraSectionsSuppressed"] = "False",
                ["WorksheetExactMaterialMatchesAvailable"] = exactMatchesAvailable.ToString(),
                ["WorksheetCustomGenerationAllowed"] = customGenerationAllowed.ToString(),
                ["WorksheetSolutionContentIncluded"] = "False",
                ["WorksheetPartialMaterialUsageSchemaIncluded"] = "True",
                ["WorksheetDuplicateAvoidanceRuleIncluded"] = "True",
                ["PromptCandidateFilterApplied"] = "True",
                ["PromptCandidatesBeforeStateFilter"] = candidateFilterDebug.BeforeCount.ToString(CultureInfo.InvariantCulture),
                ["PromptCandidatesAfterStateFilter"] = candidateFilterDebug.AfterCount.ToString(CultureInfo.InvariantCulture),
                ["PromptCandidatesExcludedIgnoredCount"] = candidateFilterDebug.ExcludedIgnoredCount.ToString(CultureInfo.InvariantCulture),
                ["PromptCandidatesExcludedPausedCount"] = candidateFilterDebug.ExcludedPausedCount.ToString(CultureInfo.InvariantCulture),
                ["PromptExcludedMaterialTitles"] = candidateFilterDebug.ExcludedTitles,
                ["CandidateFilterAppliedToTaskKind"] = AiTaskKind.WorksheetDraft.ToString(),
                ["CandidateFilterAppliedAtFinalGate"] = "True",
                ["PauseScope"] = "Session",
                ["IgnoreScope"] = "TaskOrContext",
                ["ContextItemStateResolutionSource"] = "VisibleWorksheetMaterialCandidates",
                ["SectionPreference"] = requestedWorksheetSectionCount is > 0
                    ? $"Use exactly {requestedWorksheetSectionCount.Value} editable worksheet sections with concise instructions and classroom-ready tasks."
                    : "Use editable worksheet sections with concise instructions and classroom-ready tasks."
            }
        };
    }

    /// <summary>
    /// Copies the context ids carried by a request back onto the view model. A null id becomes an
    /// empty string, which keeps the IsNullOrWhiteSpace checks used for titles consistent.
    /// </summary>
    private void ApplyGenerationContextOwnership(AiTaskRequest request)
    {
        ClassroomId = request.ClassroomId ?? string.Empty;
        SequenceId = request.SequenceId ?? string.Empty;
        LessonId = request.LessonId ?? string.Empty;
    }

    /// <summary>
    /// Provider options are always created for the WorksheetDraft task kind.
    /// </summary>
    private AiProviderOptions BuildAiProviderOptions()
    {
        return _aiProviderOptionsFactory.CreateForTask(AiTaskKind.WorksheetDraft);
    }
    /// <summary>
    /// Teacher instructions are built before the profile because the resolver receives them
    /// together with the loaded classroom. Unlike the draft request, sequence and lesson titles
    /// come straight from SequenceName and LessonName, without consulting the loaded entities.
    /// Parameters are filled after construction, and the profile's keys are written last.
    /// </summary>
    private AiTaskRequest BuildWorksheetToLessonPlanAiTaskRequest(WorksheetToLessonPlanningPackage package)
    {
        var teacherInstructions = BuildWorksheetToLessonTeacherInstructions();
        var soldeRendsProfile = _classroomSoldeRendsResolver.Resolve(_loadedClassroom, teacherInstructions);
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.WorksheetToLessonPlan,
            ClassroomId = ClassroomId,
            SequenceId = SequenceId,
            LessonId = LessonId,
            UserInstructions = teacherInstructions,
            LearningObjective = LearningObjectives,
            EvaluationObjectives = EvaluationObjectives,
            Subject = Subject,
            TargetGroup = FirstNonEmpty(GradeLevel, "General learners"),
            ClassroomName = HasClassroom ? ClassroomName : null,
            GradeLevel = GradeLevel,
            InstitutionType = InstitutionType,
            PerformanceLevel = PerformanceLevel,
            InstructionLanguage = _loadedClassroom?.InstructionLanguage,
            AddressingMode = _loadedClassroom?.AddressingMode,
            FormalityLevel = _loadedClassroom?.FormalityLevel,
            SchoolYear = SelectedSchoolYear,
            Term = SelectedTerm,
            SequenceTitle = string.IsNullOrWhiteSpace(SequenceId) ? null : SequenceName,
            LessonTitle = string.IsNullOrWhiteSpace(LessonId) ? null : LessonName,
            ApproximateAgeRange = CreateApproximateAgeRange(GradeLevel),
            OutputFormat = "Structured editable lesson plan rows",
            IncludeSolutions = false,
            IncludeTeacherNotes = true,
            ContainsStudentData = false,
            AllowExternalProvider = false
        };

        // The lesson length falls back in order: target lesson length, then worksheet
        // LengthMinutes, then "45". For example, a blank target with LengthMinutes "50" yields
        // "50".
        request.Parameters["WorksheetTitle"] = EmptyToDefault(Title, "Untitled worksheet");
        request.Parameters["LessonLengthMinutes"] = FirstNonEmpty(
            LessonPlanTargetLengthMinutes,
            LengthMinutes,
            "45");
        request.Parameters["WorksheetToLessonPlanningPackage"] = package.Text;
        // The section count comes from the view model's current WorksheetSections, not from the
        // package. The material counts and token estimate below come from the package.
        request.Parameters["WorksheetToLessonSectionCount"] = WorksheetSections.Count
            .ToString(CultureInfo.InvariantCulture);
        request.Parameters["WorksheetToLessonReferencedMaterialCount"] = package.ReferencedMaterials.Count
            .ToString(CultureInfo.InvariantCulture);
        request.Parameters["WorksheetToLessonContextMaterialCount"] = package.ContextMaterials.Count
            .ToString(CultureInfo.InvariantCulture);
        request.Parameters["WorksheetToLessonContextIncluded"] = package.ContextIncluded.ToString();
        request.Parameters["WorksheetToLessonPromptEstimatedTokens"] = package.EstimatedTokens
            .ToString(CultureInfo.InvariantCulture);
        request.Parameters["WorksheetToLessonMaterialsIncludedByKind"] = package.MaterialsIncludedByKind;
        // The same detail level is recorded under three keys (here and at 278–279). Expected
        // verbosity, style and output token range are all derived from that single value.
        request.Parameters["LessonPlanDetailLevel"] = SelectedLessonPlanDetailLevel.ToString();
        request.Parameters["LessonPlanDetailLevelPromptBlockIncluded"] = "True";
        request.Parameters["LessonPlanVerbosityPromptBlockIncluded"] = "True";
        request.Parameters["ExpectedLessonPlanVerbosity"] = ResolveExpectedLessonPlanVerbosity(SelectedLessonPlanDetailLevel);
        request.Parameters["LessonPlanExpectedStyle"] = ResolveLessonPlanExpectedStyle(SelectedLessonPlanDetailLevel);
        request.Parameters["LessonPlanTargetOutputTokensRange"] = ResolveLessonPlanTargetOutputTokensRange(SelectedLessonPlanDetailLevel);
        request.Parameters["WorksheetCreateLessonPlanFlyInUsed"] = _worksheetCreateLessonPlanFlyInUsed.ToString();
        request.Parameters["SelectedLessonPlanDetailLevel"] = SelectedLessonPlanDetailLevel.ToString();
        request.Parameters["LessonPlanDetailLevelEffective"] = SelectedLessonPlanDetailLevel.ToString();
        // The source is "FlyIn" only when the create-lesson-plan fly-in flag is set, and
        // "Preference" otherwise.
        request.Parameters["LessonPlanDetailLevelSource"] = _worksheetCreateLessonPlanFlyInUsed ? "FlyIn" : "Preference";
        ApplySoldeRendsProfileToRequest(request, soldeRendsProfile);

        return request;
    }
    /// <summary>
    /// Produces labelled lines joined by newlines and skips blank fields. With only Notes set to "
    /// Focus on verbs ", the result is "Worksheet notes: Focus on verbs". When all three fields are
    /// blank the result is an empty string.
    /// </summary>
    private string BuildWorksheetToLessonTeacherInstructions()
    {
        var parts = new List<string>();
        AddInstructionPart(parts, "Worksheet generation instructions", GenerationInstructions);
        AddInstructionPart(parts, "Worksheet notes", Notes);
        AddInstructionPart(parts, "Lesson planning note", LessonPlanCreationInstructions);
        return string.Join(Environment.NewLine, parts);
    }

    private static void AddInstructionPart(List<string> parts, string label, string? value)
    {
        // Whitespace-only values are skipped. Kept values are trimmed after the label is added.
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Flattens the resolved profile into string parameters. Aid lists and conflicts are joined
    /// with ", ", so an empty list becomes an empty string.
    /// </summary>
    private static void ApplySoldeRendsProfileToRequest(
        AiTaskRequest request,
        ClassroomSoldeRendsProfile profile)
    {
        request.Parameters["SoldeRendsProfileResolved"] = profile.IsResolved.ToString();
        request.Parameters["AvailableSoldeRends"] = string.Join(", ", profile.AvailableAids);
        request.Parameters["ExcludedSoldeRends"] = string.Join(", ", profile.ExcludedAids);
        request.Parameters["SoldeRendsNote"] = profile.Note;
        request.Parameters["SoldeRendsNoteIncluded"] = (!string.IsNullOrWhiteSpace(profile.Note)).ToString();
        request.Parameters["SoldeRendsResolutionSource"] = profile.ResolutionSource;
        request.Parameters["SoldeRendsPromptBlockIncluded"] = profile.PromptBlockIncluded.ToString();
        request.Parameters["SoldeRendsOverrideDetected"] = profile.OverrideDetected.ToString();
        request.Parameters["SoldeRendsOverrideConflicts"] = string.Join(", ", profile.OverrideConflicts);
        request.Parameters["SoldeRendsPromptBlock"] = profile.PromptReadyText;
    }

    /// <summary>
    /// Re-resolves the profile from the request's UserInstructions instead of reusing the one
    /// resolved at build time. For a lesson-plan request those instructions are the same teacher
    /// text that was used then. Validation results are written into the request parameters and,
    /// when a debug snapshot exists, mirrored onto it. The returned warnings let the caller append
    /// a summary to its status message.
    /// </summary>
    private IReadOnlyList<string> ValidateGeneratedSoldeRends(
        AiTaskRequest request,
        IReadOnlyList<LessonPlanItem> generatedRows)
    {
        var profile = _classroomSoldeRendsResolver.Resolve(_loadedClassroom, request.UserInstructions);
        var validation = _classroomSoldeRendsResolver.ValidateGeneratedPlan(profile, generatedRows);
        request.Parameters["SoldeRendsExcludedMentionDetected"] = validation.ExcludedMentionDetected.ToString();
        request.Parameters["SoldeRendsUnlistedAdvancedAidDetected"] = validation.UnlistedAdvancedAidDetected.ToString();
        request.Parameters["SoldeRendsWarningCount"] = validation.WarningCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["SoldeRendsMentionedAids"] = string.Join(", ", validation.MentionedAids);
        // The snapshot is optional. When it is null the findings live only in the request
        // parameters.
        if (LastAiDebugSnapshot != null)
        {
            LastAiDebugSnapshot.SoldeRendsExcludedMentionDetected = validation.ExcludedMentionDetected;
            LastAiDebugSnapshot.SoldeRendsUnlistedAdvancedAidDetected = validation.UnlistedAdvancedAidDetected;
            LastAiDebugSnapshot.SoldeRendsWarningCount = validation.WarningCount;
            LastAiDebugSnapshot.SoldeRendsMentionedAids = string.Join(", ", validation.MentionedAids);
            LastAiDebugSnapshot.SoldeRendsWarnings = string.Join(Environment.NewLine, validation.Warnings);
        }

        return validation.Warnings;
    }

    /// <summary>
    /// Appends only the first warning. For example, "Plan created." with warnings ["A", "B"]
    /// becomes "Plan created. Warning: A".
    /// </summary>
    private static string AppendSoldeRendsWarningSummary(string message, IReadOnlyList<string> warnings)
    {
        return warnings.Count == 0
            ? message
            : $"{message} Warning: {warnings[0]}";
    }

    /// <summary>
    /// Appends the phase-mapping warning after a single space, exactly as given. A blank warning
    /// leaves the message unchanged.
    /// </summary>
    private static string AppendLessonPlanMappingWarningSummary(
        string message,
        LessonPlanPhaseMappingDiagnostics diagnostics)
    {
        return string.IsNullOrWhiteSpace(diagnostics.PhaseMappingWarning)
            ? message
            : $"{message} {diagnostics.PhaseMappingWarning}";
    }

    /// <summary>
    /// Same shape as the mapping helper, but the warning is trimmed before it is appended.
    /// </summary>
    private static string AppendLessonPlanVerbosityWarningSummary(string message, string warning)
    {
        return string.IsNullOrWhiteSpace(warning)
            ? message
            : $"{message} {warning.Trim()}";
    }

    /// <summary>
    /// Skips blank warnings and creates the Warnings list on first use. A warning is added only if
    /// no existing entry equals it ignoring case, and it is stored trimmed.
    /// </summary>
    private static void AddLessonPlanWarning(AiStructuredLessonPlanOutput output, string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return;
        }

        output.Warnings ??= new List<string>();
        if (!output.Warnings.Any(existing => string.Equals(existing, warning, StringComparison.OrdinalIgnoreCase)))
        {
            output.Warnings.Add(warning.Trim());
        }
    }
}
