/*
 * Backs the evaluation editor page, which reviews either a student's work or a piece of teaching
 * material. It keeps the form state as change-notifying properties for binding. The setters coerce
 * blank or null input to defaults, raise change events for the properties derived from them, and
 * in some cases cascade into other selections. The _isInitializing flag is the shared switch that
 * holds back those cascades and overwrites while saved data is being pushed into the properties.
 * AI generation runs against a single CancellationTokenSource field, which RequestStopGeneration
 * cancels. All collaborators arrive through the constructor.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Evaluation;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.TextExtraction;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Data access for the evaluation itself and for every entity it can point at. These cover
    /// students and their work items, sequences, worksheets, lessons, plan items, materials,
    /// classrooms, subjects and the user profile.
    /// </summary>
    private readonly EvaluationRepository _evaluationRepository;
    private readonly StudentWorkItemRepository _studentWorkItemRepository;
    private readonly StudentProfileRepository _studentProfileRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _worksheetSectionRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly LessonPlanItemMaterialRepository _lessonPlanItemMaterialRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    /// <summary>
    /// Helpers for school year and term suggestions, shell navigation, and the active teaching
    /// context shared with other pages.
    /// </summary>
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly ContextManagerService _contextManagerService;
    private readonly ContextManagerViewModel _contextManagerViewModel;
    private readonly NorraVio.Repositories.ContextItemRepository _contextItemRepository;
    private readonly ContextItemDataRepository _contextItemDataRepository;
    private readonly FileIntakeService _fileIntakeService;
    /// <summary>
    /// AI services for the two review modes: material review feedback and student work feedback.
    /// </summary>
    private readonly TeachingMaterialReviewAiService _teachingMaterialReviewAiService;
    private readonly StudentWorkFeedbackAiService _studentWorkFeedbackAiService;
    /// <summary>
    /// Output pipeline collaborators: clipboard copy, document building and text formatting, DOCX
    /// export with a save picker and file naming, and preview.
    /// </summary>
    private readonly ClipboardExportService _clipboardExportService;
    private readonly DocumentOutputBuilder _documentOutputBuilder;
    private readonly DocumentOutputTextFormatter _documentOutputTextFormatter;
    private readonly DocxExportService _docxExportService;
    private readonly DocumentSavePickerService _documentSavePickerService;
    private readonly DocumentExportFileNameHelper _documentExportFileNameHelper;
    private readonly DocumentOutputPreviewService _documentOutputPreviewService;
    private readonly PrivacyPassService _privacyPassService;
    private readonly TextExtractionService _textExtractionService;
    private readonly IAppStatusMessageService _appStatusMessageService;

    /// <summary>
    /// Fixed rubric labels, one for each of the five kinds of context material. The
    /// EvaluationContextSlot properties below cover the same five kinds.
    /// </summary>
    private const string AssignmentRubric = "Assignment";
    private const string SolutionRubric = "Solution";
    private const string StandardsRubric = "Evaluation Standards";
    private const string StudentWorkRubric = "Student Work";
    private const string TeachingMaterialRubric = "Teaching Material";

    /// <summary>
    /// Identifier fields start as empty strings rather than null, and their setters turn null into
    /// "". Callers can therefore test them with string.IsNullOrWhiteSpace and never meet a null.
    /// </summary>
    private string _evaluationId = "";
    private string _classroomId = "";
    private string _sequenceId = "";
    private string _lessonId = "";
    private string _worksheetId = "";
    private string _materialId = "";
    private string _title = "";
    /// <summary>
    /// The mode is stored twice, as an internal key and as a display label. Both start on
    /// StudentWorkReview so they agree before any evaluation is loaded. The two setters keep them
    /// in sync afterwards.
    /// </summary>
    private string _evaluationMode = "StudentWorkReview";
    private string _selectedEvaluationModeLabel = EvaluationModes.GetLabel("StudentWorkReview");
    private string _evaluationType = "Review";
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    private DateTimeOffset? _evaluationDate;
    private string _assignmentTitle = "";
    private string _evaluationObjectives = "";
    private string _evaluationStandards = "";
    private string _notes = "";
    private string _teacherNotes = "";
    private string _manualObservation = "";
    /// <summary>
    /// New evaluations start as Draft. The Status setter also falls back to Draft whenever it is
    /// given a blank value.
    /// </summary>
    private string _status = "Draft";
    private string _statusText = "Ready.";
    private bool _hasClassroom;
    private string _classroomName = "No classroom selected";
    private string _classroomContextText = "No classroom selected. This review will be standalone.";
    private string _subject = "";
    private string _gradeLevel = "";
    private string _institutionType = "";
    private string _performanceLevel = "";
    private string _sequenceName = "No sequence";
    private string _worksheetName = "No worksheet";
    private string _lessonName = "No lesson";
    private string _materialName = "No material";
    private bool _autoAssignStudent;
    private string _studentProfileId = "";
    private string _studentAlias = "";
    /// <summary>
    /// Defaults to the first entry of ReviewFocusOptions, so a fresh form shows a valid picker
    /// selection.
    /// </summary>
    private string _selectedReviewFocus = "General didactic quality";
    private string _reviewFocusNote = "";
    /// <summary>
    /// No review target is set until one is chosen. The type and source both use the literal "None"
    /// rather than an empty string.
    /// </summary>
    private string _reviewTargetType = "None";
    private string _reviewTargetId = "";
    private string _reviewTargetTitle = "";
    private string _reviewTargetScope = "";
    private string _reviewTargetSubtitle = "";
    private string _reviewTargetWarning = "";
    /// <summary>
    /// Individual focus checkboxes for teaching material review, separate from the single
    /// review-focus picker value.
    /// </summary>
    private bool _focusClarity;
    private bool _focusDifficulty;
    private bool _focusDifferentiation;
    private bool _focusInstructions;
    private bool _focusAgeAppropriateness;
    private bool _focusDidacticQuality;
    private bool _focusAlignment;
    private bool _focusAccessibility;
    private bool _reviewTargetIsMetadataOnly;
    private string _reviewTargetSource = "None";
    private string _reviewResultTargetKey = "";
    private string _teachingMaterialFeedbackStatusText = "";
    private string _teachingMaterialFeedbackText = "";
    private string _teachingMaterialReviewPromptPreviewText = "";
    private string _teachingMaterialReviewParseStatus = "";
    private string _filteredStudentText = "";
    /// <summary>
    /// Snapshots of what was loaded. InstructionLanguage reads straight from _loadedClassroom, so
    /// it stays empty until a classroom has been loaded.
    /// </summary>
    private TeachingEvaluation? _loadedEvaluation;
    private Classroom? _loadedClassroom;
    private bool _wasEvaluationMissing;
    /// <summary>
    /// True while loaded data is being copied into the properties. During that time
    /// SelectedEvaluationModeLabel does not rewrite the mode or title. SelectedStudentOption only
    /// fills an empty alias. SelectedSequenceOption skips reloading and resetting the worksheet,
    /// lesson and material lists.
    /// </summary>
    private bool _isInitializing;
    private bool _isTeachingMaterialFeedbackBusy;
    private AiDebugSnapshot? _lastTeachingMaterialReviewDebugSnapshot;
    private bool _isPrivacyPassBusy;
    private bool _isTextExtractionBusy;
    private DateTime? _privacyPassCompletedAt;
    private bool _privacyPassCompleted;
    private bool _privacyPassContainsSensitiveSupportData;
    private string _privacyPassStatus = "";
    private string _privacyPassReportId = "";
    private bool _isStudentFeedbackBusy;
    /// <summary>
    /// Non-null only while a generation is running. RequestStopGeneration reads it and does nothing
    /// when it is null.
    /// </summary>
    private CancellationTokenSource? _generationCancellation;
    private DateTime? _studentFeedbackCreatedAt;
    private DateTime? _studentFeedbackReviewedAt;
    private string _studentFeedbackStatusText = "";
    private string _studentFeedbackDraftText = "";
    private bool _studentFeedbackReviewStatusWasMissing;
    private AiDebugSnapshot? _lastStudentFeedbackDebugSnapshot;
    private string _studentFeedbackParseStatus = "";
    private string _studentFeedbackDiagnosticText = "";
    private string _studentFeedbackReviewedText = "";
    private string _studentFeedbackReviewStatus = "None";
    private string _studentFeedbackReviewerNote = "";
    /// <summary>
    /// Current picker selections. Each one is bound to the matching ObservableCollection of
    /// EvaluationSelectionOption below.
    /// </summary>
    private EvaluationSelectionOption? _selectedStudentOption;
    private EvaluationSelectionOption? _selectedSequenceOption;
    private EvaluationSelectionOption? _selectedWorksheetOption;
    private EvaluationSelectionOption? _selectedLessonOption;
    private EvaluationSelectionOption? _selectedMaterialOption;
    private EvaluationSelectionOption? _selectedAssignmentContextItem;
    private EvaluationSelectionOption? _selectedSolutionContextItem;
    private EvaluationSelectionOption? _selectedStandardsContextItem;
    private EvaluationSelectionOption? _selectedStudentWorkContextItem;
    private EvaluationSelectionOption? _selectedTeachingMaterialContextItem;
    private StudentWorkItem? _selectedStudentWorkItem;

    /// <summary>
    /// Display labels for the mode picker. SelectedEvaluationModeLabel maps a chosen label back to
    /// a key. It compares, ignoring case, against
    /// EvaluationModes.GetLabel("TeachingMaterialReview"), and any other text becomes
    /// StudentWorkReview.
    /// </summary>
    public ObservableCollection<string> EvaluationModeOptions { get; } = new()
    {
        "Student Work Review",
        "Teaching Material Review"
    };

    /// <summary>
    /// Fixed list for the review focus picker. "Custom focus" is the last entry, and
    /// _reviewFocusNote exists to hold free-text focus detail.
    /// </summary>
    public ObservableCollection<string> ReviewFocusOptions { get; } = new()
    {
        "General didactic quality",
        "Learning objective alignment",
        "Language level / learner proficiency",
        "Clarity of instructions",
        "Task and solution separation",
        "Differentiation and inclusion",
        "Worksheet structure",
        "Lesson coherence and timing",
        "Cognitive activation",
        "Assessment suitability",
        "Classroom usability",
        "Export/layout readability",
        "Custom focus"
    };

    /// <summary>
    /// These lists start empty and hold no entries until something fills them. Their bound pickers
    /// therefore show nothing until then.
    /// </summary>
    public ObservableCollection<string> SchoolYearOptions { get; } = new();
    public ObservableCollection<string> TermOptions { get; } = new();
    public ObservableCollection<string> EvaluationTypeOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> SequenceOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> WorksheetOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> LessonOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> MaterialOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> StudentOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> AssignmentContextOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> SolutionContextOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> StandardsContextOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> StudentWorkContextOptions { get; } = new();
    public ObservableCollection<EvaluationSelectionOption> TeachingMaterialContextOptions { get; } = new();
    public ObservableCollection<StudentWorkItem> StudentWorkItems { get; } = new();

    /// <summary>
    /// One slot per kind of context. SlotKey is the machine key, while DisplayName and HelperText
    /// are what the user sees.
    /// </summary>
    public EvaluationContextSlot StudentWorkSlot { get; } = new()
    {
        SlotKey = "StudentWork",
        DisplayName = "Student Work",
        HelperText = "Add the work to review. Assignment and solution are optional."
    };

    public EvaluationContextSlot AssignmentSlot { get; } = new()
    {
        SlotKey = "Assignment",
        DisplayName = "Assignment",
        HelperText = "Optional: add the original task or worksheet."
    };

    public EvaluationContextSlot SolutionSlot { get; } = new()
    {
        SlotKey = "Solution",
        DisplayName = "Solution",
        HelperText = "Optional: add a solution, answer key, or model answer."
    };

    public EvaluationContextSlot EvaluationStandardsSlot { get; } = new()
    {
        SlotKey = "EvaluationStandards",
        DisplayName = "Evaluation Standards",
        HelperText = "Optional: add rubric, criteria, or teacher notes for qualitative feedback guidance only."
    };

    /// <summary>
    /// The teaching material slot is shown as "Review Target" because in material review mode it
    /// holds the item under review.
    /// </summary>
    public EvaluationContextSlot TeachingMaterialSlot { get; } = new()
    {
        SlotKey = "TeachingMaterial",
        DisplayName = "Review Target",
        HelperText = "Select a material, worksheet, lesson plan, note, or processed file to review."
    };

    /// <summary>
    /// Only stores its dependencies. No data is loaded here, so every property keeps its field
    /// default until a load runs.
    /// </summary>
    public EvaluationStudioViewModel(
        EvaluationRepository evaluationRepository,
        StudentWorkItemRepository studentWorkItemRepository,
        StudentProfileRepository studentProfileRepository,
        SequenceRepository sequenceRepository,
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository worksheetSectionRepository,
        LessonRepository lessonRepository,
        LessonPlanItemRepository lessonPlanItemRepository,
        LessonPlanItemMaterialRepository lessonPlanItemMaterialRepository,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService,
        ContextManagerService contextManagerService,
        ContextManagerViewModel contextManagerViewModel,
        NorraVio.Repositories.ContextItemRepository contextItemRepository,
        ContextItemDataRepository contextItemDataRepository,
        FileIntakeService fileIntakeService,
        TeachingMaterialReviewAiService teachingMaterialReviewAiService,
        StudentWorkFeedbackAiService studentWorkFeedbackAiService,
        ClipboardExportService clipboardExportService,
        DocumentOutputBuilder documentOutputBuilder,
        DocumentOutputTextFormatter documentOutputTextFormatter,
        DocxExportService docxExportService,
        DocumentSavePickerService documentSavePickerService,
        DocumentExportFileNameHelper documentExportFileNameHelper,
        DocumentOutputPreviewService documentOutputPreviewService,
        PrivacyPassService privacyPassService,
        TextExtractionService textExtractionService,
        IAppStatusMessageService appStatusMessageService)
    {
        _evaluationRepository = evaluationRepository;
        _studentWorkItemRepository = studentWorkItemRepository;
        _studentProfileRepository = studentProfileRepository;
        _sequenceRepository = sequenceRepository;
        _worksheetRepository = worksheetRepository;
        _worksheetSectionRepository = worksheetSectionRepository;
        _lessonRepository = lessonRepository;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _lessonPlanItemMaterialRepository = lessonPlanItemMaterialRepository;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _contextManagerService = contextManagerService;
        _contextManagerViewModel = contextManagerViewModel;
        _contextItemRepository = contextItemRepository;
        _contextItemDataRepository = contextItemDataRepository;
        _fileIntakeService = fileIntakeService;
        _teachingMaterialReviewAiService = teachingMaterialReviewAiService;
        _studentWorkFeedbackAiService = studentWorkFeedbackAiService;
        _clipboardExportService = clipboardExportService;
        _documentOutputBuilder = documentOutputBuilder;
        _documentOutputTextFormatter = documentOutputTextFormatter;
        _docxExportService = docxExportService;
        _documentSavePickerService = documentSavePickerService;
        _documentExportFileNameHelper = documentExportFileNameHelper;
        _documentOutputPreviewService = documentOutputPreviewService;
        _privacyPassService = privacyPassService;
        _textExtractionService = textExtractionService;
        _appStatusMessageService = appStatusMessageService;
    }

    /// <summary>
    /// Copies the field to a local first. The field can then be cleared between the null check and
    /// the Cancel call without causing a null dereference.
    /// </summary>
    public void RequestStopGeneration()
    {
        var cancellation = _generationCancellation;
        if (cancellation == null)
            return;

        // The user-stop mark is recorded before Cancel. Code reacting to the token's cancellation
        // can then already see that the stop came from the user.
        RuntimeCancellationEvidence.MarkUserStop(cancellation.Token);
        cancellation.Cancel();
        StatusText = "Stopping generation...";
    }

    /// <summary>
    /// A whitespace-only id also counts as new, matching how the id fields are tested elsewhere.
    /// </summary>
    public bool IsNew => string.IsNullOrWhiteSpace(EvaluationId);

    public string PageTitle => IsNew ? "New Evaluation / Review" : "Edit Evaluation / Review";

    public string EvaluationId
    {
        get => _evaluationId;
        private set
        {
            // IsNew, PageTitle and DeleteButtonVisibility all depend on the id. They are
            // re-announced only when the id actually changes.
            if (SetProperty(ref _evaluationId, value))
            {
                RaisePropertyChanged(nameof(IsNew));
                RaisePropertyChanged(nameof(PageTitle));
                RaisePropertyChanged(nameof(DeleteButtonVisibility));
            }
        }
    }

    public string ClassroomId
    {
        get => _classroomId;
        // Null becomes "" so the identifier properties never expose null.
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

    public string WorksheetId
    {
        get => _worksheetId;
        private set => SetProperty(ref _worksheetId, value ?? "");
    }

    public string MaterialId
    {
        get => _materialId;
        private set => SetProperty(ref _materialId, value ?? "");
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string EvaluationMode
    {
        get => _evaluationMode;
        private set
        {
            // The value is normalized before comparing, so a value that normalizes to the current
            // key changes nothing and raises no events. On a real change, the label is synced and
            // every mode-dependent group of properties is re-announced.
            var normalized = EvaluationModes.Normalize(value);
            if (!SetProperty(ref _evaluationMode, normalized))
                return;

            // This does not loop. Setting TeachingMaterialReview sets the label to
            // GetLabel("TeachingMaterialReview"). The label setter maps that back to
            // TeachingMaterialReview. SetProperty then returns false, and the chain stops.
            SelectedEvaluationModeLabel = EvaluationModes.GetLabel(normalized);
            RaiseModePropertiesChanged();
            RaiseTeachingMaterialFeedbackStateChanged();
            RaisePrivacyPassPropertiesChanged();
            RaiseStudentFeedbackStateChanged();
        }
    }

    public string SelectedEvaluationModeLabel
    {
        get => _selectedEvaluationModeLabel;
        set
        {
            // A blank label falls back to the student work label, so the picker can never end up
            // with no selection.
            var normalized = string.IsNullOrWhiteSpace(value)
                ? EvaluationModes.GetLabel("StudentWorkReview")
                : value;

            if (!SetProperty(ref _selectedEvaluationModeLabel, normalized))
                return;

            // While initializing, only the label is stored. This keeps the mode and title that
            // were loaded from being rewritten by the picker echoing the saved value.
            if (!_isInitializing)
            {
                EvaluationMode = string.Equals(
                    normalized,
                    EvaluationModes.GetLabel("TeachingMaterialReview"),
                    StringComparison.OrdinalIgnoreCase)
                    ? "TeachingMaterialReview"
                    : "StudentWorkReview";

                // The default title is applied only when the user has left Title blank. An
                // existing title is never replaced by a mode switch.
                if (string.IsNullOrWhiteSpace(Title))
                    Title = EvaluationMode == "TeachingMaterialReview"
                        ? "Teaching Material Review"
                        : "Student Work Review";
            }
        }
    }

    public string EvaluationType
    {
        get => _evaluationType;
        // A blank type is stored as "Review", so the field is never empty.
        set => SetProperty(ref _evaluationType, string.IsNullOrWhiteSpace(value) ? "Review" : value);
    }

    public DateTimeOffset? EvaluationDate
    {
        get => _evaluationDate;
        set => SetProperty(ref _evaluationDate, value);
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

    public string AssignmentTitle
    {
        get => _assignmentTitle;
        set => SetProperty(ref _assignmentTitle, value);
    }

    public string EvaluationObjectives
    {
        get => _evaluationObjectives;
        set => SetProperty(ref _evaluationObjectives, value);
    }

    public string EvaluationStandards
    {
        get => _evaluationStandards;
        set => SetProperty(ref _evaluationStandards, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value);
    }

    public string TeacherNotes
    {
        get => _teacherNotes;
        set
        {
            // Teacher notes and manual observation feed the teaching material feedback state. Its
            // dependent properties are refreshed only when the text actually changes.
            if (SetProperty(ref _teacherNotes, value))
                RaiseTeachingMaterialFeedbackStateChanged();
        }
    }

    public string ManualObservation
    {
        get => _manualObservation;
        set
        {
            if (SetProperty(ref _manualObservation, value))
                RaiseTeachingMaterialFeedbackStateChanged();
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, string.IsNullOrWhiteSpace(value) ? "Draft" : value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool HasClassroom
    {
        get => _hasClassroom;
        private set
        {
            // The two visibility properties are derived from HasClassroom and are re-announced
            // together. A no-change assignment raises nothing.
            if (!SetProperty(ref _hasClassroom, value))
                return;

            RaisePropertyChanged(nameof(HasClassroomVisibility));
            RaisePropertyChanged(nameof(NoClassroomVisibility));
        }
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
    /// Computed on each read with no backing field. It raises no change event of its own when
    /// _loadedClassroom is replaced.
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

    public string WorksheetName
    {
        get => _worksheetName;
        private set => SetProperty(ref _worksheetName, value);
    }

    public string LessonName
    {
        get => _lessonName;
        private set => SetProperty(ref _lessonName, value);
    }

    public string MaterialName
    {
        get => _materialName;
        private set => SetProperty(ref _materialName, value);
    }

    public bool AutoAssignStudent
    {
        get => _autoAssignStudent;
        set => SetProperty(ref _autoAssignStudent, value);
    }

    public string StudentAlias
    {
        get => _studentAlias;
        set => SetProperty(ref _studentAlias, value);
    }

    public EvaluationSelectionOption? SelectedStudentOption
    {
        get => _selectedStudentOption;
        set
        {
            // An unchanged selection returns early and leaves StudentAlias untouched.
            if (!SetProperty(ref _selectedStudentOption, value))
                return;

            // Selecting an option with no id, or null, clears the stored student profile id.
            _studentProfileId = value?.Id ?? "";
            // Outside initialization, picking a student always overwrites the alias. During
            // initialization it only fills an empty alias, so a saved alias survives loading.
            // SecondaryText is used unless it is null, so an empty SecondaryText still wins over
            // DisplayText.
            if (!string.IsNullOrWhiteSpace(value?.Id) && (!_isInitializing || string.IsNullOrWhiteSpace(StudentAlias)))
                StudentAlias = value.SecondaryText ?? value.DisplayText;
        }
    }

    public EvaluationSelectionOption? SelectedSequenceOption
    {
        get => _selectedSequenceOption;
        set
        {
            if (!SetProperty(ref _selectedSequenceOption, value))
                return;

            // The id and display name are derived together: a blank id gives SequenceId "" and the
            // name "No sequence".
            SequenceId = value?.Id ?? "";
            SequenceName = string.IsNullOrWhiteSpace(value?.Id) ? "No sequence" : value.DisplayText;
            // Raised even during initialization, before the early return, because the feedback
            // state depends on the sequence.
            RaiseTeachingMaterialFeedbackStateChanged();
            // While loading, the early return keeps the worksheet, lesson and material selections
            // restored from the saved evaluation.
            if (_isInitializing)
                return;

            // A user-chosen sequence reloads each dependent list and resets it in a fixed order:
            // worksheets, then lessons, then materials. For each list, SelectOption is given an
            // empty id and a callback that assigns the matching property.
            LoadWorksheetOptions();
            SelectOption(WorksheetOptions, "", option => SelectedWorksheetOption = option);
            LoadLessonOptions();
            SelectOption(LessonOptions, "", option => SelectedLessonOption = option);
            LoadMaterialOptions();
            SelectOption(MaterialOptions, "", option => SelectedMaterialOption = option);
        }
    }
}
