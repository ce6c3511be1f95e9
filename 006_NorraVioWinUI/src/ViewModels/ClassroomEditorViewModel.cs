/*
 * Backs a create and edit page for one classroom. InitializeAsync fills the option lists, then
 * either applies preference defaults with a fresh Guid id or copies a stored Classroom into
 * bindable properties. SaveAsync, the draft insert behind OpenStudentManagement, DeleteAsync and
 * ArchiveSchoolYearAsync write back through the repositories and navigate to "classroom". Create
 * versus edit mode depends only on _loadedClassroom, which becomes non-null once a classroom is
 * loaded, inserted or found stored, so later saves update instead of insert. Country, authority
 * and institution type form a chain where each change refreshes the dependent option lists.
 * InitializeAsync must run first, since it sets the id and the flags the other actions check.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.ViewModels;

public sealed class ClassroomEditorViewModel : ViewModelBase
{
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly StudentProfileRepository _studentProfileRepository;
    private readonly SubjectSuggestionService _subjectSuggestionService;
    private readonly SchoolYearService _schoolYearService;
    private readonly InstitutionSuggestionService _institutionSuggestionService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private readonly AppPreferencesRepository _appPreferencesRepository;
    private readonly ISchoolYearArchiveService _schoolYearArchiveService;
    /// <summary>
    /// Holds the id even before the classroom is stored: a new editor gets a fresh Guid in "N" form
    /// (32 hex digits, no dashes), so the id alone does not tell a new classroom from an existing
    /// one.
    /// </summary>
    private string _classroomId = string.Empty;
    private string _selectedCountry = string.Empty;
    private string _selectedSchoolAuthority = string.Empty;
    private string _selectedInstitutionType = string.Empty;
    private string _name = string.Empty;
    private string _subject = string.Empty;
    private string _gradeLevel = string.Empty;
    private string _learningYear = string.Empty;
    private string _selectedTerm = string.Empty;
    private string _performanceLevel = "Mixed";
    private string _supportProfile = string.Empty;
    private string _languageEducationMode = "Default from subject";
    private string _instructionLanguage = "Same as subject language";
    private string _yourLanguage = "German";
    private string _studentInstructionLanguage = "German";
    private string _targetLanguage = "German";
    private string _addressingMode = "Whole class/group";
    private string _formalityLevel = "Informal";
    private string _availableSoldeRends = string.Empty;
    private string _excludedSoldeRends = string.Empty;
    private string _soldeRendsNote = string.Empty;
    /// <summary>
    /// Lesson length is kept as text for the binding; new editors take it from preferences, while
    /// loaded ones reset it to "45".
    /// </summary>
    private string _lessonLengthMinutes = "45";
    private string _selectedSchoolYear = string.Empty;
    private string _statusText = "Ready.";
    private int _studentCount;
    private int _differentiationSupportCount;
    /// <summary>
    /// Set when InitializeAsync was asked to edit an id the repository does not have; SaveAsync,
    /// OpenStudentManagement and ArchiveSchoolYearAsync refuse to act while it is true.
    /// </summary>
    private bool _wasClassroomMissing;
    /// <summary>
    /// The stored entity this editor writes into; null means create mode, and SaveAsync modifies
    /// and updates this same instance rather than building a new one.
    /// </summary>
    private Classroom? _loadedClassroom;
    /// <summary>
    /// While false, changes to Subject or GradeLevel rewrite Name; a change made through the Name
    /// setter sets it to true, and ApplyNewDefaults resets it to false.
    /// </summary>
    private bool _nameIsUserOwned;

    /// <summary>
    /// Only stores the dependencies; no data is read until InitializeAsync runs.
    /// </summary>
    public ClassroomEditorViewModel(
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        StudentProfileRepository studentProfileRepository,
        SubjectSuggestionService subjectSuggestionService,
        SchoolYearService schoolYearService,
        InstitutionSuggestionService institutionSuggestionService,
        TermSuggestionService termSuggestionService,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService,
        AppPreferencesRepository appPreferencesRepository,
        ISchoolYearArchiveService schoolYearArchiveService)
    {
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _studentProfileRepository = studentProfileRepository;
        _subjectSuggestionService = subjectSuggestionService;
        _schoolYearService = schoolYearService;
        _institutionSuggestionService = institutionSuggestionService;
        _termSuggestionService = termSuggestionService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        _appPreferencesRepository = appPreferencesRepository;
        _schoolYearArchiveService = schoolYearArchiveService;
    }

    /// <summary>
    /// Create mode is keyed to _loadedClassroom, not to ClassroomId, because a new classroom
    /// already carries a generated id.
    /// </summary>
    public bool IsNew => _loadedClassroom is null;

    public string PageTitle => IsNew ? "New Classroom" : "Edit Classroom";

    public string SelectedCountry
    {
        get => _selectedCountry;
        set
        {
            // Only a real change cascades: authority options are rebuilt for the new country
            // first, then institution types, which depend on both country and authority.
            if (SetProperty(ref _selectedCountry, value))
            {
                RefreshSchoolAuthorityOptions();
                RefreshInstitutionTypeOptions();
            }
        }
    }

    public string SelectedSchoolAuthority
    {
        get => _selectedSchoolAuthority;
        set
        {
            // An authority change rebuilds only the institution types; the authority list itself
            // stays as it is.
            if (SetProperty(ref _selectedSchoolAuthority, value))
            {
                RefreshInstitutionTypeOptions();
            }
        }
    }

    public string SelectedInstitutionType
    {
        get => _selectedInstitutionType;
        set => SetProperty(ref _selectedInstitutionType, value);
    }

    public string ClassroomId
    {
        get => _classroomId;
        private set
        {
            // IsNew reads _loadedClassroom, so these notifications reflect its state at the moment
            // the id changes; code that also changes _loadedClassroom announces again through
            // RaiseClassroomIdentityPropertiesChanged.
            if (SetProperty(ref _classroomId, value))
            {
                RaisePropertyChanged(nameof(IsNew));
                RaisePropertyChanged(nameof(PageTitle));
                RaisePropertyChanged(nameof(DeleteButtonVisibility));
            }
        }
    }

    public string Name
    {
        get => _name;
        set
        {
            // Only writes through this setter mark the name as user-owned; UpdateAutoName and
            // ApplyNewDefaults assign _name directly so they leave the flag alone. Assigning the
            // same value again does not set the flag either.
            if (SetProperty(ref _name, value))
            {
                _nameIsUserOwned = true;
            }
        }
    }

    public string Subject
    {
        get => _subject;
        set
        {
            if (SetProperty(ref _subject, value))
            {
                UpdateAutoName();
            }
        }
    }

    public string GradeLevel
    {
        get => _gradeLevel;
        set
        {
            if (SetProperty(ref _gradeLevel, value))
            {
                UpdateAutoName();
            }
        }
    }

    /// <summary>
    /// Builds the automatic name for a new classroom from the trimmed Subject and GradeLevel,
    /// skipping blank parts: Subject "Biology " with GradeLevel "7a" gives "Biology · 7a", and a
    /// blank grade gives just "Biology". It returns early once the user owns the name or a stored
    /// classroom is loaded, so a saved name is never overwritten.
    /// </summary>
    private void UpdateAutoName()
    {
        if (_nameIsUserOwned || _loadedClassroom is not null)
        {
            return;
        }

        string autoName = string.Join(
            " · ",
            new[] { Subject?.Trim(), GradeLevel?.Trim() }
                .Where(part => !string.IsNullOrWhiteSpace(part)));

        // SetProperty on the field, using the Name property name, raises the change for bindings
        // without running the Name setter, which would mark the name as user-owned.
        SetProperty(ref _name, autoName, nameof(Name));
    }

    public string LearningYear
    {
        get => _learningYear;
        set => SetProperty(ref _learningYear, value);
    }

    public string SelectedTerm
    {
        get => _selectedTerm;
        set => SetProperty(ref _selectedTerm, value);
    }

    public string PerformanceLevel
    {
        get => _performanceLevel;
        set => SetProperty(ref _performanceLevel, value);
    }

    public string SupportProfile
    {
        get => _supportProfile;
        set => SetProperty(ref _supportProfile, value);
    }

    public string LanguageEducationMode
    {
        get => _languageEducationMode;
        // Blank or null input, such as a cleared combo box, falls back to the default label
        // instead of storing an empty string; the language, addressing and formality setters below
        // follow the same pattern.
        set => SetProperty(ref _languageEducationMode, string.IsNullOrWhiteSpace(value) ? "Default from subject" : value);
    }

    public string InstructionLanguage
    {
        get => _instructionLanguage;
        set => SetProperty(ref _instructionLanguage, string.IsNullOrWhiteSpace(value) ? "Same as subject language" : value);
    }

    public string YourLanguage
    {
        get => _yourLanguage;
        set => SetProperty(ref _yourLanguage, string.IsNullOrWhiteSpace(value) ? "German" : value);
    }

    public string StudentInstructionLanguage
    {
        get => _studentInstructionLanguage;
        set => SetProperty(ref _studentInstructionLanguage, string.IsNullOrWhiteSpace(value) ? "German" : value);
    }

    public string TargetLanguage
    {
        get => _targetLanguage;
        set => SetProperty(ref _targetLanguage, string.IsNullOrWhiteSpace(value) ? "German" : value);
    }

    public string AddressingMode
    {
        get => _addressingMode;
        set => SetProperty(ref _addressingMode, string.IsNullOrWhiteSpace(value) ? "Whole class/group" : value);
    }

    public string FormalityLevel
    {
        get => _formalityLevel;
        set => SetProperty(ref _formalityLevel, string.IsNullOrWhiteSpace(value) ? "Informal" : value);
    }

    public string AvailableSoldeRends
    {
        get => _availableSoldeRends;
        set => SetProperty(ref _availableSoldeRends, value);
    }

    public string ExcludedSoldeRends
    {
        get => _excludedSoldeRends;
        set => SetProperty(ref _excludedSoldeRends, value);
    }

    public string SoldeRendsNote
    {
        get => _soldeRendsNote;
        set => SetProperty(ref _soldeRendsNote, value);
    }

    public string LessonLengthMinutes
    {
        get => _lessonLengthMinutes;
        set => SetProperty(ref _lessonLengthMinutes, value);
    }

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set => SetProperty(ref _selectedSchoolYear, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// The private setter means counts come only from LoadStudentSummary; the summary text is
    /// re-announced because it is computed from this value.
    /// </summary>
    public int StudentCount
    {
        get => _studentCount;
        private set
        {
            if (SetProperty(ref _studentCount, value))
            {
                RaisePropertyChanged(nameof(StudentSummaryText));
            }
        }
    }

    public int DifferentiationSupportCount
    {
        get => _differentiationSupportCount;
        private set
        {
            if (SetProperty(ref _differentiationSupportCount, value))
            {
                RaisePropertyChanged(nameof(DifferentiationSummaryText));
            }
        }
    }

    /// <summary>
    /// Example: 1 gives "1 student", and 0 gives "0 students".
    /// </summary>
    public string StudentSummaryText =>
        StudentCount == 1 ? "1 student" : $"{StudentCount} students";

    /// <summary>
    /// Zero reads "none recorded", 1 reads "1 profile", and 3 reads "3 profiles".
    /// </summary>
    public string DifferentiationSummaryText =>
        DifferentiationSupportCount != 0
            ? DifferentiationSupportCount == 1
                ? "Differentiation support: 1 profile"
                : $"Differentiation support: {DifferentiationSupportCount} profiles"
            : "Differentiation support: none recorded";

    public ObservableCollection<string> SchoolYearOptions { get; } = new();

    public ObservableCollection<string> SubjectSuggestions { get; } = new();

    public ObservableCollection<string> CountryOptions { get; } = new();

    public ObservableCollection<string> SchoolAuthorityOptions { get; } = new();

    public ObservableCollection<string> InstitutionTypeOptions { get; } = new();

    public ObservableCollection<string> TermOptions { get; } = new();

    public ObservableCollection<string> PerformanceLevelOptions { get; } = new()
    {
        "Mixed",
        "High",
        "Average",
        "Needs support",
        "Custom"
    };

    public ObservableCollection<string> InstructionLanguageOptions { get; } = new()
    {
        "Same as subject language",
        "Classroom language",
        "Custom"
    };

    /// <summary>
    /// Labels are mapped to stored codes by ToLanguageEducationModeStorage and back by
    /// ToLanguageEducationModeDisplay; the first entry has no stored code and is saved as null.
    /// </summary>
    public ObservableCollection<string> LanguageEducationModeOptions { get; } = new()
    {
        "Default from subject",
        "Content subject / ordinary subject",
        "Mother tongue / Language Arts",
        "Foreign language",
        "Additional language / ESL / DaF / DaZ",
        "Classical language",
        "Bilingual content subject"
    };

    /// <summary>
    /// Filled from the resolver's labels; the chosen labels are stored as codes through
    /// ClassroomLanguageSettingsResolver.ToCode.
    /// </summary>
    public ObservableCollection<string> LanguageOptions { get; } = new(ClassroomLanguageSettingsResolver.LanguageLabels);

    public ObservableCollection<string> AddressingModeOptions { get; } = new()
    {
        "Individual student",
        "Whole class/group"
    };

    public ObservableCollection<string> FormalityLevelOptions { get; } = new()
    {
        "Informal",
        "Formal"
    };

    public ObservableCollection<string> ContextDocumentSlots { get; } = new()
    {
        "General Curriculum",
        "Textbook Overview",
        "School Curriculum",
        "Learning Objectives",
        "School Year Planning"
    };

    /// <summary>
    /// Delete and archive are hidden in create mode; the value is recomputed only when
    /// RaiseClassroomIdentityPropertiesChanged or the ClassroomId setter announces it.
    /// </summary>
    public Visibility DeleteButtonVisibility => IsNew ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ArchiveSchoolYearVisibility => IsNew ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Runs synchronously and returns a completed task. Option lists are filled before any
    /// selection is set, so the cascading country and authority refreshes check against current
    /// lists. The id is trimmed, and the loaded classroom and missing flag are cleared first, so a
    /// reused view model keeps no state from an earlier classroom.
    /// </summary>
    public Task InitializeAsync(ClassroomEditorNavigationParameter parameter)
    {
        LoadSchoolYearOptions();
        LoadCountryOptions();
        LoadTermOptions();

        bool isNew = parameter.IsNew;
        ClassroomId = isNew ? string.Empty : parameter.ClassroomId.Trim();
        _loadedClassroom = null;
        _wasClassroomMissing = false;

        if (isNew)
        {
            // A new classroom gets its id up front, so the student summary and a later draft
            // insert all use the same key.
            ClassroomId = Guid.NewGuid().ToString("N");
            ApplyNewDefaults();
            LoadStudentSummary();
            StatusText = "Ready to create a classroom.";
            return Task.CompletedTask;
        }

        Classroom? classroom = _classroomRepository.GetById(ClassroomId);
        // For a missing classroom, defaults are shown, but _wasClassroomMissing stops Save and
        // student management from writing under the stale id.
        if (classroom is null)
        {
            ApplyNewDefaults();
            LoadStudentSummary();
            _wasClassroomMissing = true;
            StatusText = "Classroom not found. Return to Classroom and refresh the list.";
            return Task.CompletedTask;
        }

        // Assigned before any property, so UpdateAutoName sees edit mode and the identity
        // notifications report IsNew as false.
        _loadedClassroom = classroom;
        RaiseClassroomIdentityPropertiesChanged();
        // Parent before child: setting the country refreshes the authority list and may clear the
        // authority, so the stored authority and then the institution type are assigned
        // afterwards. These setters do not check values against the lists, so a stored value
        // missing from them still shows.
        SelectedCountry = classroom.Country ?? string.Empty;
        SelectedSchoolAuthority = classroom.SchoolAuthority ?? string.Empty;
        SelectedInstitutionType = classroom.InstitutionType ?? string.Empty;
        // The flag is set explicitly because the Name setter sets it only when the value actually
        // changes.
        _nameIsUserOwned = true;
        Name = classroom.Name;
        // Shows the subject's display name, or the raw SubjectId when no stored subject matches;
        // it must be set before the resolver call below, which receives it.
        Subject = ResolveSubjectDisplayName(classroom.SubjectId);
        GradeLevel = classroom.GradeLevel ?? string.Empty;
        LearningYear = string.Empty;
        SelectedTerm = string.IsNullOrWhiteSpace(classroom.Term) ? _termSuggestionService.GetDefaultTerm() : classroom.Term;
        PerformanceLevel = string.IsNullOrWhiteSpace(classroom.PerformanceLevel) ? "Mixed" : classroom.PerformanceLevel!;
        SupportProfile = classroom.SupportProfile ?? string.Empty;
        LanguageEducationMode = ToLanguageEducationModeDisplay(classroom.LanguageEducationMode);
        InstructionLanguage = string.IsNullOrWhiteSpace(classroom.InstructionLanguage) ? "Same as subject language" : classroom.InstructionLanguage!;
        var settings = ClassroomLanguageSettingsResolver.ResolveClassroom(classroom, Subject);
        YourLanguage = settings.YourLanguage;
        StudentInstructionLanguage = settings.StudentInstructionLanguage;
        TargetLanguage = settings.TargetLanguage;
        AddressingMode = string.IsNullOrWhiteSpace(classroom.AddressingMode) ? "Whole class/group" : classroom.AddressingMode!;
        FormalityLevel = string.IsNullOrWhiteSpace(classroom.FormalityLevel) ? "Informal" : classroom.FormalityLevel!;
        AvailableSoldeRends = classroom.AvailableSoldeRends ?? string.Empty;
        ExcludedSoldeRends = classroom.ExcludedSoldeRends ?? string.Empty;
        SoldeRendsNote = classroom.SoldeRendsNote ?? string.Empty;
        // Lesson length is not read from the classroom, so edit mode always shows 45.
        LessonLengthMinutes = "45";
        // A blank stored school year falls back to the year the school year service computes for
        // today.
        SelectedSchoolYear = string.IsNullOrWhiteSpace(classroom.SchoolYear) ? _schoolYearService.GetCurrentSchoolYear(DateTime.Today) : classroom.SchoolYear;
        LoadStudentSummary();
        StatusText = "Classroom loaded.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the name first, then the missing flag, then for a user profile; each failure is
    /// reported in StatusText and returns false without writing. On success it records the
    /// classroom as the user's last and active one, navigates, and returns true.
    /// </summary>
    public Task<bool> SaveAsync()
    {
        string name = Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText = "Enter a classroom name before saving.";
            return Task.FromResult(false);
        }

        if (_wasClassroomMissing)
        {
            StatusText = "This classroom is no longer available.";
            return Task.FromResult(false);
        }

        var user = _userProfileRepository.GetFirst();
        if (user is null)
        {
            StatusText = "No user is available for the classroom.";
            return Task.FromResult(false);
        }

        DateTime now = DateTime.UtcNow;
        // The subject is resolved or created before the classroom is written, with blank text
        // becoming "General"; EnsureSubject may insert a subject row here even if the classroom
        // write below then fails.
        string subjectId = EnsureSubject(EmptyToDefault(Subject, "General"));
        string schoolYear = EmptyToDefault(SelectedSchoolYear, _schoolYearService.GetCurrentSchoolYear(DateTime.Today));
        // In create mode a new entity is built from the editor's id, or from a fresh Guid when the
        // id is blank; in edit mode the loaded instance is modified in place.
        var classroom = _loadedClassroom ?? new Classroom
        {
            Id = string.IsNullOrWhiteSpace(ClassroomId) ? Guid.NewGuid().ToString("N") : ClassroomId,
            UserProfileId = user.Id,
            CreatedAt = now
        };

        // Keeps an existing owner and only fills a blank one with the first user profile.
        classroom.UserProfileId = string.IsNullOrWhiteSpace(classroom.UserProfileId) ? user.Id : classroom.UserProfileId;
        classroom.Name = name;
        classroom.SubjectId = subjectId;
        // Optional text fields are trimmed and saved as null when blank, so "  " and "" both store
        // null.
        classroom.GradeLevel = EmptyToNull(GradeLevel);
        classroom.Country = EmptyToNull(SelectedCountry);
        classroom.SchoolAuthority = EmptyToNull(SelectedSchoolAuthority);
        classroom.InstitutionType = EmptyToNull(SelectedInstitutionType);
        // SchoolType is written with the same value as InstitutionType.
        classroom.SchoolType = EmptyToNull(SelectedInstitutionType);
        classroom.SchoolYear = schoolYear;
        classroom.Term = EmptyToNull(SelectedTerm);
        classroom.PerformanceLevel = EmptyToNull(PerformanceLevel);
        classroom.SupportProfile = EmptyToNull(SupportProfile);
        classroom.LanguageEducationMode = ToLanguageEducationModeStorage(LanguageEducationMode);
        classroom.InstructionLanguage = EmptyToNull(InstructionLanguage);
        // Language labels are converted to codes for storage; InitializeAsync turns them back into
        // labels through the resolver.
        classroom.YourLanguageCode = ClassroomLanguageSettingsResolver.ToCode(YourLanguage);
        classroom.StudentInstructionLanguageCode = ClassroomLanguageSettingsResolver.ToCode(StudentInstructionLanguage);
        classroom.TargetLanguageCode = ClassroomLanguageSettingsResolver.ToCode(TargetLanguage);
        classroom.AddressingMode = EmptyToNull(AddressingMode);
        classroom.FormalityLevel = EmptyToNull(FormalityLevel);
        classroom.AvailableSoldeRends = EmptyToNull(AvailableSoldeRends);
        classroom.ExcludedSoldeRends = EmptyToNull(ExcludedSoldeRends);
        classroom.SoldeRendsNote = EmptyToNull(SoldeRendsNote);
        // AcademicLevel is derived from the performance level text rather than chosen separately.
        classroom.AcademicLevel = ParseAcademicLevel(PerformanceLevel);
        classroom.UpdatedAt = now;

        try
        {
            // The editor switches to edit mode only after a successful insert; if Insert throws,
            // _loadedClassroom stays null, so a retry inserts again instead of updating.
            if (_loadedClassroom is null)
            {
                _classroomRepository.Insert(classroom);
                ClassroomId = classroom.Id;
                _loadedClassroom = classroom;
                RaiseClassroomIdentityPropertiesChanged();
            }
            else
            {
                _classroomRepository.Update(classroom);
            }
        }
        catch (StorageOperationException exception)
        {
            // Only StorageOperationException is caught: its message becomes the status, and the
            // method returns before the active classroom or navigation changes.
            StatusText = exception.Message;
            return Task.FromResult(false);
        }

        PersistActiveClassroom(classroom);
        StatusText = "Classroom saved.";
        // Navigation here asks for a forced reload, while Cancel, which writes nothing, does not.
        _navigationService.NavigateTo("classroom", forceReload: true);
        return Task.FromResult(true);
    }

    public void Cancel()
    {
        _navigationService.NavigateTo("classroom", forceReload: false);
    }

    public void ClonePlaceholder()
    {
        StatusText = "Clone classroom will be added later.";
    }

    /// <summary>
    /// Opens a separate window for this classroom's students. Student profiles are keyed by
    /// ClassroomId, so a new classroom is first written as a draft. The window is not awaited, and
    /// this method returns once it is activated.
    /// </summary>
    public void OpenStudentManagement()
    {
        if (_wasClassroomMissing)
        {
            StatusText = "This classroom is no longer available.";
            return;
        }

        if (!EnsureDraftClassroomExistsForStudentManagement())
        {
            return;
        }

        var window = new StudentManagementWindow(ClassroomId);
        // Reloads the counts when the window closes, so changes made there show in the summary.
        window.Closed += (_, _) => LoadStudentSummary();
        window.Activate();
        StatusText = "Student management opened.";
    }

    /// <summary>
    /// Guarded by IsNew, so a classroom that was never stored is not deleted. The first user's last
    /// classroom, subject, sequence and lesson pointers are cleared only when they point at this
    /// classroom, and the active context is cleared only when this classroom is active.
    /// </summary>
    public Task DeleteAsync()
    {
        if (IsNew)
        {
            StatusText = "Save the classroom before deleting it.";
            return Task.CompletedTask;
        }

        _classroomRepository.Delete(ClassroomId);

        var user = _userProfileRepository.GetFirst();
        if (user is not null && user.LastClassroomId == ClassroomId)
        {
            user.LastClassroomId = null;
            user.LastSubjectId = null;
            user.LastSequenceId = null;
            user.LastLessonId = null;
            user.UpdatedAt = DateTime.UtcNow;
            _userProfileRepository.Update(user);
        }

        if (_activeTeachingContextService.ActiveClassroomId == ClassroomId)
        {
            _activeTeachingContextService.SetActiveClassroom(null);
        }

        StatusText = "Classroom deleted.";
        _navigationService.NavigateTo("classroom", forceReload: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-reads the classroom from the repository instead of using _loadedClassroom, so the archive
    /// works on the stored state and stops with a message if the row is gone.
    /// </summary>
    public async Task<SchoolYearArchiveResult> ArchiveSchoolYearAsync()
    {
        if (IsNew || _wasClassroomMissing)
        {
            return new SchoolYearArchiveResult(
                false,
                "Save the classroom before archiving its school year.",
                null,
                false,
                false);
        }

        var classroom = _classroomRepository.GetById(ClassroomId);
        if (classroom is null)
        {
            return new SchoolYearArchiveResult(
                false,
                "The classroom is no longer available. The school year has not been archived.",
                null,
                false,
                false);
        }

        // The archive call runs on a thread-pool thread; ConfigureAwait(true) resumes on the
        // captured context, so StatusText and navigation are updated back on the UI side.
        var result = await Task.Run(() => _schoolYearArchiveService.ArchiveSchoolYear(classroom)).ConfigureAwait(true);
        StatusText = result.SafeMessage;

        // Navigation happens only on success; on failure the editor stays open and shows the
        // message.
        if (result.Success)
        {
            _navigationService.NavigateTo("classroom", forceReload: true);
        }

        return result;
    }

    /// <summary>
    /// Picking a suggestion sets Subject, which also feeds the automatic name, and empties the
    /// suggestion list.
    /// </summary>
    public void SelectSubject(string subject)
    {
        Subject = subject;
        SubjectSuggestions.Clear();
    }

    /// <summary>
    /// Rebuilds the list on each call. Blank or whitespace-only text leaves it empty; otherwise it
    /// holds up to 8 service suggestions, in the service's order, that contain the trimmed text
    /// ignoring case, so "bio" would match "Biology".
    /// </summary>
    public void UpdateSubjectSuggestions(string subjectText)
    {
        SubjectSuggestions.Clear();

        string text = subjectText.Trim();
        if (text.Length == 0)
        {
            return;
        }

        foreach (string subject in _subjectSuggestionService.GetSuggestions()
                     .Where(subject => subject.Contains(text, StringComparison.OrdinalIgnoreCase))
                     .Take(8))
        {
            SubjectSuggestions.Add(subject);
        }
    }

    private void LoadSchoolYearOptions()
    {
        SchoolYearOptions.Clear();
        foreach (string schoolYear in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(schoolYear);
        }
    }

    /// <summary>
    /// Rebuilds the country list, then refreshes both dependent lists for whatever SelectedCountry
    /// holds at that moment, which may be a value left from an earlier initialization.
    /// </summary>
    private void LoadCountryOptions()
    {
        CountryOptions.Clear();
        foreach (string country in _institutionSuggestionService.GetCountries())
        {
            CountryOptions.Add(country);
        }

        RefreshSchoolAuthorityOptions();
        RefreshInstitutionTypeOptions();
    }

    /// <summary>
    /// Keeps the current authority only if it is still in the new list, compared ignoring case;
    /// otherwise it is cleared through the setter, which in turn rebuilds the institution types.
    /// </summary>
    private void RefreshSchoolAuthorityOptions()
    {
        string selectedAuthority = SelectedSchoolAuthority;
        SchoolAuthorityOptions.Clear();
        foreach (string authority in _institutionSuggestionService.GetAuthoritiesForCountry(SelectedCountry))
        {
            SchoolAuthorityOptions.Add(authority);
        }

        if (!ContainsOption(SchoolAuthorityOptions, selectedAuthority))
        {
            SelectedSchoolAuthority = string.Empty;
        }
    }

    /// <summary>
    /// Applies the same keep-or-clear rule to the institution type, using options for both the
    /// country and the authority.
    /// </summary>
    private void RefreshInstitutionTypeOptions()
    {
        string selectedInstitutionType = SelectedInstitutionType;
        InstitutionTypeOptions.Clear();
        foreach (string institutionType in _institutionSuggestionService.GetInstitutionTypes(SelectedCountry, SelectedSchoolAuthority))
        {
            InstitutionTypeOptions.Add(institutionType);
        }

        if (!ContainsOption(InstitutionTypeOptions, selectedInstitutionType))
        {
            SelectedInstitutionType = string.Empty;
        }
    }

    private void LoadTermOptions()
    {
        TermOptions.Clear();
        foreach (string term in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(term);
        }
    }

    /// <summary>
    /// Resets every editable field for a new classroom. Country, authority, institution type,
    /// performance level, lesson length and school year defaults come from app preferences. Name is
    /// cleared directly and marked as not user-owned, so later typing in subject or grade fills it
    /// automatically.
    /// </summary>
    private void ApplyNewDefaults()
    {
        var preferences = _appPreferencesRepository.Get();
        _nameIsUserOwned = false;
        SetProperty(ref _name, string.Empty, nameof(Name));
        Subject = string.Empty;
        GradeLevel = string.Empty;
        LearningYear = string.Empty;
        // Country is set before authority and institution type, so the cascade from the country
        // setter cannot clear the preferred values assigned afterwards.
        SelectedCountry = preferences.DefaultCountryCode ?? string.Empty;
        SelectedSchoolAuthority = preferences.DefaultAuthorityRegion ?? string.Empty;
        SelectedInstitutionType = preferences.DefaultInstitutionType ?? string.Empty;
        SelectedTerm = _termSuggestionService.GetDefaultTerm();
        PerformanceLevel = string.IsNullOrWhiteSpace(preferences.DefaultPerformanceLevel) ? "Mixed" : preferences.DefaultPerformanceLevel!;
        SupportProfile = string.Empty;
        LanguageEducationMode = "Default from subject";
        InstructionLanguage = "Same as subject language";
        // Language defaults are resolved while Subject is already empty, since it was cleared
        // above.
        var settings = ClassroomLanguageSettingsResolver.ResolveNewClassroom(preferences, Subject);
        YourLanguage = settings.YourLanguage;
        StudentInstructionLanguage = settings.StudentInstructionLanguage;
        TargetLanguage = settings.TargetLanguage;
        AddressingMode = "Whole class/group";
        FormalityLevel = "Informal";
        AvailableSoldeRends = string.Empty;
        ExcludedSoldeRends = string.Empty;
        SoldeRendsNote = string.Empty;
        // A zero or negative preference falls back to 45; the number is formatted with the
        // invariant culture, so 50 becomes "50".
        LessonLengthMinutes = (preferences.DefaultLessonLengthMinutes > 0 ? preferences.DefaultLessonLengthMinutes : 45).ToString(CultureInfo.InvariantCulture);
        // With auto-select on, the current school year is used; otherwise the preferred year, or
        // the current one when no preferred year is stored.
        SelectedSchoolYear = preferences.AutoSelectCurrentSchoolYear
            ? _schoolYearService.GetCurrentSchoolYear(DateTime.Today)
            : preferences.PreferredSchoolYear ?? _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
        SubjectSuggestions.Clear();
    }

    private void LoadStudentSummary()
    {
        // An empty id reports zero for both counts without querying the repository.
        if (string.IsNullOrWhiteSpace(ClassroomId))
        {
            StudentCount = 0;
            DifferentiationSupportCount = 0;
            return;
        }

        var summary = _studentProfileRepository.GetAggregateSummary(ClassroomId);
        StudentCount = summary.StudentCount;
        DifferentiationSupportCount = summary.DifferentiationSupportCount;
    }

    /// <summary>
    /// Counts a student as needing support when the flag is set, or when the learning profile is
    /// non-blank and is neither "Standard" nor "Advanced" in any letter case; the support profile
    /// is used when the learning profile is null. For example, "dyslexia" counts and "advanced"
    /// does not.
    /// </summary>
    private static bool IsSupportStudent(StudentProfile student)
    {
        string profile = student.LearningProfile ?? student.SupportProfile;
        return student.NeedsDifferentiationSupport ||
               (!string.IsNullOrWhiteSpace(profile) &&
                !string.Equals(profile, "Standard", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(profile, "Advanced", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matching ignores case, so an option "North" keeps a selection "north"; an empty selection is
    /// kept only if the list holds an empty entry.
    /// </summary>
    private static bool ContainsOption(ObservableCollection<string> options, string? value)
    {
        return options.Any(option => string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
    }

    private string ResolveSubjectDisplayName(string subjectId)
    {
        // Falls back to the stored id when no subject row exists for it.
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// Records the classroom and its subject as the first user's last used ones and makes the
    /// classroom active. With no user profile, nothing is recorded and the active classroom is not
    /// changed either.
    /// </summary>
    private void PersistActiveClassroom(Classroom classroom)
    {
        var user = _userProfileRepository.GetFirst();
        if (user is null)
        {
            return;
        }

        user.LastClassroomId = classroom.Id;
        user.LastSubjectId = classroom.SubjectId;
        user.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(user);
        _activeTeachingContextService.SetActiveClassroom(classroom.Id);
    }

    /// <summary>
    /// Makes sure a classroom row exists under ClassroomId before student profiles are edited. A
    /// row already stored is adopted as the loaded classroom when none is loaded, which switches to
    /// edit mode. Otherwise a draft is built from the current fields, named "New classroom draft"
    /// when Name is blank, inserted and made active. It returns false with a message when no user
    /// exists or the insert fails.
    /// </summary>
    private bool EnsureDraftClassroomExistsForStudentManagement()
    {
        // A blank id is replaced with a new Guid so the draft has a key to insert under.
        if (string.IsNullOrWhiteSpace(ClassroomId))
        {
            ClassroomId = Guid.NewGuid().ToString("N");
            RaiseClassroomIdentityPropertiesChanged();
        }

        var existing = _classroomRepository.GetById(ClassroomId);
        if (existing is not null)
        {
            if (_loadedClassroom is null)
            {
                _loadedClassroom = existing;
            }

            RaiseClassroomIdentityPropertiesChanged();
            return true;
        }

        var user = _userProfileRepository.GetFirst();
        if (user is null)
        {
            StatusText = "No user is available for the classroom.";
            return false;
        }

        DateTime now = DateTime.UtcNow;
        string schoolYear = EmptyToDefault(SelectedSchoolYear, _schoolYearService.GetCurrentSchoolYear(DateTime.Today));
        string subjectId = EnsureSubject(EmptyToDefault(Subject, "General"));
        string name = string.IsNullOrWhiteSpace(Name) ? "New classroom draft" : Name.Trim();

        var draft = new Classroom
        {
            Id = ClassroomId.Trim(),
            UserProfileId = user.Id,
            Name = name,
            SubjectId = subjectId,
            GradeLevel = EmptyToNull(GradeLevel),
            Country = EmptyToNull(SelectedCountry),
            SchoolAuthority = EmptyToNull(SelectedSchoolAuthority),
            InstitutionType = EmptyToNull(SelectedInstitutionType),
            SchoolType = EmptyToNull(SelectedInstitutionType),
            SchoolYear = schoolYear,
            Term = EmptyToNull(SelectedTerm),
            PerformanceLevel = EmptyToNull(PerformanceLevel),
            SupportProfile = EmptyToNull(SupportProfile),
            LanguageEducationMode = ToLanguageEducationModeStorage(LanguageEducationMode),
            InstructionLanguage = EmptyToNull(InstructionLanguage),
            YourLanguageCode = ClassroomLanguageSettingsResolver.ToCode(YourLanguage),
            StudentInstructionLanguageCode = ClassroomLanguageSettingsResolver.ToCode(StudentInstructionLanguage),
            TargetLanguageCode = ClassroomLanguageSettingsResolver.ToCode(TargetLanguage),
            AddressingMode = EmptyToNull(AddressingMode),
            FormalityLevel = EmptyToNull(FormalityLevel),
            AcademicLevel = ParseAcademicLevel(PerformanceLevel),
            CreatedAt = now,
            UpdatedAt = now
        };

        try
        {
            // PersistActiveClassroom runs inside the same try, so an exception from it also
            // returns false even though the draft is already inserted and loaded.
            _classroomRepository.Insert(draft);
            _loadedClassroom = draft;
            PersistActiveClassroom(draft);
            RaiseClassroomIdentityPropertiesChanged();
            StatusText = "Draft classroom prepared for student profiles.";
            return true;
        }
        catch (Exception)
        {
            // Any exception is caught here, unlike in SaveAsync, and only a fixed message is
            // shown.
            StatusText = "Could not prepare the draft classroom for student profiles.";
            return false;
        }
    }

    /// <summary>
    /// Accepts a subject id, a display name or a code, trying the id lookup first. When nothing
    /// matches, it inserts an active custom subject whose id and names are the entered text itself
    /// and whose code comes from CreateSubjectCode.
    /// </summary>
    private string EnsureSubject(string subjectText)
    {
        var existing = _subjectRepository.GetById(subjectText) ?? _subjectRepository.GetByDisplayNameOrCode(subjectText);
        if (existing is not null)
        {
            return existing.Id;
        }

        DateTime now = DateTime.UtcNow;
        var subject = new Subject
        {
            Id = subjectText,
            Code = CreateSubjectCode(subjectText),
            DisplayName = subjectText,
            LocalizedName = subjectText,
            SubjectGroup = "Custom",
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now
        };

        _subjectRepository.Insert(subject);
        return subject.Id;
    }

    /// <summary>
    /// Trims and lower-cases the text, then matches five fixed names. Everything else, including
    /// null and each PerformanceLevelOptions entry such as "Mixed", maps to Secondary1; " Adult
    /// Education " becomes AdultEducation.
    /// </summary>
    private static AcademicLevel ParseAcademicLevel(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "primary" => AcademicLevel.Primary,
            "secondary 2" => AcademicLevel.Secondary2,
            "adult education" => AcademicLevel.AdultEducation,
            "integration course" => AcademicLevel.IntegrationCourse,
            "academic prep" => AcademicLevel.AcademicPrep,
            _ => AcademicLevel.Secondary1
        };
    }

    /// <summary>
    /// Trims, then returns null for blank input: " 7a " gives "7a", and "   " gives null.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Trims like EmptyToNull but returns a fallback for blank input: a blank Subject with fallback
    /// "General" gives "General".
    /// </summary>
    private static string EmptyToDefault(string? value, string fallback)
    {
        string trimmed = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// Builds a lower-case slug: letters and digits are kept, and each run of other characters
    /// becomes a single hyphen, never a leading one. For example, "Art &amp; Design 2" becomes
    /// "art-design-2". A trailing hyphen is trimmed, and text with no letters or digits, such as
    /// "!!!", yields "general".
    /// </summary>
    private static string CreateSubjectCode(string subjectText)
    {
        var builder = new System.Text.StringBuilder();
        string lower = subjectText.Trim().ToLowerInvariant();
        foreach (char character in lower)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        string code = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(code) ? "general" : code;
    }

    /// <summary>
    /// Maps stored codes to display labels by exact, case-sensitive match after trimming; null,
    /// empty and unknown codes show as "Default from subject".
    /// </summary>
    private static string ToLanguageEducationModeDisplay(string? value) =>
        (value ?? string.Empty).Trim() switch
        {
            "None" => "Content subject / ordinary subject",
            "MotherTongue" => "Mother tongue / Language Arts",
            "ForeignLanguage" => "Foreign language",
            "AdditionalLanguage" => "Additional language / ESL / DaF / DaZ",
            "ClassicalLanguage" => "Classical language",
            "BilingualContent" => "Bilingual content subject",
            _ => "Default from subject"
        };

    /// <summary>
    /// Inverse of ToLanguageEducationModeDisplay: "Foreign language" stores "ForeignLanguage",
    /// while "Default from subject" or any unknown label stores null, which reads back as the
    /// default label.
    /// </summary>
    private static string? ToLanguageEducationModeStorage(string? value) =>
        (value ?? string.Empty).Trim() switch
        {
            "Content subject / ordinary subject" => "None",
            "Mother tongue / Language Arts" => "MotherTongue",
            "Foreign language" => "ForeignLanguage",
            "Additional language / ESL / DaF / DaZ" => "AdditionalLanguage",
            "Classical language" => "ClassicalLanguage",
            "Bilingual content subject" => "BilingualContent",
            _ => null
        };

    /// <summary>
    /// Re-announces every property derived from _loadedClassroom; call it after changing that
    /// field, since nothing else tells the bindings that create mode has ended.
    /// </summary>
    private void RaiseClassroomIdentityPropertiesChanged()
    {
        RaisePropertyChanged(nameof(IsNew));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(DeleteButtonVisibility));
        RaisePropertyChanged(nameof(ArchiveSchoolYearVisibility));
    }
}
