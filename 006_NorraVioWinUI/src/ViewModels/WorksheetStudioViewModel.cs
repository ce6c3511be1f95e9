/*
 * Backs the worksheet editor with editable worksheet fields, option lists for its pickers, and
 * flags derived from them. Dirty tracking works through events: every property change re-raises
 * IsDirty and RequiresReplaceWorksheetConfirmation, and changes to the section and source
 * collections do the same, including edits inside individual source rows. IsDirty either compares
 * a stored snapshot string with CreatePersistedEditorSnapshot or, when no snapshot exists, asks
 * HasDraftContent. Source options reload on context events only between a call to
 * ActivateSourceSynchronization and a later call to DeactivateSourceSynchronization. The
 * constructor wires the event handlers and loads the detail-level options before any caller uses
 * the instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Views;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed sizing values held together; the three excerpt lengths step down from 420 to 220 to
    /// 120 characters.
    /// </summary>
    private const int WorksheetMaterialDescriptorBudgetTokens = 3200;
    private const int WorksheetMaterialPreferredExcerptChars = 420;
    private const int WorksheetMaterialTightExcerptChars = 220;
    private const int WorksheetMaterialMinimumExcerptChars = 120;

    /// <summary>
    /// Every collaborator is supplied once through the constructor and kept readonly for the life
    /// of the view model.
    /// </summary>
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _sectionRepository;
    private readonly WorksheetSourceReferenceRepository _sourceReferenceRepository;
    private readonly Services.ISourceRepresentationResolver _sourceRepresentationResolver;
    private readonly LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly LessonPlanItemMaterialRepository _lessonPlanItemMaterialRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly MaterialPackageBuilder _materialPackageBuilder;
    private readonly MaterialActivityIntentService _materialActivityIntentService;
    private readonly WorksheetMaterialClassificationService _worksheetMaterialClassificationService;
    private readonly AiProviderOptionsFactory _aiProviderOptionsFactory;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly ContextManagerViewModel _contextManagerViewModel;
    private readonly Services.ContextManagerService _contextManagerService;
    private readonly Services.SessionDraftRegistry _sessionDraftRegistry;
    private readonly AiTaskService _aiTaskService;
    private readonly IAiOutputIngestionService _aiOutputIngestionService;
    private readonly LessonPlanAiOutputMapper _lessonPlanAiOutputMapper;
    private readonly ClassroomSoldeRendsResolver _classroomSoldeRendsResolver;
    private readonly DocumentOutputBuilder _documentOutputBuilder;
    private readonly WorksheetDocumentPackageService _worksheetPackageService;
    private readonly DocumentOutputTextFormatter _documentOutputTextFormatter;
    private readonly ClipboardExportService _clipboardExportService;
    private readonly DocxExportService _docxExportService;
    private readonly PdfExportService _pdfExportService;
    private readonly DocumentSavePickerService _documentSavePickerService;
    private readonly DocumentExportFileNameHelper _documentExportFileNameHelper;
    private readonly DocumentOutputPreviewService _documentOutputPreviewService;
    private readonly Services.DocumentOutput.IDocumentPrintService _documentPrintService;
    private readonly AppPreferencesRepository _preferencesRepository;
    private DateTimeOffset? _worksheetDate;
    private bool _worksheetCreateLessonPlanFlyInUsed;
    private bool _includeSolutions;
    private bool _includeTeacherNotes;
    private bool _includeSources;
    private bool _saveGeneratedSectionsAsMaterials;
    private WorksheetAiOperationMode _selectedWorksheetAiOperationMode;
    private LessonPlanDetailLevelOption? _selectedLessonPlanDetailLevelOption;
    private bool _isAiBusy;
    private bool _isCancellationRequested;
    private AiDebugSnapshot? _lastAiDebugSnapshot;
    private bool _hasAiDebugSnapshot;
    private bool _hasClassroom;
    private SequenceSelectionItem? _selectedSequenceOption;
    private LessonSelectionItem? _selectedLessonOption;
    private Material? _selectedAvailableMaterial;
    private WorksheetSection? _selectedWorksheetSection;
    private bool _hasAvailableMaterials;
    private TeachingWorksheet? _loadedWorksheet;
    private Classroom? _loadedClassroom;
    private Sequence? _loadedSequence;
    private TeachingLesson? _loadedLesson;
    private bool _wasWorksheetMissing;
    /// <summary>
    /// While this is true, IsDirty reports false whatever the field values are.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Chooses how IsDirty works: when true it compares against _persistedEditorSnapshot, and when
    /// false it falls back to HasDraftContent.
    /// </summary>
    private bool _hasPersistedEditorSnapshot;
    /// <summary>
    /// Holds the token source for a running generation so that the generation can be cancelled.
    /// </summary>
    private CancellationTokenSource? _generationCancellationTokenSource;
    private readonly Services.IAppStatusMessageService _appStatusMessageService;
    private bool _developerDebugAuthorized;
    private string _worksheetId = "";
    /// <summary>
    /// Set by CreateDraftInstanceId when the instance is constructed, so each view model starts
    /// with its own value.
    /// </summary>
    private string _draftInstanceId = CreateDraftInstanceId();
    private string _classroomId = "";
    private string _sequenceId = "";
    private string _lessonId = "";
    private string _title = "";
    /// <summary>
    /// Matches the value the WorksheetType setter substitutes for blank input.
    /// </summary>
    private string _worksheetType = "Worksheet";
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    /// <summary>
    /// The "45" defaults here and on the lesson-plan target match the last fallback used in
    /// LessonPlanTargetDurationText.
    /// </summary>
    private string _lengthMinutes = "45";
    private string _learningObjectives = "";
    private string _evaluationObjectives = "";
    private string _notes = "";
    private string _generationInstructions = "";
    private string _lessonPlanCreationInstructions = "";
    private string _lessonPlanTargetLengthMinutes = "45";
    /// <summary>
    /// NaN marks "not entered"; for the points value, PointsPerAnswerOverride turns NaN into null.
    /// </summary>
    private double _requestedWorksheetSectionCount = double.NaN;
    private double _pointsPerAnswerInput = double.NaN;
    private string _worksheetSectionPlanningNotes = "";
    /// <summary>
    /// Starts true, so all available materials count as selected until the user turns this off.
    /// </summary>
    private bool _useAllAvailableMaterials = true;
    private string _generationStatusText = "Choose materials and generate editable worksheet sections.";
    private string _statusText = "Ready.";
    private string _aiGenerationStatusText = "";
    private string _aiPromptPreviewText = "";
    private string _lastStructuredParseStatus = "";
    private string _sourceUsageWarningText = "";
    private string _classroomName = "No classroom selected";
    private string _classroomContextText = "No classroom selected. This worksheet will be standalone.";
    private string _subject = "";
    private string _gradeLevel = "";
    private string _institutionType = "";
    private string _performanceLevel = "";
    private string _sequenceName = "No sequence";
    private string _lessonName = "No lesson";
    private string _availableMaterialsStatusText = "Select a sequence or lesson to see available materials.";
    private string _persistedEditorSnapshot = string.Empty;

    /// <summary>
    /// Filled by LoadLessonPlanDetailLevelOptions from the constructor.
    /// </summary>
    public ObservableCollection<LessonPlanDetailLevelOption> LessonPlanDetailLevelOptions { get; } = [];

    public ObservableCollection<string> SchoolYearOptions { get; } = [];

    public ObservableCollection<string> TermOptions { get; } = [];

    /// <summary>
    /// The type chosen here also drives IncludeSolutions through the WorksheetType setter.
    /// </summary>
    public ObservableCollection<string> WorksheetTypeOptions { get; } =
    [
        "Worksheet",
        "Test",
        "Exam"
    ];

    /// <summary>
    /// Plain display strings offered as section types; entries are distinct strings even where they
    /// read alike.
    /// </summary>
    public ObservableCollection<string> SectionTypeOptions { get; } =
    [
        "Text",
        "Introduction",
        "Source Text",
        "Exercise",
        "Multiple Choice",
        "Fill in the Gap",
        "Fill-in-the-Gap",
        "Questions",
        "Matching",
        "Writing Task",
        "Homework",
        "Reading Task",
        "Reflection",
        "Solution",
        "Teacher Notes"
    ];

    /// <summary>
    /// Each option pairs an enum value with a label and help text. The selected enum value is
    /// stored in SelectedWorksheetAiOperationMode, and ReplaceWorksheet is the mode that can
    /// require confirmation.
    /// </summary>
    public ObservableCollection<WorksheetAiOperationModeOption> WorksheetAiOperationModeOptions { get; } =
    [
        new(
            WorksheetAiOperationMode.ReplaceWorksheet,
            "Replace worksheet",
            "Replaces all current worksheet sections."),
        new(
            WorksheetAiOperationMode.AppendSections,
            "Add new sections",
            "Keeps existing sections and adds generated sections at the end."),
        new(
            WorksheetAiOperationMode.InsertAfterSelectedSection,
            "Insert after selected section",
            "Adds generated content below the selected row."),
        new(
            WorksheetAiOperationMode.ImproveSelectedSection,
            "Improve selected section",
            "Rewrites the selected section while keeping its purpose."),
        new(
            WorksheetAiOperationMode.GenerateActivityFromContext,
            "Create one activity from context",
            "Creates one new worksheet activity from the current context.")
    ];

    public ObservableCollection<SequenceSelectionItem> SequenceOptions { get; } = [];

    public ObservableCollection<LessonSelectionItem> LessonOptions { get; } = [];

    public ObservableCollection<Material> AvailableMaterials { get; } = [];

    /// <summary>
    /// Any change to this collection re-raises IsDirty, RequiresReplaceWorksheetConfirmation and
    /// CreateSolutionVisibility.
    /// </summary>
    public ObservableCollection<WorksheetSection> WorksheetSections { get; } = [];

    /// <summary>
    /// Items added here get a PropertyChanged handler, so edits inside a row can mark the worksheet
    /// dirty.
    /// </summary>
    public ObservableCollection<WorksheetSourceReference> SourceReferences { get; } = [];

    /// <summary>
    /// Enum.GetValues returns every value of the enum in declaration order, computed once when the
    /// instance is constructed.
    /// </summary>
    public IReadOnlyList<SourceContentSelectionMode> SourceContentSelectionModes { get; } =
        Enum.GetValues<SourceContentSelectionMode>();

    public ObservableCollection<string> ContextDocumentSlots { get; } = [];

    public WorksheetStudioViewModel(
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository sectionRepository,
        WorksheetSourceReferenceRepository sourceReferenceRepository,
        LessonPlanItemRepository lessonPlanItemRepository,
        LessonPlanItemMaterialRepository lessonPlanItemMaterialRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        MaterialPackageBuilder materialPackageBuilder,
        MaterialActivityIntentService materialActivityIntentService,
        WorksheetMaterialClassificationService worksheetMaterialClassificationService,
        AiProviderOptionsFactory aiProviderOptionsFactory,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService,
        ContextManagerViewModel contextManagerViewModel,
        Services.ContextManagerService contextManagerService,
        Services.SessionDraftRegistry sessionDraftRegistry,
        AiTaskService aiTaskService,
        IAiOutputIngestionService aiOutputIngestionService,
        LessonPlanAiOutputMapper lessonPlanAiOutputMapper,
        ClassroomSoldeRendsResolver classroomSoldeRendsResolver,
        DocumentOutputBuilder documentOutputBuilder,
        WorksheetDocumentPackageService worksheetPackageService,
        DocumentOutputTextFormatter documentOutputTextFormatter,
        ClipboardExportService clipboardExportService,
        DocxExportService docxExportService,
        PdfExportService pdfExportService,
        DocumentSavePickerService documentSavePickerService,
        DocumentExportFileNameHelper documentExportFileNameHelper,
        DocumentOutputPreviewService documentOutputPreviewService,
        Services.DocumentOutput.IDocumentPrintService documentPrintService,
        Services.ISourceRepresentationResolver sourceRepresentationResolver,
        AppPreferencesRepository preferencesRepository,
        Services.IAppStatusMessageService appStatusMessageService)
    {
        _worksheetRepository = worksheetRepository;
        _sectionRepository = sectionRepository;
        _sourceReferenceRepository = sourceReferenceRepository;
        _sourceRepresentationResolver = sourceRepresentationResolver;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _lessonPlanItemMaterialRepository = lessonPlanItemMaterialRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _materialPackageBuilder = materialPackageBuilder;
        _materialActivityIntentService = materialActivityIntentService;
        _worksheetMaterialClassificationService = worksheetMaterialClassificationService;
        _aiProviderOptionsFactory = aiProviderOptionsFactory;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _contextManagerViewModel = contextManagerViewModel;
        _contextManagerService = contextManagerService;
        _sessionDraftRegistry = sessionDraftRegistry;
        _aiTaskService = aiTaskService;
        _aiOutputIngestionService = aiOutputIngestionService;
        _lessonPlanAiOutputMapper = lessonPlanAiOutputMapper;
        _classroomSoldeRendsResolver = classroomSoldeRendsResolver;
        _documentOutputBuilder = documentOutputBuilder;
        _worksheetPackageService = worksheetPackageService;
        _documentOutputTextFormatter = documentOutputTextFormatter;
        _clipboardExportService = clipboardExportService;
        _docxExportService = docxExportService;
        _pdfExportService = pdfExportService;
        _documentSavePickerService = documentSavePickerService;
        _documentExportFileNameHelper = documentExportFileNameHelper;
        _documentOutputPreviewService = documentOutputPreviewService;
        _documentPrintService = documentPrintService;
        _preferencesRepository = preferencesRepository;
        _appStatusMessageService = appStatusMessageService;
        // Subscribes to sections that the context manager service announces as added.
        _contextManagerService.WorksheetSectionAdded += ContextManagerService_WorksheetSectionAdded;
        // The view model listens to its own PropertyChanged so that any field edit refreshes the
        // derived dirty flags without each setter raising them.
        PropertyChanged += WorksheetStudioViewModel_PropertyChanged;
        // ObservableCollection does not raise PropertyChanged for the property holding it, so
        // collection changes need their own handlers.
        WorksheetSections.CollectionChanged += WorksheetSections_CollectionChanged;
        SourceReferences.CollectionChanged += SourceReferences_CollectionChanged;
        // Fills LessonPlanDetailLevelOptions as the last step of construction.
        LoadLessonPlanDetailLevelOptions();
    }

    /// <summary>
    /// Each handler is removed before it is added, and removing a handler that is not attached does
    /// nothing. Calling this twice therefore leaves exactly one subscription per event instead of
    /// two. Source options load straight away only for a worksheet that already has an id; a new
    /// worksheet waits for a context event.
    /// </summary>
    public void ActivateSourceSynchronization()
    {
        _contextManagerService.ContextChanged -= ContextManagerService_ContextChanged;
        _activeTeachingContextService.ContextChanged -= ActiveTeachingContextService_SourceContextChanged;
        _contextManagerService.ContextChanged += ContextManagerService_ContextChanged;
        _activeTeachingContextService.ContextChanged += ActiveTeachingContextService_SourceContextChanged;

        if (!string.IsNullOrWhiteSpace(WorksheetId))
        {
            LoadWorksheetSourceOptions();
        }
    }

    /// <summary>
    /// Pairs with ActivateSourceSynchronization and detaches both context handlers, so context
    /// changes stop reloading source options.
    /// </summary>
    public void DeactivateSourceSynchronization()
    {
        _contextManagerService.ContextChanged -= ContextManagerService_ContextChanged;
        _activeTeachingContextService.ContextChanged -= ActiveTeachingContextService_SourceContextChanged;
    }

    /// <summary>
    /// Both context sources lead to the same reload, so either kind of context change refreshes the
    /// source list.
    /// </summary>
    private void ContextManagerService_ContextChanged(object? sender, EventArgs e)
    {
        LoadWorksheetSourceOptions();
    }

    private void ActiveTeachingContextService_SourceContextChanged(object? sender, EventArgs e)
    {
        LoadWorksheetSourceOptions();
    }

    /// <summary>
    /// The early return stops recursion. Setting Title raises PropertyChanged("Title"), and this
    /// handler then raises IsDirty. That raises PropertyChanged("IsDirty"), which comes back here
    /// and returns without raising anything further.
    /// </summary>
    private void WorksheetStudioViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IsDirty) or nameof(RequiresReplaceWorksheetConfirmation))
        {
            return;
        }

        RaisePropertyChanged(nameof(IsDirty));
        RaisePropertyChanged(nameof(RequiresReplaceWorksheetConfirmation));
    }

    /// <summary>
    /// CreateSolutionVisibility is raised here as well because adding or removing sections can
    /// change it.
    /// </summary>
    private void WorksheetSections_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsDirty));
        RaisePropertyChanged(nameof(RequiresReplaceWorksheetConfirmation));
        RaisePropertyChanged(nameof(CreateSolutionVisibility));
    }

    /// <summary>
    /// Keeps per-row handlers in step with the collection so that only rows currently in it affect
    /// the dirty state.
    /// </summary>
    private void SourceReferences_CollectionChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed or replaced rows are detached so later edits on them no longer raise IsDirty.
        if (e.OldItems is not null)
        {
            foreach (WorksheetSourceReference source in e.OldItems)
            {
                source.PropertyChanged -= IncludedSource_PropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (WorksheetSourceReference source in e.NewItems)
            {
                // Removing before adding means a row that appears in NewItems more than once, for
                // example after a move, still has only one handler attached.
                source.PropertyChanged -= IncludedSource_PropertyChanged;
                source.PropertyChanged += IncludedSource_PropertyChanged;
            }
        }

        RaisePropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Only inclusion, content selection mode and render representation count as dirty changes;
    /// other row properties are ignored here.
    /// </summary>
    private void IncludedSource_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(WorksheetSourceReference.IsIncluded)
            or nameof(WorksheetSourceReference.ContentSelectionMode)
            or nameof(WorksheetSourceReference.RenderRepresentation))
        {
            RaisePropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// A blank or whitespace-only id counts as new, so PageTitle shows "New Worksheet" until an id
    /// is assigned.
    /// </summary>
    public bool IsNew => string.IsNullOrWhiteSpace(WorksheetId);

    /// <summary>
    /// The snapshot comparison is ordinal, so any character difference counts. For example, loading
    /// with snapshot S and then editing the title makes the current snapshot differ and returns
    /// true; typing the old title back makes them equal again and returns false.
    /// </summary>
    public bool IsDirty => !_isInitializing
        && (_hasPersistedEditorSnapshot
            ? !string.Equals(_persistedEditorSnapshot, CreatePersistedEditorSnapshot(), StringComparison.Ordinal)
            : HasDraftContent());

    /// <summary>
    /// Confirmation is asked for only when all three hold: replace mode is selected, at least one
    /// section exists, and there are unsaved changes.
    /// </summary>
    public bool RequiresReplaceWorksheetConfirmation =>
        SelectedWorksheetAiOperationMode == WorksheetAiOperationMode.ReplaceWorksheet
        && WorksheetSections.Count > 0
        && IsDirty;

    public string PageTitle => IsNew
        ? "New Worksheet"
        : "Edit Worksheet";

    /// <summary>
    /// The cast cannot lose meaningful data because the PointsPerAnswerInput setter has already
    /// rounded and clamped the value. For example, typing 3.6 stores 4, and this returns 4. NaN
    /// returns null.
    /// </summary>
    private int? PointsPerAnswerOverride =>
        double.IsFinite(PointsPerAnswerInput)
            ? (int)PointsPerAnswerInput
            : null;

    /// <summary>
    /// The setter is private. A change re-raises IsNew, PageTitle and DeleteButtonVisibility, which
    /// all depend on whether an id exists.
    /// </summary>
    public string WorksheetId
    {
        get => _worksheetId;
        private set
        {
            if (SetProperty(ref _worksheetId, value))
            {
                RaisePropertyChanged(nameof(IsNew));
                RaisePropertyChanged(nameof(PageTitle));
                RaisePropertyChanged(nameof(DeleteButtonVisibility));
            }
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so this id and the sequence and lesson ids are never
    /// null.
    /// </summary>
    public string ClassroomId
    {
        get => _classroomId;
        private set => SetProperty(ref _classroomId, value ?? "");
    }

    public string SequenceId
    {
        get => _sequenceId;
        private set => SetProperty(ref _sequenceId, value ?? "");
    }

    public string LessonId
    {
        get => _lessonId;
        private set => SetProperty(ref _lessonId, value ?? "");
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string WorksheetType
    {
        get => _worksheetType;
        set
        {
            // Blank or whitespace-only input becomes "Worksheet", so the type is never empty.
            var normalizedValue = string.IsNullOrWhiteSpace(value) ? "Worksheet" : value;
            if (SetProperty(ref _worksheetType, normalizedValue))
            {
                // A type change overwrites IncludeSolutions with the IsAssessmentType result,
                // which replaces any earlier manual choice. The assignment is skipped when the
                // same type is set again.
                IncludeSolutions = IsAssessmentType(normalizedValue);
            }
        }
    }

    public DateTimeOffset? WorksheetDate
    {
        get => _worksheetDate;
        set => SetProperty(ref _worksheetDate, value);
    }

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set => SetProperty(ref _selectedSchoolYear, value);
    }

    public string SelectedTerm
    {
        get => _selectedTerm;
        set => SetProperty(ref _selectedTerm, value);
    }

    /// <summary>
    /// The lesson-plan target is filled only when it is blank. For example, with the target blank
    /// and the length set to "60", the target becomes "60"; with the length set to blank,
    /// FirstNonEmpty gives "45".
    /// </summary>
    public string LengthMinutes
    {
        get => _lengthMinutes;
        set
        {
            if (SetProperty(ref _lengthMinutes, value))
            {
                RaisePropertyChanged(nameof(LessonPlanTargetDurationText));
                if (string.IsNullOrWhiteSpace(LessonPlanTargetLengthMinutes))
                {
                    LessonPlanTargetLengthMinutes = FirstNonEmpty(value, "45");
                }
            }
        }
    }

    public string LessonPlanTargetLengthMinutes
    {
        get => _lessonPlanTargetLengthMinutes;
        set
        {
            if (SetProperty(ref _lessonPlanTargetLengthMinutes, value))
            {
                RaisePropertyChanged(nameof(LessonPlanTargetDurationText));
            }
        }
    }

    /// <summary>
    /// Falls back from the lesson-plan target to the worksheet length and then to "45". For
    /// example, target "" and length "50" give "Target duration: 50 minutes".
    /// </summary>
    public string LessonPlanTargetDurationText =>
        "Target duration: " + FirstNonEmpty(LessonPlanTargetLengthMinutes, LengthMinutes, "45") + " minutes";

    public string LearningObjectives
    {
        get => _learningObjectives;
        set => SetProperty(ref _learningObjectives, value);
    }

    public string EvaluationObjectives
    {
        get => _evaluationObjectives;
        set => SetProperty(ref _evaluationObjectives, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string GenerationInstructions
    {
        get => _generationInstructions;
        set => SetProperty(ref _generationInstructions, value);
    }

    public string LessonPlanCreationInstructions
    {
        get => _lessonPlanCreationInstructions;
        set => SetProperty(ref _lessonPlanCreationInstructions, value);
    }

    public double RequestedWorksheetSectionCount
    {
        get => _requestedWorksheetSectionCount;
        // The value passes through NormalizeWorksheetSectionCountValue before it is stored and
        // compared.
        set => SetProperty(ref _requestedWorksheetSectionCount, NormalizeWorksheetSectionCountValue(value));
    }

    public double PointsPerAnswerInput
    {
        get => _pointsPerAnswerInput;
        // NaN stays NaN so the field can be cleared. Other values are rounded with Math.Round's
        // default to-even rule and then clamped to 1–100. For example, 2.5 becomes 2, 0.4 becomes
        // 0 and then 1, 250 becomes 100, and positive infinity becomes 100.
        set => SetProperty(
            ref _pointsPerAnswerInput,
            double.IsNaN(value)
                ? double.NaN
                : Math.Clamp(Math.Round(value), 1, 100));
    }

    public string WorksheetSectionPlanningNotes
    {
        get => _worksheetSectionPlanningNotes;
        set => SetProperty(ref _worksheetSectionPlanningNotes, value);
    }

    public bool IncludeSolutions
    {
        get => _includeSolutions;
        set => SetProperty(ref _includeSolutions, value);
    }

    public bool IncludeTeacherNotes
    {
        get => _includeTeacherNotes;
        set => SetProperty(ref _includeTeacherNotes, value);
    }

    public bool UseAllAvailableMaterials
    {
        get => _useAllAvailableMaterials;
        set => SetProperty(ref _useAllAvailableMaterials, value);
    }

    public bool SaveGeneratedSectionsAsMaterials
    {
        get => _saveGeneratedSectionsAsMaterials;
        set => SetProperty(ref _saveGeneratedSectionsAsMaterials, value);
    }

    public WorksheetAiOperationMode SelectedWorksheetAiOperationMode
    {
        get => _selectedWorksheetAiOperationMode;
        set
        {
            // The selected option, its help text and CanGenerateWithEldeNor all depend on the
            // mode, so they are re-raised together.
            if (SetProperty(ref _selectedWorksheetAiOperationMode, value))
            {
                RaisePropertyChanged(nameof(SelectedWorksheetAiOperationModeOption));
                RaisePropertyChanged(nameof(SelectedWorksheetAiOperationHelpText));
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
            }
        }
    }

    public LessonPlanDetailLevelOption? SelectedLessonPlanDetailLevelOption
    {
        get => _selectedLessonPlanDetailLevelOption;
        set
        {
            if (SetProperty(ref _selectedLessonPlanDetailLevelOption, value))
            {
                // Every actual change is passed to PersistPreferredLessonPlanDetailLevel; setting
                // the same option again saves nothing.
                PersistPreferredLessonPlanDetailLevel();
            }
        }
    }

    /// <summary>
    /// With no option selected, the level falls back to Short.
    /// </summary>
    public LessonPlanDetailLevel SelectedLessonPlanDetailLevel =>
        SelectedLessonPlanDetailLevelOption?.Value ?? LessonPlanDetailLevel.Short;

    public string GenerationStatusText
    {
        get => _generationStatusText;
        set => SetProperty(ref _generationStatusText, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsAiBusy
    {
        get => _isAiBusy;
        set
        {
            // The generate and stop buttons, their text and tooltip, and CreateSolutionVisibility
            // all depend on the busy state, so a change raises them all together.
            if (SetProperty(ref _isAiBusy, value))
            {
                RaisePropertyChanged(nameof(CanGenerateWithEldeNor));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonText));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonToolTip));
                RaisePropertyChanged(nameof(GenerateEldeNorButtonVisibility));
                RaisePropertyChanged(nameof(StopEldeNorButtonVisibility));
                RaisePropertyChanged(nameof(CreateSolutionVisibility));
            }
        }
    }
}
