/*
 * Holds the form state for creating or editing a teaching material through an AI wizard, along
 * with the services it uses to load, generate, review, save and export it. Three constructors
 * serve different hosts. The first needs only a subject suggestion source. The second takes the
 * full set of repositories and services. The third takes a material facade, a material id and an
 * optional generation service. Each constructor runs the same setup in the same order: it creates
 * empty collections, calls InitializeDraftOptions and then InitializeMaterialPartsTracking, and
 * finally builds RefreshCommand around LoadAsync. Title, Topic and Subject store their values
 * through SetProperty, and Subject also refreshes the derived context whenever it changes.
 */
using System.Collections.ObjectModel;
using NorraVio.Application;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// The smallest and largest wizard count, fixed at 1 and 20 as compile-time constants so that
    /// every use shares the same range.
    /// </summary>
    private const int MinimumWizardCount = 1;
    private const int MaximumWizardCount = 20;
    /// <summary>
    /// The dependency fields are nullable because each constructor fills a different subset. The
    /// first constructor sets none of them. The second sets every one except _materialFacade. The
    /// third sets only _materialFacade and _aiTaskService. Any method that reads one of these
    /// fields has to allow for null when the instance was built by a constructor that skips it.
    /// </summary>
    private readonly IMaterialFacade? _materialFacade;
    private readonly MaterialRepository? _materialRepository;
    private readonly MaterialPartRepository? _materialPartRepository;
    private readonly MaterialPackageBuilder? _materialPackageBuilder;
    private readonly SubjectRepository? _subjectRepository;
    private readonly UserProfileRepository? _userProfileRepository;
    private readonly ClassroomRepository? _classroomRepository;
    private readonly SequenceRepository? _sequenceRepository;
    private readonly LessonRepository? _lessonRepository;
    private readonly ContextPlannerService? _contextPlannerService;
    private readonly ContextManagerViewModel? _contextManagerViewModel;
    private readonly ContextManagerService? _contextManagerService;
    private readonly AiProviderOptionsFactory? _aiProviderOptionsFactory;
    /// <summary>
    /// Typed as the generation interface, so it can hold the concrete AiTaskService passed to the
    /// full constructor or the optional service passed to the facade constructor, which may be
    /// null.
    /// </summary>
    private readonly IMaterialGenerationService? _aiTaskService;
    private readonly FillInTheGapAiQualityPass? _fillInTheGapAiQualityPass;
    private readonly IAiOutputIngestionService? _aiOutputIngestionService;
    private readonly AiOutputQualityGuardrailService? _aiOutputQualityGuardrailService;
    private readonly MaterialVariationService? _materialVariationService;
    private readonly ShellNavigationService? _navigationService;
    private readonly ActiveTeachingContextService? _activeTeachingContextService;
    private readonly SessionDraftRegistry? _sessionDraftRegistry;
    private readonly DocumentOutputBuilder? _documentOutputBuilder;
    private readonly DocumentOutputTextFormatter? _documentOutputTextFormatter;
    private readonly ClipboardExportService? _clipboardExportService;
    private readonly DocxExportService? _docxExportService;
    private readonly DocumentSavePickerService? _documentSavePickerService;
    private readonly DocumentExportFileNameHelper? _documentExportFileNameHelper;
    private readonly DocumentOutputPreviewService? _documentOutputPreviewService;
    private readonly IDocumentPrintService? _documentPrintService;
    private readonly IAppStatusMessageService? _appStatusMessageService;
    /// <summary>
    /// Assigned only by the facade-based constructor, which gets the id from its caller. Instances
    /// built by the other two constructors keep the field's default value.
    /// </summary>
    private readonly string _materialId;
    private string _wizardSessionId = "";
    /// <summary>
    /// A fresh Guid for each view model instance. The "N" format gives 32 hex digits with no
    /// hyphens, so two instances alive at the same time can be told apart in diagnostic output.
    /// </summary>
    private readonly string _diagnosticInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// A snapshot of subject suggestions taken at construction time. It stays an empty array when
    /// the facade constructor is used, because that constructor receives no suggestion service.
    /// </summary>
    private readonly string[] _allSubjectSuggestions;
    private bool _suspendDraftRegistration;
    private string _recoveryDraftId;

    /// <summary>
    /// These initial values are what the form shows before any material, classroom or wizard data
    /// has been applied.
    /// </summary>
    private string? _title;
    private string _topic = "";
    private string _subject = "";
    private string _targetGroup = "Lower secondary";
    private bool _hasActiveClassroom;
    private string _activeClassroomName = "";
    private string _inheritedSubject = "";
    private string _inheritedGradeLevel = "";
    private string _inheritedLearningYear = "";
    private string _inheritedStudentLevel = "";
    private string _inheritedTargetGroupText = "";
    private string _contextInfoText = "No classroom selected. Subject and target group can be set manually.";
    private string? _selectedClassroomId;
    private SequenceSelectionItem? _selectedSequenceOption;
    private LessonSelectionItem? _selectedLessonOption;
    private string _sequenceContextText = "No sequence selected.";
    private string _lessonContextText = "No lesson selected.";
    private string _classroomContextText = "No classroom selected. This material can be standalone.";
    private string _learningObjectiveSourceText = "No learning objective inherited. You can enter one manually.";
    private string _lastInheritedLearningObjective = "";
    private bool _isApplyingInheritedLearningObjective;
    private bool _isOverrideContextEnabled;
    private string _subjectOverride = "";
    private string _targetGroupOverride = "";
    private Classroom? _activeClassroom;
    private string _materialType = "Explanation";
    private string _length = "Medium";
    private string _difficulty = "Standard";
    private string _tone = "Clear and simple";
    private string _wizardId = "create-text";
    private string _wizardTitle = "Create Text";
    private string _wizardDescription = "Create a teaching text from ideas and active context.";
    private string _wizardExampleText = "";
    private string _sourceRegistryMicroWizardId = "";
    private string _intendedSkeletonId = "";
    private bool _isMaterialCapabilityResolved = true;
    private string _liveWizardId = "";
    private string _skeletonIntentSource = "";
    private bool _isMicroWizardIntentActive;
    private string _activeRegistryMicroWizardId = "";
    private string _learningObjective = "";
    private string _differentiationLevel = "Standard";
    /// <summary>
    /// The primary item count starts at 8. The secondary count is nullable so that it can be
    /// absent, and it starts at 4.
    /// </summary>
    private int _numberOfItems = 8;
    private int? _secondaryNumberOfItems = 4;
    private bool _countInputClamped;
    private string _countInputClampReason = "";
    private string _itemsText = "";
    private MaterialTaskModeOption? _selectedTaskModeOption;
    private string _gapFillGrammarFocus = "";
    private string _ideasText = "";
    private string _materialIdeasText = "";
    private string _outputFormat = "Student page + solution + didactic remarks";
    /// <summary>
    /// A double cannot be null, so NaN means no points value has been entered yet. Any comparison
    /// with NaN is false, so code must test for it with double.IsNaN instead of equality.
    /// </summary>
    private double _pointsPerAnswerInput = double.NaN;
    private string _focusOutputMode = "Auto";
    private bool _produceDidacticRemarks = true;
    private bool _isAdvancedOptionsOpen;
    private bool _usesNumberOfItems = true;
    private string _numberOfItemsLabel = "Number of sections/items";
    private bool _usesSecondaryNumberOfItems;
    private string _secondaryNumberOfItemsLabel = "Options per question";
    private string _primaryItemLabel = "Items / required elements";
    private string _primaryItemHelpText = "Optional: Enter words, concepts, terms or phrases that should appear.";
    private string _mustHaveText = "";
    private string _mustNotHaveText = "";
    private string _yourLanguageOverride = "Inherit from Classroom";
    private string _studentInstructionLanguageOverride = "Inherit from Classroom";
    private string _targetLanguageOverride = "Inherit from Classroom";
    private string _generatedDraft = "";
    private string _sourceType;
    private string _languageCode;
    private string _summaryText;
    private string _contentText;
    private string _statusText = "Ready.";
    private string _saveStatusText = "";
    private string _contextSummaryText = "Context is planned automatically. Open the Context Manager to review included sources.";
    private string _contextTokenText = "No context plan yet.";
    private string _savedMaterialId;
    private string _lastSavedMaterialId;
    private string _generatedClassroomId;
    private string _generatedSequenceId;
    private string _generatedLessonId;
    private string _sourceLoadedMaterialId;
    private bool _canSaveAndReturn;
    private string _returnTo;
    private string _activitySocialForm;
    private string _activityLessonPlanItemId;
    private LessonPhaseActivityLinker? _activityLinker;
    private bool _activityAttachmentFailed;
    private string _returnLessonId;
    private string _returnClassroomId;
    private string _returnSequenceId;
    private bool _hasGeneratedDraft;
    private bool _generateWithoutSourceTextConfirmed;
    private bool _canSave;
    private bool _isDraftDirty;
    private bool _isLoading;
    private bool _isGeneratingWithEldeNor;
    /// <summary>
    /// Nullable because a token source only exists while a generation can be cancelled.
    /// </summary>
    private CancellationTokenSource? _generationCancellationTokenSource;
    /// <summary>
    /// An AsyncLocal value flows with the async execution context. Each awaited generation flow
    /// sees the attempt that was set within it, and a value set inside an awaited async method does
    /// not carry back to its caller.
    /// </summary>
    private readonly AsyncLocal<MaterialGenerationAttempt?> _generationApplyAttempt = new();
    /// <summary>
    /// The generation ids are 64-bit counters, which gives each run a distinct number over the
    /// lifetime of the instance.
    /// </summary>
    private long _nextMaterialGenerationId;
    private long _activeMaterialGenerationId;
    private bool _isVariationBusy;
    private bool _isSettingDraftInternally;
    private bool _isUpdatingMaterialParts;
    private bool _isEditingSavedMaterialCopy;
    private bool _isOpenedAsCopy;
    private string _statusMessage;
    private AiDebugSnapshot? _lastAiDebugSnapshot;
    private AiDebugSnapshot? _lastVariationDebugSnapshot;
    private string _aiDebugSummaryText = "";
    private string _aiPromptPreviewText = "";
    private bool _hasAiDebugSnapshot;
    private bool _isAiDebugExpanded;
    private string _lastAiDebugText = "";
    private string _lastStructuredParseStatus = "";
    private string _combinedMaterialOutputText = "";
    private string _materialPackageStatusText = "No material package yet.";
    private string _variationStatusText = "";
    private bool _reviewGuidedRevision;
    private string _reviewGuidedRevisionSourceMaterialId = "";
    private string _reviewGuidedRevisionSourceMaterialTitle = "";
    private string _reviewGuidedRevisionInstructions = "";
    private int _reviewGuidedRevisionRecoveredSourceContextCount;
    private int _reviewGuidedRevisionMetadataOnlySourceCount;
    private string _reviewGuidedRevisionSourceContextTitles = "";
    private MaterialGenerationCommand? _generateMaterialCommand;
    private bool _developerDebugAuthorized;

    /// <summary>
    /// A read-only view of the session id. It starts as an empty string rather than null, so
    /// callers can read it before any session has been assigned.
    /// </summary>
    public string WizardSessionId => _wizardSessionId;

    /// <summary>
    /// The lightest constructor. It receives only the suggestion service, so every repository and
    /// service field stays null and only local form state and options are available.
    /// </summary>
    public MaterialViewModel(SubjectSuggestionService subjectSuggestionService)
    {
        _allSubjectSuggestions = [];
        // The ObservableCollection constructor copies the inherit-capable language labels into a
        // new collection, so later changes to this list do not touch the resolver's source
        // sequence.
        MaterialLanguageOverrideOptions = new ObservableCollection<string>(ClassroomLanguageSettingsResolver.LanguageLabelsWithInherit);
        // Every bound collection is created before the initializer calls below, which can then
        // fill or observe them without meeting null.
        MaterialParts = [];
        ChunkSummaries = [];
        LinkedArtifactTitles = [];
        SubjectSuggestions = [];
        MaterialTypes = [];
        TargetGroups = [];
        LengthOptions = [];
        DifficultyOptions = [];
        ToneOptions = [];
        DifferentiationLevelOptions = [];
        OutputFormatOptions = [];
        FocusOutputModeOptions = [];
        TaskModeOptions = [];
        NumberOfItemsOptions = [];
        SecondaryNumberOfItemsOptions = [];
        SequenceOptions = [];
        LessonOptions = [];

        // ToArray copies the suggestions once. Suggestions the service adds later are not seen by
        // this instance.
        _allSubjectSuggestions = subjectSuggestionService.GetSuggestions().ToArray();
        // Draft options are set up first and part tracking second. The refresh command comes last,
        // and its can-execute check uses IsLoading, so the command reports itself unavailable
        // while a load is in progress.
        InitializeDraftOptions();
        InitializeMaterialPartsTracking();
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !IsLoading);
    }

    /// <summary>
    /// The full constructor stores every supplied service. activityLinker is optional and defaults
    /// to null, so callers that do not link lesson phase activities can leave it out.
    /// </summary>
    public MaterialViewModel(SubjectSuggestionService subjectSuggestionService, MaterialRepository materialRepository, MaterialPartRepository materialPartRepository, MaterialPackageBuilder materialPackageBuilder, SubjectRepository subjectRepository, UserProfileRepository userProfileRepository, ClassroomRepository classroomRepository, SequenceRepository sequenceRepository, LessonRepository lessonRepository, ContextPlannerService contextPlannerService, ContextManagerViewModel contextManagerViewModel, ContextManagerService contextManagerService, AiProviderOptionsFactory aiProviderOptionsFactory, AiTaskService aiTaskService, FillInTheGapAiQualityPass fillInTheGapAiQualityPass, IAiOutputIngestionService aiOutputIngestionService, AiOutputQualityGuardrailService aiOutputQualityGuardrailService, MaterialVariationService materialVariationService, ShellNavigationService navigationService, ActiveTeachingContextService activeTeachingContextService, SessionDraftRegistry sessionDraftRegistry, DocumentOutputBuilder documentOutputBuilder, DocumentOutputTextFormatter documentOutputTextFormatter, ClipboardExportService clipboardExportService, DocxExportService docxExportService, DocumentSavePickerService documentSavePickerService, DocumentExportFileNameHelper documentExportFileNameHelper, DocumentOutputPreviewService documentOutputPreviewService, IDocumentPrintService documentPrintService, IAppStatusMessageService appStatusMessageService, LessonPhaseActivityLinker? activityLinker = null)
    {
        _allSubjectSuggestions = [];
        MaterialLanguageOverrideOptions = new ObservableCollection<string>(ClassroomLanguageSettingsResolver.LanguageLabelsWithInherit);
        MaterialParts = [];
        ChunkSummaries = [];
        LinkedArtifactTitles = [];
        SubjectSuggestions = [];
        MaterialTypes = [];
        TargetGroups = [];
        LengthOptions = [];
        DifficultyOptions = [];
        ToneOptions = [];
        DifferentiationLevelOptions = [];
        OutputFormatOptions = [];
        FocusOutputModeOptions = [];
        TaskModeOptions = [];
        NumberOfItemsOptions = [];
        SecondaryNumberOfItemsOptions = [];
        SequenceOptions = [];
        LessonOptions = [];

        // Only plain assignments happen here, so the dependencies are in place before the
        // initializer calls below run.
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _materialPackageBuilder = materialPackageBuilder;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _contextPlannerService = contextPlannerService;
        _contextManagerViewModel = contextManagerViewModel;
        _contextManagerService = contextManagerService;
        _aiProviderOptionsFactory = aiProviderOptionsFactory;
        _aiTaskService = aiTaskService;
        _fillInTheGapAiQualityPass = fillInTheGapAiQualityPass;
        _aiOutputIngestionService = aiOutputIngestionService;
        _aiOutputQualityGuardrailService = aiOutputQualityGuardrailService;
        _materialVariationService = materialVariationService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _sessionDraftRegistry = sessionDraftRegistry;
        _documentOutputBuilder = documentOutputBuilder;
        _documentOutputTextFormatter = documentOutputTextFormatter;
        _clipboardExportService = clipboardExportService;
        _docxExportService = docxExportService;
        _documentSavePickerService = documentSavePickerService;
        _documentExportFileNameHelper = documentExportFileNameHelper;
        _documentOutputPreviewService = documentOutputPreviewService;
        _documentPrintService = documentPrintService;
        _appStatusMessageService = appStatusMessageService;
        _activityLinker = activityLinker;

        // This runs after the dependencies are stored, so the same three setup steps as in the
        // lightest constructor see a fully wired instance.
        _allSubjectSuggestions = subjectSuggestionService.GetSuggestions().ToArray();
        InitializeDraftOptions();
        InitializeMaterialPartsTracking();
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !IsLoading);
    }

    /// <summary>
    /// The facade-based constructor has no suggestion service, so _allSubjectSuggestions keeps its
    /// empty array. generationService defaults to null, which leaves _aiTaskService null unless the
    /// caller passes one.
    /// </summary>
    public MaterialViewModel(IMaterialFacade materialFacade, string materialId, IMaterialGenerationService? generationService = null)
    {
        _allSubjectSuggestions = [];
        MaterialLanguageOverrideOptions = new ObservableCollection<string>(ClassroomLanguageSettingsResolver.LanguageLabelsWithInherit);
        MaterialParts = [];
        ChunkSummaries = [];
        LinkedArtifactTitles = [];
        SubjectSuggestions = [];
        MaterialTypes = [];
        TargetGroups = [];
        LengthOptions = [];
        DifficultyOptions = [];
        ToneOptions = [];
        DifferentiationLevelOptions = [];
        OutputFormatOptions = [];
        FocusOutputModeOptions = [];
        TaskModeOptions = [];
        NumberOfItemsOptions = [];
        SecondaryNumberOfItemsOptions = [];
        SequenceOptions = [];
        LessonOptions = [];

        // The facade and the material id are the only data sources wired here. Every repository
        // field stays null.
        _materialFacade = materialFacade;
        _materialId = materialId;
        _aiTaskService = generationService;
        // Unlike the other two constructors, no suggestion snapshot is taken before the shared
        // setup runs.
        InitializeDraftOptions();
        InitializeMaterialPartsTracking();
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !IsLoading);
    }

    /// <summary>
    /// Nullable, unlike Topic and Subject, so an untitled material can be told apart from one with
    /// an empty title.
    /// </summary>
    public string? Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Topic
    {
        get => _topic;
        set => SetProperty(ref _topic, value);
    }

    public string Subject
    {
        get => _subject;
        set
        {
            // RaiseEffectiveContextChanged runs only when SetProperty returns true. Setting the
            // subject again to the value it already holds therefore does not fire the extra
            // context notification.
            if (SetProperty(ref _subject, value))
            {
                RaiseEffectiveContextChanged();
            }
        }
    }
}
