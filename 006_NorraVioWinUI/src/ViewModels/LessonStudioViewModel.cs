/*
 * Backs the lesson editor page as a bindable view model. It holds the lesson's fields, its plan
 * phases and its linked materials as change-notifying properties and collections. It builds inline
 * AI assist requests from that state, including phase text and digests of the lesson's materials
 * and worksheets read from the repositories. Unsaved changes are detected by comparing a stored
 * snapshot with a freshly built one, and `IsInitializing` suppresses that check during loading. AI
 * busy and cancellation flags drive the generate and stop button texts and visibilities, and the
 * last AI debug snapshot feeds a set of read-only display strings.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;
namespace NorraVio.WinUI.ViewModels;
public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Injected collaborators, assigned once in the constructor and never reassigned because they
    /// are readonly.
    /// </summary>
    private readonly LessonRepository _lessonRepository;
    private readonly LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly LessonPlanItemMaterialRepository _lessonPlanItemMaterialRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _worksheetSectionRepository;
    private readonly WorksheetMaterialClassificationService _worksheetMaterialClassificationService;
    private readonly AiProviderOptionsFactory _aiProviderOptionsFactory;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly AiTaskService _aiTaskService;
    private readonly IAiOutputIngestionService _aiOutputIngestionService;
    private readonly LessonPlanAiOutputMapper _lessonPlanAiOutputMapper;
    private readonly ClassroomSoldeRendsResolver _classroomSoldeRendsResolver;
    private readonly DocumentOutputBuilder _documentOutputBuilder;
    private readonly DocumentOutputTextFormatter _documentOutputTextFormatter;
    private readonly ClipboardExportService _clipboardExportService;
    private readonly DocxExportService _docxExportService;
    private readonly DocumentSavePickerService _documentSavePickerService;
    private readonly DocumentExportFileNameHelper _documentExportFileNameHelper;
    private readonly DocumentOutputPreviewService _documentOutputPreviewService;
    private readonly PdfExportService _pdfExportService;
    private readonly ContextManagerService _contextManagerService;
    private readonly SessionDraftRegistry _sessionDraftRegistry;
    private readonly AppPreferencesRepository _preferencesRepository;
    /// <summary>
    /// Null means no lesson date has been chosen.
    /// </summary>
    private DateTimeOffset? _lessonDate;
    private bool _isAiBusy;
    /// <summary>
    /// Backs `IsCancellationRequested`, which alone decides `CanGenerateWithEldeNor`.
    /// </summary>
    private bool _isCancellationRequested;
    private AiDebugSnapshot? _lastAiDebugSnapshot;
    private bool _hasAiDebugSnapshot;
    private LessonPlanDetailLevelOption _selectedLessonPlanDetailLevelOption;
    private bool _hasClassroom;
    private bool _hasSelectedSequence;
    private SequenceSelectionItem? _selectedSequenceOption;
    private LessonPlanItem? _selectedLessonPlanItem;
    private LessonMaterialSummary? _selectedLessonMaterial;
    private bool _hasLessonMaterials;
    /// <summary>
    /// The three identifiers use the empty string rather than null for "none", so
    /// `string.IsNullOrWhiteSpace` checks such as the one in `BuildChildArtifactDigests` treat an
    /// unset id as absent.
    /// </summary>
    private string _lessonId = "";
    private string _classroomId = "";
    private string _sequenceId = "";
    /// <summary>
    /// While this is null, `IsNew` is true and `PageTitle` reads "New Lesson".
    /// </summary>
    private TeachingLesson? _loadedLesson;
    private Classroom? _loadedClassroom;
    private Sequence? _loadedSequence;
    /// <summary>
    /// Lets `SingleSparkleLessonId` still expose `LessonId` when no lesson was loaded but this flag
    /// is set.
    /// </summary>
    private bool _wasLessonMissing;
    /// <summary>
    /// While true, `IsDirty` reports false whatever the editor contents.
    /// </summary>
    private bool _isInitializing;
    private CancellationTokenSource? _generationCancellationTokenSource;
    private readonly IAppStatusMessageService _appStatusMessageService;
    private string? _reviewSourceLessonId;
    private bool _developerDebugAuthorized;

    private string _title = "";
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    /// <summary>
    /// Kept as text because it is bound as an editable string; nothing in this class parses or
    /// range-checks it.
    /// </summary>
    private string _lengthMinutes = "45";
    private string _learningObjectives = "";
    private string _successCriteria = "";
    private string _notes = "";
    private string _statusText = "Ready.";
    private string _pendingWorksheetCreationDialogMessage = "";
    private string _aiGenerationStatusText = "";
    private string _aiPromptPreviewText = "";
    private string _lastStructuredParseStatus = "";
    private string? _lessonAiInstructions = "";
    private string _classroomName = "No classroom selected";
    private string _classroomContextText = "No classroom selected. This lesson will be standalone.";
    private string _subject = "";
    private string _gradeLevel = "";
    private string _institutionType = "";
    private string _performanceLevel = "";
    private string _sequenceName = "No sequence";
    private string _sequenceContextText = "Assign this lesson to a sequence, or leave it as a standalone lesson.";
    private string _useSequenceObjectivesStatusText = "";
    private string _lessonMaterialsStatusText = "Save the lesson before linking materials.";
    /// <summary>
    /// Reference snapshot for `IsDirty`; while it is empty or whitespace, the editor never counts
    /// as dirty.
    /// </summary>
    private string _persistedEditorSnapshot = "";

    public ObservableCollection<LessonPlanDetailLevelOption> LessonPlanDetailLevelOptions { get; } = new();

    public ObservableCollection<string> SchoolYearOptions { get; } = new();

    public ObservableCollection<string> TermOptions { get; } = new();

    public ObservableCollection<SequenceSelectionItem> SequenceOptions { get; } = new();

    public ObservableCollection<LessonPlanItem> LessonPlanItems { get; } = new();

    public ObservableCollection<LessonMaterialSummary> LessonMaterials { get; } = new();

    /// <summary>
    /// A fixed list of four slot labels, filled at construction and not changed by any code in this
    /// class.
    /// </summary>
    public ObservableCollection<string> ContextDocumentSlots { get; } = new()
    {
        "Sequence Plan",
        "Source Material",
        "Materials",
        "Models"
    };

    public LessonStudioViewModel(
        LessonRepository lessonRepository,
        LessonPlanItemRepository lessonPlanItemRepository,
        LessonPlanItemMaterialRepository lessonPlanItemMaterialRepository,
        SequenceRepository sequenceRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository worksheetSectionRepository,
        WorksheetMaterialClassificationService worksheetMaterialClassificationService,
        AiProviderOptionsFactory aiProviderOptionsFactory,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService,
        AiTaskService aiTaskService,
        IAiOutputIngestionService aiOutputIngestionService,
        LessonPlanAiOutputMapper lessonPlanAiOutputMapper,
        ClassroomSoldeRendsResolver classroomSoldeRendsResolver,
        DocumentOutputBuilder documentOutputBuilder,
        DocumentOutputTextFormatter documentOutputTextFormatter,
        ClipboardExportService clipboardExportService,
        DocxExportService docxExportService,
        DocumentSavePickerService documentSavePickerService,
        DocumentExportFileNameHelper documentExportFileNameHelper,
        DocumentOutputPreviewService documentOutputPreviewService,
        PdfExportService pdfExportService,
        ContextManagerService contextManagerService,
        SessionDraftRegistry sessionDraftRegistry,
        AppPreferencesRepository preferencesRepository,
        IAppStatusMessageService appStatusMessageService)
    {
        _lessonRepository = lessonRepository;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _lessonPlanItemMaterialRepository = lessonPlanItemMaterialRepository;
        _sequenceRepository = sequenceRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _worksheetRepository = worksheetRepository;
        _worksheetSectionRepository = worksheetSectionRepository;
        _worksheetMaterialClassificationService = worksheetMaterialClassificationService;
        _aiProviderOptionsFactory = aiProviderOptionsFactory;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _aiTaskService = aiTaskService;
        _aiOutputIngestionService = aiOutputIngestionService;
        _lessonPlanAiOutputMapper = lessonPlanAiOutputMapper;
        _classroomSoldeRendsResolver = classroomSoldeRendsResolver;
        _documentOutputBuilder = documentOutputBuilder;
        _documentOutputTextFormatter = documentOutputTextFormatter;
        _clipboardExportService = clipboardExportService;
        _docxExportService = docxExportService;
        _documentSavePickerService = documentSavePickerService;
        _documentExportFileNameHelper = documentExportFileNameHelper;
        _documentOutputPreviewService = documentOutputPreviewService;
        _pdfExportService = pdfExportService;
        _contextManagerService = contextManagerService;
        _sessionDraftRegistry = sessionDraftRegistry;
        _preferencesRepository = preferencesRepository;
        _appStatusMessageService = appStatusMessageService;
        // Subscribing gives the context manager service a reference to this view model through the
        // handler for as long as the subscription lasts.
        _contextManagerService.LessonPhaseMaterialAttached += ContextManagerService_LessonPhaseMaterialAttached;
        // Runs last, after every field above has been assigned.
        LoadLessonPlanDetailLevelOptions();
    }

    public bool IsNew => _loadedLesson is null;

    /// <summary>
    /// Yields `LessonId` for a loaded lesson, or for one flagged as missing; for a brand-new lesson
    /// that is not flagged, it yields null. For example, with `_loadedLesson` null and
    /// `_wasLessonMissing` false, the result is null even if `LessonId` holds text.
    /// </summary>
    public string? SingleSparkleLessonId => !IsNew || _wasLessonMissing ? LessonId : null;

    public string? SuccessCriteriaAiLessonId => SingleSparkleLessonId;

    /// <summary>
    /// Assembles one inline assist request from the current editor state. The hint string
    /// interpolates `Title` and `LearningObjectives` as they are at call time. The teaching context
    /// repeats the classroom, sequence and lesson fields. `ChildArtifacts` queries the material and
    /// worksheet repositories again on every call. The editor snapshot pairs the clipboard
    /// snapshot, built with `false`, with the phase text and the per-lesson AI instructions.
    /// </summary>
    public AiInlineAssistRequest BuildSingleSparkleRequest(AiAssistFieldType fieldType, string? currentText, string? language, string? fieldId)
        => new(
            fieldType,
            currentText,
            language,
            ClassroomId,
            SequenceId,
            SingleSparkleLessonId,
            Subject,
            GradeLevel,
            $"Lesson title: {Title}; learning objectives: {LearningObjectives}. For success criteria, provide observable evidence of attainment and do not restate the learning objectives.",
            FieldId: fieldId,
            Surface: "LessonStudio",
            ArtifactType: "Lesson",
            TeachingContext: new SparkleTeachingContext
            {
                ClassroomName = ClassroomName,
                Subject = Subject,
                Grade = GradeLevel,
                SequenceTitle = SequenceName,
                SequenceDescription = SequenceContextText,
                LessonTitle = Title,
                LessonDescription = Notes,
                LessonLearningObjectives = LearningObjectives,
                ChildArtifacts = BuildChildArtifactDigests()
            },
            Mode: AiAssistMode.FieldAssist,
            LessonEditorSnapshot: new LessonSparkleEditorSnapshot(BuildLessonSnapshotForClipboard(false), BuildSingleSparklePhaseContext(), LessonAiInstructions));

    /// <summary>
    /// Emits one line per phase, ordered by `SortOrder` and numbered from one. For example,
    /// `SortOrder` 0 becomes "Phase 1", and 2 becomes "Phase 3". The lines are joined with
    /// `Environment.NewLine`, so an empty `LessonPlanItems` yields an empty string.
    /// </summary>
    private string BuildSingleSparklePhaseContext()
        => string.Join(Environment.NewLine, LessonPlanItems.OrderBy(p => p.SortOrder).Select(p => $"Phase {p.SortOrder + 1}: {p.Stage}; duration={p.TimeMark}; activity={p.Activity}; social form={p.SocialForm}; materials={p.Material}; teacher aids={p.SoldeRends}"));

    public IReadOnlyList<ChildArtifactDigest> BuildChildArtifactDigests()
    {
        // Without a lesson id there is nothing to look up, so an empty array is returned before
        // touching either repository.
        if (string.IsNullOrWhiteSpace(LessonId)) return [];
        // Only non-archived materials are included, sorted by title. The type label falls back to
        // the `MaterialType` enum name when `StudioMaterialType` is null, and the summary slot
        // gets `FirstNonEmpty` of the summary and subject texts.
        var materials = _materialRepository.GetByLessonId(LessonId)
            .Where(material => !material.IsArchived)
            .OrderBy(material => material.Title)
            .Select(material => new ChildArtifactDigest(material.Id, material.StudioMaterialType ?? material.MaterialType.ToString(), material.Title, FirstNonEmpty(material.SummaryText, material.SubjectText), material.LearningObjective, material.TagsJson));
        // Worksheets are taken without any archive filter, sorted by title. The objective slot
        // gets `FirstNonEmpty` of learning and evaluation objectives, and the tags slot is always
        // null.
        var worksheets = _worksheetRepository.GetByLessonId(LessonId)
            .OrderBy(worksheet => worksheet.Title)
            .Select(worksheet => new ChildArtifactDigest(worksheet.Id, worksheet.WorksheetType, worksheet.Title, worksheet.Notes, FirstNonEmpty(worksheet.LearningObjectives, worksheet.EvaluationObjectives), null));
        // Materials come before worksheets, and the combined list is capped at 20 entries. For
        // example, 15 materials and 10 worksheets yield all 15 materials plus the first 5
        // worksheets by title. The LINQ queries above run only when `ToArray` is called here.
        return materials.Concat(worksheets).Take(20).ToArray();
    }

    /// <summary>
    /// True only when initialization is over, a persisted snapshot exists, and it differs by
    /// ordinal, case-sensitive comparison from the snapshot built now. So any character-level
    /// difference, even letter case, counts as a change.
    /// </summary>
    public bool IsDirty => !_isInitializing &&
                           !string.IsNullOrWhiteSpace(_persistedEditorSnapshot) &&
                           !string.Equals(_persistedEditorSnapshot, CreatePersistedEditorSnapshot(), StringComparison.Ordinal);

    public string PageTitle => !IsNew ? "Edit Lesson" : "New Lesson";

    /// <summary>
    /// On an actual change, this setter also notifies `IsNew`, `PageTitle` and
    /// `DeleteButtonVisibility` so bound controls re-read them. `SetProperty` returning false means
    /// nothing is raised for an unchanged value.
    /// </summary>
    public string LessonId { get => _lessonId; private set { if (SetProperty(ref _lessonId, value)) { RaisePropertyChanged(nameof(IsNew)); RaisePropertyChanged(nameof(PageTitle)); RaisePropertyChanged(nameof(DeleteButtonVisibility)); } } }

    public string ClassroomId { get => _classroomId; private set => SetProperty(ref _classroomId, value); }

    /// <summary>
    /// A null assignment is stored as the empty string, keeping the no-sequence convention used by
    /// the other ids.
    /// </summary>
    public string SequenceId { get => _sequenceId; private set => SetProperty(ref _sequenceId, value ?? ""); }

    public string Title { get => _title; set => SetProperty(ref _title, value); }

    public DateTimeOffset? LessonDate { get => _lessonDate; set => SetProperty(ref _lessonDate, value); }

    public string SelectedSchoolYear { get => _selectedSchoolYear; set => SetProperty(ref _selectedSchoolYear, value); }

    public string SelectedTerm { get => _selectedTerm; set => SetProperty(ref _selectedTerm, value); }

    public string LengthMinutes { get => _lengthMinutes; set => SetProperty(ref _lengthMinutes, value); }

    public string LearningObjectives { get => _learningObjectives; set => SetProperty(ref _learningObjectives, value); }

    public string SuccessCriteria { get => _successCriteria; set => SetProperty(ref _successCriteria, value); }

    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

    /// <summary>
    /// Flipping the busy flag re-notifies every button text, tooltip and visibility that depends on
    /// it. Raising only on an actual change avoids redundant UI refreshes.
    /// </summary>
    public bool IsAiBusy
    {
        get => _isAiBusy;
        set
        {
            if (SetProperty(ref _isAiBusy, value))
            {
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonText));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonToolTip));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonVisibility));
                RaisePropertyChanged(nameof(StopEldeNorButtonVisibility));
            }
        }
    }

    /// <summary>
    /// Only this class can set the flag. A change re-notifies the enablement, text and tooltip of
    /// the generate button, but not its visibilities, which depend on `IsAiBusy` alone.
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
    /// Depends only on cancellation, not on busy. So while a request runs, the button stays enabled
    /// with its "Stop" text until a cancellation is requested.
    /// </summary>
    public bool CanGenerateWithEldeNor => !IsCancellationRequested;

    /// <summary>
    /// An auto-property with a private setter and no change notification of its own. Bindings to
    /// the properties derived from it only refresh when something else raises them.
    /// </summary>
    public bool IsReviewGuidedRevision { get; private set; }

    /// <summary>
    /// Busy wins over review mode. So during a review-guided run the text is "Stop", and it becomes
    /// "Generate improved copy" only when idle.
    /// </summary>
    public string GenerateEldeNorButtonText => IsAiBusy ? "Stop" : IsReviewGuidedRevision ? "Generate improved copy" : "Generate with AI";

    /// <summary>
    /// This and `NormalSaveContinueVisibility` are exact opposites, so exactly one of the two is
    /// visible at any time.
    /// </summary>
    public Visibility ImprovedCopyHintVisibility => IsReviewGuidedRevision ? Visibility.Visible : Visibility.Collapsed;

    public Visibility NormalSaveContinueVisibility => IsReviewGuidedRevision ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Generate and stop visibilities are complementary on `IsAiBusy`, so only one of the two
    /// buttons shows.
    /// </summary>
    public Visibility GenerateEldeNorButtonVisibility => IsAiBusy ? Visibility.Collapsed : Visibility.Visible;

    public Visibility StopEldeNorButtonVisibility => IsAiBusy ? Visibility.Visible : Visibility.Collapsed;

    public string GenerateEldeNorButtonToolTip => IsAiBusy ? "Stop the current AI generation request." : "Generate a lesson plan with the configured eldeNor.";

    public string AiGenerationStatusText { get => _aiGenerationStatusText; set => SetProperty(ref _aiGenerationStatusText, value); }

    /// <summary>
    /// Setting a snapshot keeps `HasAiDebugSnapshot` in step (null gives false) and re-notifies the
    /// debug panel visibility and all display strings. Nothing happens when the same instance is
    /// assigned again.
    /// </summary>
    public AiDebugSnapshot? LastAiDebugSnapshot
    {
        get => _lastAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _lastAiDebugSnapshot, value))
            {
                HasAiDebugSnapshot = value is not null;
                RaisePropertyChanged(nameof(AiDebugVisibility));
                RaiseAiDebugDisplayPropertiesChanged();
            }
        }
    }

    public bool HasAiDebugSnapshot
    {
        get => _hasAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _hasAiDebugSnapshot, value))
            {
                RaisePropertyChanged(nameof(AiDebugVisibility));
            }
        }
    }

    public string AiPromptPreviewText { get => _aiPromptPreviewText; set => SetProperty(ref _aiPromptPreviewText, value); }

    /// <summary>
    /// On an actual change, also notifies `AiDebugStructuredParseText`, which is derived from this
    /// status.
    /// </summary>
    public string LastStructuredParseStatus { get => _lastStructuredParseStatus; set { if (SetProperty(ref _lastStructuredParseStatus, value)) RaisePropertyChanged(nameof(AiDebugStructuredParseText)); } }

    public string? LessonAiInstructions { get => _lessonAiInstructions; set => SetProperty(ref _lessonAiInstructions, value); }

    /// <summary>
    /// Every actual change of the selected option is persisted straight away as the preferred
    /// detail level. Assigning the same option again does nothing.
    /// </summary>
    public LessonPlanDetailLevelOption SelectedLessonPlanDetailLevelOption
    {
        get => _selectedLessonPlanDetailLevelOption;
        set
        {
            if (SetProperty(ref _selectedLessonPlanDetailLevelOption, value))
            {
                PersistPreferredLessonPlanDetailLevel();
            }
        }
    }

    /// <summary>
    /// Falls back to `LessonPlanDetailLevel.Short` while no option is selected.
    /// </summary>
    public LessonPlanDetailLevel SelectedLessonPlanDetailLevel
        => SelectedLessonPlanDetailLevelOption?.Value ?? LessonPlanDetailLevel.Short;

    public bool DeveloperDebugAuthorized
    {
        get => _developerDebugAuthorized;
        set
        {
            if (SetProperty(ref _developerDebugAuthorized, value))
            {
                RaisePropertyChanged(nameof(AiDebugVisibility));
            }
        }
    }

    /// <summary>
    /// Both conditions must hold: developer debugging is authorized and a snapshot exists. Each of
    /// the two setters re-notifies this property.
    /// </summary>
    public Visibility AiDebugVisibility => DeveloperDebugAuthorized && HasAiDebugSnapshot ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With no snapshot, the null-conditional yields null and string concatenation treats it as
    /// empty, so the text reads just "Provider: ". The label lines below behave the same way.
    /// </summary>
    public string AiDebugProviderText => "Provider: " + LastAiDebugSnapshot?.ProviderName;

    public string AiDebugEndpointText => "Endpoint: " + LastAiDebugSnapshot?.Endpoint;

    public string AiDebugModelText => "Model: " + LastAiDebugSnapshot?.ModelName;

    public string AiDebugTaskText => "Task: " + LastAiDebugSnapshot?.TaskKind;

    /// <summary>
    /// Shows 0 when there is no snapshot, because of the `?? 0` fallback.
    /// </summary>
    public string AiDebugEstimatedTokensText => $"Estimated input tokens: {LastAiDebugSnapshot?.EstimatedInputTokens ?? 0}";

    /// <summary>
    /// Without a snapshot, all three token figures read 0, matching the fallback of the
    /// estimated-token line.
    /// </summary>
    public string AiDebugMaxOutputTokensText => LastAiDebugSnapshot is not null
        ? $"Requested max output tokens: {LastAiDebugSnapshot.RequestedMaxOutputTokens}; Effective max output tokens: {LastAiDebugSnapshot.EffectiveMaxOutputTokens}; Resolved context size: {LastAiDebugSnapshot.ResolvedContextSize}"
        : "Requested max output tokens: 0; Effective max output tokens: 0; Resolved context size: 0";

    public string AiDebugResultText => "Result: " + LastAiDebugSnapshot?.ResultStatus;

    public string AiDebugSubjectText => "Subject: " + LastAiDebugSnapshot?.Subject;

    public string AiDebugGradeLevelText => "Grade level: " + LastAiDebugSnapshot?.GradeLevel;

    public string AiDebugSchoolYearText => "School year: " + LastAiDebugSnapshot?.SchoolYear;

    public string AiDebugTermText => "Term: " + LastAiDebugSnapshot?.Term;

    public string AiDebugInstitutionTypeText => "Institution type: " + LastAiDebugSnapshot?.InstitutionType;

    public string AiDebugPerformanceLevelText => "Performance level: " + LastAiDebugSnapshot?.PerformanceLevel;

    public string AiDebugApproximateAgeRangeText => "Approximate age range: " + LastAiDebugSnapshot?.ApproximateAgeRange;

    public string AiDebugClassroomText => "Classroom: " + LastAiDebugSnapshot?.ClassroomName;

    public string AiDebugSequenceText => "Sequence: " + LastAiDebugSnapshot?.SequenceName;

    public string AiDebugLessonText => "Lesson: " + LastAiDebugSnapshot?.LessonName;

    public string AiDebugLearningObjectiveText => "Learning objective: " + LastAiDebugSnapshot?.LearningObjective;

    public string AiDebugResultMessageText => "Result message: " + LastAiDebugSnapshot?.ErrorMessage;

    /// <summary>
    /// A constant label that does not depend on the snapshot.
    /// </summary>
    public string AiDebugStructuredOutputText => "Structured output requested: Yes";

}
