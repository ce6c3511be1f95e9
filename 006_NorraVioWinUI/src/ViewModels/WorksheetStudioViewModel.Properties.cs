/*
 * Holds the bindable state behind a worksheet editing screen: the AI generate/stop controls, a
 * developer-only debug panel built from the last AI debug snapshot, the loaded classroom, sequence
 * and lesson context, and the current material and section selections. Most settable properties
 * store into a backing field through SetProperty. Only when the value actually changes do they
 * raise change notifications for the read-only properties derived from them, so bound controls
 * re-read those getters. Derived properties hold no state of their own and recompute from the
 * backing fields on every read. BuildSparkleTeachingContext gathers the loaded context and the
 * current sections into one context object on demand.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Only the class itself can set this. A change re-notifies the generate button's enabled
    /// state, text and tooltip together, so the button re-reads its full state when a stop request
    /// starts or ends.
    /// </summary>
    public bool IsCancellationRequested
    {
        get => _isCancellationRequested;
        private set
        {
            if (SetProperty(ref _isCancellationRequested, value))
            {
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonText));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonToolTip));
            }
        }
    }

    /// <summary>
    /// Enabled unless a stop is already pending. While AI is busy the button acts as Stop, so it
    /// stays enabled regardless of selection. When idle, the two section-targeting modes (insert after and
    /// improve) need a selected section, and every other mode is always allowed.
    /// </summary>
    public bool CanGenerateWithEldeNor =>
        !IsCancellationRequested
        && ((IsAiBusy
                || (SelectedWorksheetAiOperationMode != WorksheetAiOperationMode.InsertAfterSelectedSection
                    && SelectedWorksheetAiOperationMode != WorksheetAiOperationMode.ImproveSelectedSection))
            || SelectedWorksheetSection is not null);

    /// <summary>
    /// The text and tooltip follow IsAiBusy alone. The same button reads "Stop" while a run is
    /// active and "Generate with AI" otherwise.
    /// </summary>
    public string GenerateEldeNorButtonText => IsAiBusy ? "Stop" : "Generate with AI";
    public string GenerateEldeNorButtonToolTip => IsAiBusy ? "Stop AI generation" : "Generate worksheet sections with AI";
    /// <summary>
    /// These two visibilities are always opposite, so exactly one of the generate and stop buttons
    /// is shown at a time.
    /// </summary>
    public Visibility GenerateEldeNorButtonVisibility => IsAiBusy ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StopEldeNorButtonVisibility => IsAiBusy ? Visibility.Visible : Visibility.Collapsed;

    public string AiGenerationStatusText
    {
        get => _aiGenerationStatusText;
        set => SetProperty(ref _aiGenerationStatusText, value);
    }

    /// <summary>
    /// All AiDebug*Text getters read this snapshot on every access. They only update on screen when
    /// change notifications are raised after the snapshot is replaced, which is why the setter
    /// raises them only on an actual change.
    /// </summary>
    public AiDebugSnapshot? LastAiDebugSnapshot
    {
        get => _lastAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _lastAiDebugSnapshot, value))
            {
                // Keeps the flag in step with the snapshot: assigning null clears it and any
                // non-null snapshot sets it.
                HasAiDebugSnapshot = value is not null;
                RaisePropertyChanged(nameof(AiDebugVisibility));
                RaiseAiDebugDisplayPropertiesChanged();
            }
        }
    }

    /// <summary>
    /// The setter is public, so the flag can also be set directly. Any change re-evaluates the
    /// debug panel's visibility.
    /// </summary>
    public bool HasAiDebugSnapshot
    {
        get => _hasAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _hasAiDebugSnapshot, value))
                RaisePropertyChanged(nameof(AiDebugVisibility));
        }
    }

    public string AiPromptPreviewText
    {
        get => _aiPromptPreviewText;
        set => SetProperty(ref _aiPromptPreviewText, value);
    }

    /// <summary>
    /// The parse status feeds AiDebugStructuredParseText, so that text is re-notified whenever the
    /// status changes.
    /// </summary>
    public string LastStructuredParseStatus
    {
        get => _lastStructuredParseStatus;
        set
        {
            if (SetProperty(ref _lastStructuredParseStatus, value))
                RaisePropertyChanged(nameof(AiDebugStructuredParseText));
        }
    }

    /// <summary>
    /// The setter is private. A change also re-notifies the warning's visibility, which is derived
    /// from this text.
    /// </summary>
    public string SourceUsageWarningText
    {
        get => _sourceUsageWarningText;
        private set
        {
            if (SetProperty(ref _sourceUsageWarningText, value))
                RaisePropertyChanged(nameof(SourceUsageWarningVisibility));
        }
    }

    /// <summary>
    /// Whitespace-only text counts as empty. For example, "  " collapses the warning, and any
    /// visible character shows it.
    /// </summary>
    public Visibility SourceUsageWarningVisibility =>
        string.IsNullOrWhiteSpace(SourceUsageWarningText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Gate for the debug panel. Changing it re-evaluates AiDebugVisibility.
    /// </summary>
    public bool DeveloperDebugAuthorized
    {
        get => _developerDebugAuthorized;
        set
        {
            if (SetProperty(ref _developerDebugAuthorized, value))
                RaisePropertyChanged(nameof(AiDebugVisibility));
        }
    }

    /// <summary>
    /// Both conditions must hold. An authorized developer with no snapshot yet still sees the panel
    /// collapsed, and so does an unauthorized user with a snapshot.
    /// </summary>
    public Visibility AiDebugVisibility =>
        DeveloperDebugAuthorized && HasAiDebugSnapshot ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With no snapshot, the null-conditional yields null and the label keeps an empty value, for
    /// example "Provider: ". The same holds for the other single-field rows below.
    /// </summary>
    public string AiDebugProviderText => $"Provider: {LastAiDebugSnapshot?.ProviderName}";
    public string AiDebugEndpointText => $"Endpoint: {LastAiDebugSnapshot?.Endpoint}";
    public string AiDebugModelText => $"Model: {LastAiDebugSnapshot?.ModelName}";
    public string AiDebugTaskText => $"Task: {LastAiDebugSnapshot?.TaskKind}";
    /// <summary>
    /// A missing snapshot falls back to 0 through ??, so this row reads "Estimated input tokens: 0"
    /// rather than an empty value.
    /// </summary>
    public string AiDebugEstimatedTokensText => $"Estimated input tokens: {LastAiDebugSnapshot?.EstimatedInputTokens ?? 0}";
    public string AiDebugMaxOutputTokensText
    {
        get
        {
            // The snapshot is read once into a local, so all three numbers on this line come from
            // the same snapshot even if the property is replaced mid-read.
            var snapshot = LastAiDebugSnapshot;
            if (snapshot is null)
                return "Requested max output tokens: 0; Effective max output tokens: 0; Resolved context size: 0";

            return $"Requested max output tokens: {snapshot.RequestedMaxOutputTokens}; Effective max output tokens: {snapshot.EffectiveMaxOutputTokens}; Resolved context size: {snapshot.ResolvedContextSize}";
        }
    }

    public string AiDebugResultText => $"Result: {LastAiDebugSnapshot?.ResultStatus}";
    public string AiDebugSubjectText => $"Subject: {LastAiDebugSnapshot?.Subject}";
    public string AiDebugGradeLevelText => $"Grade level: {LastAiDebugSnapshot?.GradeLevel}";
    public string AiDebugSchoolYearText => $"School year: {LastAiDebugSnapshot?.SchoolYear}";
    public string AiDebugTermText => $"Term: {LastAiDebugSnapshot?.Term}";
    public string AiDebugInstitutionTypeText => $"Institution type: {LastAiDebugSnapshot?.InstitutionType}";
    public string AiDebugPerformanceLevelText => $"Performance level: {LastAiDebugSnapshot?.PerformanceLevel}";
    public string AiDebugApproximateAgeRangeText => $"Approximate age range: {LastAiDebugSnapshot?.ApproximateAgeRange}";
    public string AiDebugClassroomText => $"Classroom: {LastAiDebugSnapshot?.ClassroomName}";
    public string AiDebugSequenceText => $"Sequence: {LastAiDebugSnapshot?.SequenceName}";
    public string AiDebugLessonText => $"Lesson: {LastAiDebugSnapshot?.LessonName}";
    public string AiDebugLearningObjectiveText => $"Learning objective: {LastAiDebugSnapshot?.LearningObjective}";
    public string AiDebugEvaluationObjectivesText => $"Evaluation objectives: {LastAiDebugSnapshot?.EvaluationObjectives}";
    public string AiDebugResultMessageText => $"Result message: {LastAiDebugSnapshot?.ErrorMessage}";
    /// <summary>
    /// This row is a constant. It reads "Yes" whether or not a snapshot exists.
    /// </summary>
    public string AiDebugStructuredOutputText => "Structured output requested: Yes";
    /// <summary>
    /// A blank or whitespace status is replaced by "Structured parse: Not run" before the text is
    /// passed to AppendLessonPlanMappingDebugText.
    /// </summary>
    public string AiDebugStructuredParseText
        => AppendLessonPlanMappingDebugText(string.IsNullOrWhiteSpace(LastStructuredParseStatus) ? "Structured parse: Not run" : LastStructuredParseStatus);
    /// <summary>
    /// Comparing with true treats both a missing snapshot and a false flag as "false".
    /// </summary>
    public string AiDebugLeanPromptText => $"Lean prompt mode: {(LastAiDebugSnapshot?.LeanPromptMode == true ? "true" : "false")}";
    /// <summary>
    /// Builds one line per fixed entry, joined with Environment.NewLine. One line per partial-usage
    /// section is then appended through Concat. A null snapshot gives the single line "Worksheet
    /// context packaging: n/a". Blank text fields fall back to "n/a" or "none". An empty collection
    /// gives a "none" line; otherwise a header line is followed by one formatted row per item. A
    /// requested section count of 0 or below reads "AI decides", while 3 reads "Requested worksheet
    /// section count: 3".
    /// </summary>
    public string AiDebugWorksheetPackagingText
        => LastAiDebugSnapshot is null
            ? "Worksheet context packaging: n/a"
            : string.Join(
                Environment.NewLine,
                (new[]
                {
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetContextPackaging) ? "Worksheet context packaging: n/a" : LastAiDebugSnapshot.WorksheetContextPackaging,
                    $"Worksheet AI operation mode: {LastAiDebugSnapshot.WorksheetAiOperationMode}",
                    LastAiDebugSnapshot.RequestedWorksheetSectionCount > 0 ? $"Requested worksheet section count: {LastAiDebugSnapshot.RequestedWorksheetSectionCount}" : "Requested worksheet section count: AI decides",
                    $"Worksheet section planning notes included: {LastAiDebugSnapshot.WorksheetSectionPlanningNotesIncluded}",
                    $"Worksheet generated section count: {LastAiDebugSnapshot.WorksheetGeneratedSectionCount}",
                    $"Worksheet section count mismatch: {LastAiDebugSnapshot.WorksheetSectionCountMismatch}",
                    $"Existing worksheet section count: {LastAiDebugSnapshot.WorksheetExistingSectionCount}",
                    $"Selected worksheet section index: {LastAiDebugSnapshot.WorksheetSelectedSectionIndex}",
                    $"Replace existing sections: {LastAiDebugSnapshot.WorksheetReplaceExistingSections}",
                    $"Append/insert only: {LastAiDebugSnapshot.WorksheetAppendOnly}",
                    $"Use all materials as candidate pool: {LastAiDebugSnapshot.WorksheetUseAllMaterialsAsCandidatePool}",
                    $"Explicit teacher requested all materials: {LastAiDebugSnapshot.ExplicitTeacherRequestedAllMaterials}",
                    $"Candidate pool expanded: {LastAiDebugSnapshot.CandidatePoolExpanded}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.MaterialSelectionReason) ? "Material selection reason: n/a" : $"Material selection reason: {LastAiDebugSnapshot.MaterialSelectionReason}",
                    $"Worksheet requested item limit detected: {LastAiDebugSnapshot.WorksheetRequestedItemLimitDetected}",
                    $"Worksheet section item limit applied: {LastAiDebugSnapshot.WorksheetSectionItemLimitApplied}",
                    $"Worksheet sections with item limit: {LastAiDebugSnapshot.WorksheetSectionsWithItemLimit}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetSlicingReason) ? "Worksheet slicing reason: n/a" : $"Worksheet slicing reason: {LastAiDebugSnapshot.WorksheetSlicingReason}",
                    $"Worksheet generated custom sections: {LastAiDebugSnapshot.WorksheetGeneratedCustomSections}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetGeneratedCustomSectionKinds) ? "Worksheet generated custom section kinds: n/a" : $"Worksheet generated custom section kinds: {LastAiDebugSnapshot.WorksheetGeneratedCustomSectionKinds}",
                    $"Worksheet custom sections saved as materials: {LastAiDebugSnapshot.WorksheetCustomSectionsSavedAsMaterials}",
                    $"Exact material matches available: {LastAiDebugSnapshot.WorksheetExactMaterialMatchesAvailable}",
                    $"Extra sections suppressed: {LastAiDebugSnapshot.WorksheetExtraSectionsSuppressed}",
                    $"Worksheet clear all sections used: {LastAiDebugSnapshot.WorksheetClearAllSectionsUsed}",
                    $"Cleared section count: {LastAiDebugSnapshot.ClearedSectionCount}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetMaterialTypeClassificationEvidence)
                        ? "Material type classification evidence: n/a"
                        : $"Material type classification evidence: {LastAiDebugSnapshot.WorksheetMaterialTypeClassificationEvidence}",
                    $"Timeline detected by metadata/structure: {LastAiDebugSnapshot.WorksheetTimelineDetectedByMetadataOrStructure}",
                    $"Comparison table detected by metadata/structure: {LastAiDebugSnapshot.WorksheetComparisonTableDetectedByMetadataOrStructure}",
                    $"Partial material schema included: {LastAiDebugSnapshot.WorksheetPartialMaterialUsageSchemaIncluded}",
                    $"Duplicate avoidance rule included: {LastAiDebugSnapshot.WorksheetDuplicateAvoidanceRuleIncluded}",
                    $"Activity intent prompt section included: {LastAiDebugSnapshot.WorksheetActivityIntentPromptSectionIncluded}",
                    $"Material type awareness version: {LastAiDebugSnapshot.WorksheetMaterialTypeAwarenessVersion}",
                    $"Worksheet material descriptors built: {LastAiDebugSnapshot.WorksheetMaterialDescriptorsBuilt}",
                    $"Worksheet material descriptor count: {LastAiDebugSnapshot.WorksheetMaterialDescriptorCount}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetDetectedMaterialKinds) ? "Detected material kinds: none" : $"Detected material kinds: {LastAiDebugSnapshot.WorksheetDetectedMaterialKinds}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetDescriptorConfidenceSummary) ? "Descriptor confidence summary: n/a" : $"Descriptor confidence summary: {LastAiDebugSnapshot.WorksheetDescriptorConfidenceSummary}",
                    $"Support materials available: {LastAiDebugSnapshot.WorksheetSupportMaterialsAvailable}",
                    $"Exercise materials available: {LastAiDebugSnapshot.WorksheetExerciseMaterialsAvailable}",
                    $"Worksheet descriptor prompt tokens: {LastAiDebugSnapshot.WorksheetDescriptorPromptTokens}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetMatchedMaterialKinds) ? "Matched material kinds: none" : $"Matched material kinds: {LastAiDebugSnapshot.WorksheetMatchedMaterialKinds}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetMissingRequestedMaterialKinds) ? "Missing requested material kinds: none" : $"Missing requested material kinds: {LastAiDebugSnapshot.WorksheetMissingRequestedMaterialKinds}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetContextStateSummary) ? "WorksheetContextState: Not recorded." : LastAiDebugSnapshot.WorksheetContextStateSummary,
                    LastAiDebugSnapshot.WorksheetContextStateMutationWarning ? "Warning: Unexpected Context Manager state mutation during Worksheet generation." : "Context Manager state mutated: false",
                    LastAiDebugSnapshot.WorksheetContextStateItems.Count == 0 ? "Worksheet context state rows: none" : $"Worksheet context state rows:{Environment.NewLine}{string.Join(Environment.NewLine, LastAiDebugSnapshot.WorksheetContextStateItems.Select(FormatContextStateDebugRow))}",
                    LastAiDebugSnapshot.WorksheetMaterialCandidateDecisions.Count == 0 ? "Worksheet material candidate decisions: none" : $"Worksheet material candidate decisions:{Environment.NewLine}{string.Join(Environment.NewLine, LastAiDebugSnapshot.WorksheetMaterialCandidateDecisions.Select(FormatMaterialCandidateDecisionDebugRow))}",
                    string.IsNullOrWhiteSpace(LastAiDebugSnapshot.WorksheetRequestedActivityIntents) ? "Requested activity intents: none" : $"Requested activity intents:{Environment.NewLine}{LastAiDebugSnapshot.WorksheetRequestedActivityIntents}",
                    LastAiDebugSnapshot.WorksheetCandidateMaterialIntents.Count == 0 ? "Candidate material intents: none" : $"Candidate material intents:{Environment.NewLine}{string.Join(Environment.NewLine, LastAiDebugSnapshot.WorksheetCandidateMaterialIntents.Select(FormatCandidateIntentDebugRow))}",
                    LastAiDebugSnapshot.WorksheetSuggestedActivityMatches.Count == 0 ? "Suggested activity matches: none" : $"Suggested activity matches:{Environment.NewLine}{string.Join(Environment.NewLine, LastAiDebugSnapshot.WorksheetSuggestedActivityMatches.Select(FormatActivityMatchDebugRow))}"
                }).Concat(LastAiDebugSnapshot.WorksheetPartialMaterialUsageSections.Select(FormatPartialUsageDebugRow)));

    /// <summary>
    /// These classroom and lesson context values have private setters, so only this class assigns
    /// them. Bound views are notified through SetProperty.
    /// </summary>
    public bool HasClassroom
    {
        get => _hasClassroom;
        private set => SetProperty(ref _hasClassroom, value);
    }

    public string ClassroomName
    {
        get => _classroomName;
        private set => SetProperty(ref _classroomName, value);
    }

    public string ClassroomContextText
    {
        get => _classroomContextText;
        private set => SetProperty(ref _classroomContextText, value);
    }

    /// <summary>
    /// Read straight from the loaded classroom, with an empty string when none is loaded. It raises
    /// no change notification of its own.
    /// </summary>
    public string InstructionLanguage => _loadedClassroom?.InstructionLanguage ?? string.Empty;

    public string Subject
    {
        get => _subject;
        private set => SetProperty(ref _subject, value);
    }

    public string GradeLevel
    {
        get => _gradeLevel;
        private set => SetProperty(ref _gradeLevel, value);
    }

    public string InstitutionType
    {
        get => _institutionType;
        private set => SetProperty(ref _institutionType, value);
    }

    public string PerformanceLevel
    {
        get => _performanceLevel;
        private set => SetProperty(ref _performanceLevel, value);
    }

    public string SequenceName
    {
        get => _sequenceName;
        private set => SetProperty(ref _sequenceName, value);
    }

    public string LessonName
    {
        get => _lessonName;
        private set => SetProperty(ref _lessonName, value);
    }

    /// <summary>
    /// Gathers the current editor state into a fresh SparkleTeachingContext on each call. Nothing
    /// is cached, so the result reflects the values at the moment of the call.
    /// </summary>
    public SparkleTeachingContext BuildSparkleTeachingContext()
    {
        // Sections are ordered by SortOrder. Each one is rendered as its non-blank Title,
        // Instructions and Content joined by " — ", and sections with all three blank are dropped.
        // The rest are joined with "\n". For example, Title "Warm-up", blank Instructions and
        // Content "List 3 verbs" become "Warm-up — List 3 verbs".
        var currentSections = string.Join(
            "\n",
            WorksheetSections
                .OrderBy(section => section.SortOrder)
                .Select(section => string.Join(" — ", new[] { section.Title, section.Instructions, section.Content }
                    .Where(value => !string.IsNullOrWhiteSpace(value))))
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        // The summary is capped at the first 1800 characters. A long text is cut at that point,
        // possibly in the middle of a section.
        if (currentSections.Length > 1800)
            currentSections = currentSections[..1800];

        // Titles are only sent when their source is present. ClassroomName requires HasClassroom,
        // SequenceTitle requires a non-blank SequenceId, and LessonTitle requires a non-blank
        // LessonId; otherwise each is null. SequenceDescription falls back to the sequence notes
        // only when DescriptionText is null, not when it is an empty string.
        // OtherRelevantMaterialSettings stays null when no section produced text.
        return new SparkleTeachingContext
        {
            ClassroomName = HasClassroom ? ClassroomName : null,
            Subject = Subject,
            Grade = GradeLevel,
            ClassroomDescription = _loadedClassroom?.Notes,
            SequenceTitle = !string.IsNullOrWhiteSpace(SequenceId) ? SequenceName : null,
            SequenceDescription = _loadedSequence?.DescriptionText ?? _loadedSequence?.Notes,
            SequenceLearningObjectives = _loadedSequence?.GoalText,
            LessonTitle = !string.IsNullOrWhiteSpace(LessonId) ? LessonName : null,
            LessonDescription = _loadedLesson?.Notes,
            LessonLearningObjectives = _loadedLesson?.LearningObjectives,
            MaterialType = _worksheetType,
            MaterialTitle = Title,
            Ideas = GenerationInstructions,
            OtherRelevantMaterialSettings = string.IsNullOrWhiteSpace(currentSections)
                ? null
                : $"Current worksheet sections: {currentSections}"
        };
    }

    /// <summary>
    /// ApplySelectedSequenceOption runs only when the selection actually changes. Assigning the
    /// same option again does nothing.
    /// </summary>
    public SequenceSelectionItem? SelectedSequenceOption
    {
        get => _selectedSequenceOption;
        set
        {
            if (SetProperty(ref _selectedSequenceOption, value))
                ApplySelectedSequenceOption();
        }
    }

    /// <summary>
    /// ApplySelectedLessonOption likewise runs only on a real change of the selected lesson option.
    /// </summary>
    public LessonSelectionItem? SelectedLessonOption
    {
        get => _selectedLessonOption;
        set
        {
            if (SetProperty(ref _selectedLessonOption, value))
                ApplySelectedLessonOption();
        }
    }

    /// <summary>
    /// The add-to-worksheet command's enabled state depends on this selection, so it is re-notified
    /// on every change.
    /// </summary>
    public Material? SelectedAvailableMaterial
    {
        get => _selectedAvailableMaterial;
        set
        {
            if (SetProperty(ref _selectedAvailableMaterial, value))
                RaisePropertyChanged(nameof(CanAddSelectedMaterialToWorksheet));
        }
    }

    /// <summary>
    /// The help text and CanGenerateWithEldeNor both depend on the selection, because the
    /// insert-after and improve modes require a selected section. All three derived values are
    /// re-notified together.
    /// </summary>
    public WorksheetSection? SelectedWorksheetSection
    {
        get => _selectedWorksheetSection;
        set
        {
            if (SetProperty(ref _selectedWorksheetSection, value))
            {
                RaisePropertyChanged(nameof(HasSelectedWorksheetSection));
                RaisePropertyChanged(nameof(SelectedWorksheetAiOperationHelpText));
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
            }
        }
    }

    /// <summary>
    /// Both values are plain null checks on the current selections. They refresh through
    /// notifications raised by the corresponding setters.
    /// </summary>
    public bool HasSelectedWorksheetSection => SelectedWorksheetSection is not null;
    public bool CanAddSelectedMaterialToWorksheet => SelectedAvailableMaterial is not null;

    public bool HasAvailableMaterials
    {
        get => _hasAvailableMaterials;
        private set => SetProperty(ref _hasAvailableMaterials, value);
    }

    public string AvailableMaterialsStatusText
    {
        get => _availableMaterialsStatusText;
        private set => SetProperty(ref _availableMaterialsStatusText, value);
    }

    /// <summary>
    /// Nothing is stored here. The getter looks up the option whose Value matches the current mode
    /// and returns null if the list has none. The setter writes the option's Value through to
    /// SelectedWorksheetAiOperationMode.
    /// </summary>
    public WorksheetAiOperationModeOption? SelectedWorksheetAiOperationModeOption
    {
        get => WorksheetAiOperationModeOptions.FirstOrDefault(option => option.Value == SelectedWorksheetAiOperationMode);
        set
        {
            // A null from the binding is ignored, leaving the current mode unchanged instead of
            // clearing it.
            if (value is null) return;

            SelectedWorksheetAiOperationMode = value.Value;
        }
    }

    public string SelectedWorksheetAiOperationHelpText
    {
        get
        {
            // When the current mode has no matching option, there is no description to show, so an
            // empty string is returned.
            var option = SelectedWorksheetAiOperationModeOption;
            if (option is null) return "";
            // In insert-after and improve mode with no selected section, the help text tells the user to
            // select one. This matches the state in which CanGenerateWithEldeNor is false.
            return (SelectedWorksheetAiOperationMode is WorksheetAiOperationMode.InsertAfterSelectedSection or WorksheetAiOperationMode.ImproveSelectedSection)
                   && SelectedWorksheetSection is null
                ? $"{option.Description} Select a section first."
                : option.Description;
        }
    }

    /// <summary>
    /// Toggling this shows or hides the source references by re-notifying their visibility.
    /// </summary>
    public bool IncludeSources
    {
        get => _includeSources;
        set
        {
            if (SetProperty(ref _includeSources, value))
                RaisePropertyChanged(nameof(SourceReferencesVisibility));
        }
    }

    /// <summary>
    /// The delete button is collapsed while IsNew is true. It raises no notification here, so it
    /// reflects IsNew whenever it is read.
    /// </summary>
    public Visibility SourceReferencesVisibility => IncludeSources ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DeleteButtonVisibility => IsNew ? Visibility.Collapsed : Visibility.Visible;
}
