/*
 * Edits one teaching sequence together with its ordered planning rows, and turns those rows into
 * stored lesson drafts. InitializeAsync must run first: it refills the year and term options,
 * clears earlier state, and then does one of three things. It prepares a new sequence with a fresh
 * id, or it marks a requested sequence as missing, or it loads an existing sequence and its rows
 * and merges in lessons already stored under it. SaveSequenceAsync writes the sequence either
 * alone or together with its non-empty rows, then records it in the user profile and the active
 * teaching context. Lesson-draft actions save the sequence first, insert a lesson for each row,
 * and store the new id in the row's LessonId. If any row points at a lesson that no longer exists,
 * they persist only the rows they changed.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Text;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Models.Planning;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.ViewModels;

public sealed class SequenceEditorViewModel : ViewModelBase
{
    private readonly SequenceRepository _sequenceRepository;
    private readonly SequencePlanRowRepository _sequencePlanRowRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ShellNavigationService _navigationService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private bool _hasClassroom;
    /// <summary>
    /// Null means the sequence has not been stored yet; IsNew, PageTitle and DeleteButtonVisibility
    /// are derived from it. SaveSequenceAsync reuses this same instance, so later saves update the
    /// sequence instead of inserting it again.
    /// </summary>
    private Sequence? _loadedSequence;
    /// <summary>
    /// Set only by LoadClassroomContext, and only for a classroom that exists and is not archived.
    /// It supplies the default year and term, the subject id used on save, and the input to
    /// InstructionLanguage.
    /// </summary>
    private Classroom? _loadedClassroom;
    /// <summary>
    /// Set when an id passed for editing is not found. While it is set, every save returns false;
    /// without it, a save would insert a brand-new sequence under the requested id.
    /// </summary>
    private bool _wasSequenceMissing;
    /// <summary>
    /// True while the bulk draft action runs. It blocks a second bulk run, drives
    /// CanCreateMissingLessonDrafts, and stops OpenOrCreateLessonDraftAsync from navigating away to
    /// the created lesson.
    /// </summary>
    private bool _isCreatingMissingLessonDrafts;
    private string _sequenceId = "";
    private string _classroomId = "";
    private string _name = "";
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    private string _learningObjectives = "";
    private string _successCriteria = "";
    private string _notes = "";
    private string _statusText = "Ready.";
    private string _classroomName = "No classroom selected";
    private string _classroomContextText = "No classroom selected. This sequence will be standalone.";
    private string _subject = "";
    private string _gradeLevel = "";
    private string _institutionType = "";
    private string _performanceLevel = "";
    /// <summary>
    /// Holds keys of rows whose single-row draft action is still awaiting. A second request for the
    /// same row is refused instead of inserting a second lesson.
    /// </summary>
    private readonly HashSet<string> _lessonDraftRowsInFlight = new(StringComparer.Ordinal);

    public ObservableCollection<string> SchoolYearOptions { get; } = [];

    public ObservableCollection<string> TermOptions { get; } = [];

    public ObservableCollection<string> ContextDocumentSlots { get; } =
    [
        "Sequence Plan",
        "Learning Objectives",
        "Source Material",
        "Lessons",
        "Materials"
    ];

    /// <summary>
    /// The position of a row in this collection is its persisted order.
    /// RecalculatePlanRowSortOrders and GetPersistablePlanRows rewrite SortOrder from the index
    /// rather than trusting stored values.
    /// </summary>
    public ObservableCollection<SequencePlanRow> PlanRows { get; } = [];

    public SequenceEditorViewModel(
        SequenceRepository sequenceRepository,
        SequencePlanRowRepository sequencePlanRowRepository,
        LessonRepository lessonRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ShellNavigationService navigationService,
        ActiveTeachingContextService activeTeachingContextService)
    {
        _sequenceRepository = sequenceRepository;
        _sequencePlanRowRepository = sequencePlanRowRepository;
        _lessonRepository = lessonRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _navigationService = navigationService;
        _activeTeachingContextService = activeTeachingContextService;
        // PlanRowsEmptyStateVisibility is computed from Count and has no setter. This handler is
        // the only thing that tells bindings it changed.
        PlanRows.CollectionChanged += PlanRows_CollectionChanged;

        AddPlanRowCommand = new RelayCommand(AddPlanRow);
        RemovePlanRowCommand = new RelayCommand<SequencePlanRow>(RemovePlanRow);
        MovePlanRowUpCommand = new RelayCommand<SequencePlanRow>(MovePlanRowUp);
        MovePlanRowDownCommand = new RelayCommand<SequencePlanRow>(MovePlanRowDown);
        CreateMissingLessonDraftsCommand = new RelayCommand(async () => await CreateMissingLessonDraftsAsync());
        OpenOrCreateLessonDraftCommand = new RelayCommand<SequencePlanRow>(async row => await OpenOrCreateLessonDraftAsync(row));
    }

    /// <summary>
    /// True for a fresh sequence until its first successful save, and also after a requested
    /// sequence was not found, because _loadedSequence stays null in that branch.
    /// </summary>
    public bool IsNew => _loadedSequence is null;

    public string PageTitle => IsNew ? "New Sequence" : "Edit Sequence";

    public string SequenceId
    {
        get => _sequenceId;
        private set
        {
            // SetProperty returns true only when the value actually changes, so the
            // identity-dependent properties are re-raised only on a real id change.
            if (SetProperty(ref _sequenceId, value))
            {
                RaiseSequenceIdentityPropertiesChanged();
            }
        }
    }

    public string ClassroomId
    {
        get => _classroomId;
        private set => SetProperty(ref _classroomId, value);
    }

    public string Name { get => _name; set => SetProperty(ref _name, value); }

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

    public string LearningObjectives
    {
        get => _learningObjectives;
        set => SetProperty(ref _learningObjectives, value);
    }

    public string SuccessCriteria { get => _successCriteria; set => SetProperty(ref _successCriteria, value); }

    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }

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

    /// <summary>
    /// Computed on every read from the loaded classroom and the current Subject display name. With
    /// no classroom loaded, the resolver receives null.
    /// </summary>
    public string InstructionLanguage =>
        ClassroomLanguageSettingsResolver.ResolveClassroom(_loadedClassroom, Subject).StudentInstructionLanguage;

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

    public RelayCommand AddPlanRowCommand { get; }

    public RelayCommand<SequencePlanRow> RemovePlanRowCommand { get; }

    public RelayCommand<SequencePlanRow> MovePlanRowUpCommand { get; }

    public RelayCommand<SequencePlanRow> MovePlanRowDownCommand { get; }

    public RelayCommand CreateMissingLessonDraftsCommand { get; }

    public RelayCommand<SequencePlanRow> OpenOrCreateLessonDraftCommand { get; }

    public Visibility PlanRowsEmptyStateVisibility =>
        PlanRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DeleteButtonVisibility =>
        IsNew ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Builds digests from the lessons stored under this sequence. Dated lessons come first in
    /// ascending order and undated ones last, because a missing date sorts as DateTime.MaxValue;
    /// ties are broken by title. At most 20 digests are returned. For example, lessons dated day 5,
    /// undated, and day 2 come out in the order day 2, day 5, undated. The summary is the learning
    /// objectives, or the notes when the objectives are blank.
    /// </summary>
    public IReadOnlyList<ChildArtifactDigest> BuildChildArtifactDigests()
    {
        // A new or reset editor has no id to query, so it yields an empty list instead of calling
        // the repository.
        if (string.IsNullOrWhiteSpace(SequenceId))
        {
            return [];
        }

        return _lessonRepository.GetBySequenceId(SequenceId)
            .OrderBy(lesson => lesson.LessonDate ?? DateTime.MaxValue)
            .ThenBy(lesson => lesson.Title)
            .Take(20)
            .Select(lesson => new ChildArtifactDigest(
                lesson.Id,
                "Lesson",
                lesson.Title,
                FirstNonEmpty(lesson.LearningObjectives, lesson.Notes),
                lesson.LearningObjectives))
            .ToArray();
    }

    public bool CanCreateMissingLessonDrafts => !_isCreatingMissingLessonDrafts;

    public async Task InitializeAsync(SequenceEditorNavigationParameter parameter)
    {
        LoadOptions();
        // Clears rows, classroom data and loaded objects left by an earlier call. Every branch
        // below then sets SequenceId, ClassroomId, year and term itself.
        ResetState();

        if (parameter.IsNew)
        {
            // The id is generated up front, so rows added before the first save and the active
            // context already refer to the id the sequence will be stored under.
            SequenceId = Guid.NewGuid().ToString("N");
            // The classroom is chosen in this order: the navigation parameter first, then the
            // active context, then the profile's last classroom.
            ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
            // This may blank ClassroomId when the classroom is unknown or archived, so the check
            // below sees the resolved value, not the requested one.
            LoadClassroomContext(ClassroomId);
            // Runs after the classroom is loaded, so the school year and term can come from the
            // classroom before falling back to service defaults.
            ApplyNewDefaults();
            if (!string.IsNullOrWhiteSpace(ClassroomId))
            {
                _activeTeachingContextService.SetActiveClassroom(ClassroomId);
            }

            _activeTeachingContextService.SetActiveSequence(SequenceId);
            StatusText = HasClassroom ? "Ready to create a classroom-linked sequence." : "Ready to create a standalone sequence.";
            return;
        }

        SequenceId = parameter.SequenceId.Trim();
        Sequence? sequence = _sequenceRepository.GetById(SequenceId);
        if (sequence is null)
        {
            // The page is still filled with defaults so it can render, but the flag makes
            // SaveSequenceAsync refuse to write.
            _wasSequenceMissing = true;
            ClassroomId = ResolveInitialClassroomId(parameter.ClassroomId);
            LoadClassroomContext(ClassroomId);
            ApplyNewDefaults();
            StatusText = "Sequence not found. Return to Sequence and refresh the list.";
            return;
        }

        _loadedSequence = sequence;
        // _loadedSequence is assigned first so that the re-raised IsNew, PageTitle and
        // DeleteButtonVisibility already report edit mode.
        RaiseSequenceIdentityPropertiesChanged();
        ClassroomId = sequence.ClassroomId ?? "";
        LoadClassroomContext(ClassroomId);
        Name = sequence.Title;
        // A blank stored year or term is replaced by the current default. The replacement is
        // written back only when the user saves.
        SelectedSchoolYear = string.IsNullOrWhiteSpace(sequence.SchoolYear) ? ResolveDefaultSchoolYear() : sequence.SchoolYear;
        SelectedTerm = string.IsNullOrWhiteSpace(sequence.Term) ? _termSuggestionService.GetDefaultTerm() : sequence.Term;
        LearningObjectives = sequence.GoalText ?? "";
        SuccessCriteria = sequence.SuccessCriteria ?? "";
        Notes = sequence.Notes ?? "";
        StatusText = "Sequence loaded.";
        ApplyActiveContext(sequence);
        // Rows load last, after SequenceId is final, because the rows and the merged lessons take
        // that id.
        await LoadPlanRowsAsync(sequence.Id);
    }

    public Task<bool> SaveAsync()
    {
        return SaveSequenceAsync(navigateAfterSave: true);
    }

    public Task<bool> SaveBeforeGenerationAsync()
    {
        return SaveSequenceAsync(navigateAfterSave: false);
    }

    /// <summary>
    /// Runs synchronously and wraps its result in a completed task. It returns false, with a
    /// message in StatusText, when the name is blank, when the sequence was not found, or when the
    /// repository throws StorageOperationException; any other exception propagates. When
    /// savePlanRows is false, only the sequence record is written and the caller persists the rows
    /// it changed.
    /// </summary>
    private Task<bool> SaveSequenceAsync(bool navigateAfterSave, bool savePlanRows = true)
    {
        string title = Name.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText = "Enter a sequence name before saving.";
            return Task.FromResult(false);
        }

        if (_wasSequenceMissing)
        {
            StatusText = "This sequence is no longer available.";
            return Task.FromResult(false);
        }

        DateTime now = DateTime.UtcNow;
        // For an existing sequence, the loaded object itself is modified. For a new one, the
        // pre-generated SequenceId is used, so rows already stamped with it still match.
        Sequence sequence = _loadedSequence ?? new Sequence
        {
            Id = string.IsNullOrWhiteSpace(SequenceId) ? Guid.NewGuid().ToString("N") : SequenceId,
            CreatedAt = now,
            Status = PlanStatus.Draft
        };

        // Blank or whitespace fields are stored as null rather than as empty strings.
        string? classroomId = EmptyToNull(ClassroomId);
        string? schoolYear = EmptyToNull(SelectedSchoolYear);
        string? term = EmptyToNull(SelectedTerm);

        sequence.ClassroomId = classroomId;
        // The subject is resolved again on every save. This can insert a "General" subject when
        // neither the classroom nor the profile provides one.
        sequence.SubjectId = ResolveSubjectId();
        sequence.SchoolYear = schoolYear;
        sequence.Term = term;
        sequence.Title = title;
        sequence.Theme = null;
        sequence.GoalText = EmptyToNull(LearningObjectives);
        sequence.SuccessCriteria = EmptyToNull(SuccessCriteria);
        sequence.DescriptionText = EmptyToNull(LearningObjectives);
        sequence.Notes = EmptyToNull(Notes);
        sequence.UpdatedAt = now;

        try
        {
            bool isNewSequence = _loadedSequence is null;
            if (_loadedSequence is null)
            {
                // Only a first insert gets the next sort order for its classroom, year and term,
                // so later saves keep the sequence's position in lists.
                sequence.SortOrder = _sequenceRepository.GetNextSortOrder(classroomId, schoolYear, term);
            }

            if (savePlanRows)
            {
                _sequenceRepository.SaveAggregate(sequence, GetPersistablePlanRows(sequence.Id).ToList(), isNewSequence);
            }
            else if (isNewSequence)
            {
                _sequenceRepository.Insert(sequence);
            }
            else
            {
                _sequenceRepository.Update(sequence);
            }

            // After the first successful write, the sequence becomes the loaded one, so the next
            // save takes the update path and the delete button appears.
            if (isNewSequence)
            {
                SequenceId = sequence.Id;
                _loadedSequence = sequence;
                RaiseSequenceIdentityPropertiesChanged();
            }
        }
        catch (StorageOperationException operationException)
        {
            StatusText = operationException.Message;
            return Task.FromResult(false);
        }

        // The profile and the active context are updated only after the write succeeded.
        PersistActiveSequence(sequence.Id);
        ApplyActiveContext(sequence);
        StatusText = "Sequence saved.";
        if (navigateAfterSave)
        {
            _navigationService.NavigateTo("sequence", true);
        }

        return Task.FromResult(true);
    }

    public void Cancel()
    {
        _navigationService.NavigateTo("sequence", false);
    }

    public void ClonePlaceholder()
    {
        StatusText = "Clone sequence will be added later.";
    }

    /// <summary>
    /// Deletes the plan rows first and then the sequence. The profile's last sequence and last
    /// lesson are cleared only when they point at this sequence. Lessons stored under the sequence
    /// are not touched by this method.
    /// </summary>
    public async Task DeleteAsync()
    {
        if (IsNew)
        {
            StatusText = "Save the sequence before deleting it.";
            return;
        }

        await _sequencePlanRowRepository.DeleteBySequenceIdAsync(SequenceId);
        _sequenceRepository.Delete(SequenceId);
        ClearPersistedActiveSequence(SequenceId);
        // The active context is cleared from the sequence level down, but only when the sequence
        // being deleted is the active one.
        if (string.Equals(_activeTeachingContextService.ActiveSequenceId, SequenceId, StringComparison.Ordinal))
        {
            _activeTeachingContextService.ClearSequenceAndBelow();
        }

        StatusText = "Sequence deleted.";
        _navigationService.NavigateTo("sequence", true);
    }

    /// <summary>
    /// Using SortOrder equal to Count gives the next index, for example 3 when three rows exist.
    /// The row exists only in memory until a save, and a row still empty then is dropped by
    /// GetPersistablePlanRows.
    /// </summary>
    public void AddPlanRow()
    {
        PlanRows.Add(new SequencePlanRow
        {
            SequenceId = SequenceId,
            SortOrder = PlanRows.Count
        });
    }

    public void RemovePlanRow(SequencePlanRow? row)
    {
        if (row is null)
        {
            return;
        }

        PlanRows.Remove(row);
        // Renumbering after a removal keeps SortOrder equal to the index, running 0 to n-1 with no
        // gaps.
        RecalculatePlanRowSortOrders();
    }

    public void MovePlanRowUp(SequencePlanRow? row)
    {
        MovePlanRow(row, -1);
    }

    public void MovePlanRowDown(SequencePlanRow? row)
    {
        MovePlanRow(row, 1);
    }

    /// <summary>
    /// A row that is linked and whose lesson exists opens that lesson; a link to a lesson that is
    /// gone only reports the problem. Otherwise a non-empty row gets a new draft. The method takes
    /// the row's in-flight slot, saves the sequence, checks the link again, inserts the lesson,
    /// links it and persists the row.
    /// </summary>
    public async Task OpenOrCreateLessonDraftAsync(SequencePlanRow? row)
    {
        if (row is null)
        {
            StatusText = "Select a planning row first.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(row.LessonId))
        {
            RefreshLessonLinkState(row);
            if (row.LessonLinkState == SequencePlanRowLessonLinkState.Missing)
            {
                StatusText = "Linked lesson could not be found.";
                return;
            }

            OpenLinkedLesson(row);
            return;
        }

        if (IsEmptyPlanRow(row))
        {
            StatusText = "Add a date, lesson name, objective, or materials before creating a lesson draft.";
            return;
        }

        // Broken links are counted before saving. When any exist, the sequence is saved without
        // its rows and only this row is written afterwards, so stored rows with stale ids are left
        // untouched.
        RefreshLessonLinkStates();
        bool hasBrokenLessonLinks = HasBrokenLessonLinks();

        if (!TryBeginLessonDraftAction(row))
        {
            StatusText = "This row is already creating a lesson draft.";
            return;
        }

        try
        {
            if (!await SaveSequenceAsync(false, savePlanRows: !hasBrokenLessonLinks))
            {
                // Keeps the message SaveSequenceAsync set, such as a storage error, unless the
                // name is blank.
                StatusText = string.IsNullOrWhiteSpace(Name) ? "Save the sequence details before creating lesson drafts." : StatusText;
                return;
            }

            // The state is checked again after the awaited save, because the row could have been
            // linked while the save ran.
            RefreshLessonLinkState(row);
            if (row.LessonLinkState == SequencePlanRowLessonLinkState.Linked)
            {
                StatusText = "This row already has a linked lesson.";
                return;
            }

            if (row.LessonLinkState == SequencePlanRowLessonLinkState.Missing)
            {
                StatusText = "Linked lesson could not be found.";
                return;
            }

            // The lesson is inserted before the row is saved, so the id stored in the row already
            // refers to a stored lesson.
            TeachingLesson lesson = CreateLessonDraftFromRow(row);
            row.LessonId = lesson.Id;
            RefreshLessonLinkState(row);
            await SaveCreatedLessonLinkAsync(row, hasBrokenLessonLinks);
            StatusText = "Lesson draft created.";
            // While the bulk action is running, the draft is created without navigating away from
            // the editor.
            if (!_isCreatingMissingLessonDrafts)
            {
                OpenLinkedLesson(row);
            }
        }
        catch (Exception exception) when (
            exception is StorageOperationException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText = "The lesson draft could not be saved. Please retry. " + exception.Message;
        }
        finally
        {
            // Releases the row's in-flight slot and busy flag on every exit path, including the
            // early returns inside the try.
            EndLessonDraftAction(row);
        }
    }

    /// <summary>
    /// Returns false for a null row, for a blank id, and for an id (after trimming) that has no
    /// stored lesson.
    /// </summary>
    public bool LinkedLessonExists(SequencePlanRow? row)
    {
        string? lessonId = row?.LessonId?.Trim();
        return !string.IsNullOrWhiteSpace(lessonId) && _lessonRepository.GetById(lessonId) is not null;
    }

    /// <summary>
    /// Used for a row whose linked lesson no longer exists. It inserts a new draft and overwrites
    /// LessonId with the new id. A row with no link goes through the normal create path, and a row
    /// whose lesson exists just opens it.
    /// </summary>
    public async Task CreateReplacementLessonDraftAsync(SequencePlanRow? row)
    {
        if (row is null)
        {
            StatusText = "Select a planning row first.";
            return;
        }

        if (string.IsNullOrWhiteSpace(row.LessonId))
        {
            await OpenOrCreateLessonDraftAsync(row);
            return;
        }

        RefreshLessonLinkState(row);
        if (row.LessonLinkState == SequencePlanRowLessonLinkState.Linked)
        {
            OpenLinkedLesson(row);
            return;
        }

        if (IsEmptyPlanRow(row))
        {
            StatusText = "Add a date, lesson name, objective, or materials before creating a lesson draft.";
            return;
        }

        RefreshLessonLinkStates();
        bool hasBrokenLessonLinks = HasBrokenLessonLinks();
        if (!TryBeginLessonDraftAction(row))
        {
            StatusText = "This row is already creating a lesson draft.";
            return;
        }

        try
        {
            if (!await SaveSequenceAsync(false, savePlanRows: !hasBrokenLessonLinks))
            {
                StatusText = string.IsNullOrWhiteSpace(Name) ? "Save the sequence details before creating lesson drafts." : StatusText;
                return;
            }

            // Only a link that exists stops the replacement here. A Missing state is expected, and
            // the stale id is replaced on the next line.
            RefreshLessonLinkState(row);
            if (row.LessonLinkState == SequencePlanRowLessonLinkState.Linked)
            {
                StatusText = "This row already has a linked lesson.";
                return;
            }

            TeachingLesson lesson = CreateLessonDraftFromRow(row);
            row.LessonId = lesson.Id;
            RefreshLessonLinkState(row);
            await SaveCreatedLessonLinkAsync(row, hasBrokenLessonLinks);
            StatusText = "Lesson draft created.";
        }
        finally
        {
            EndLessonDraftAction(row);
        }
    }

    /// <summary>
    /// Creates drafts for every non-empty row that has no lesson id, after one sequence save. It
    /// then reports how many drafts it created and how many rows it skipped as linked, broken or
    /// empty.
    /// </summary>
    public async Task CreateMissingLessonDraftsAsync()
    {
        if (_isCreatingMissingLessonDrafts)
        {
            StatusText = "Lesson drafts are already being created.";
            return;
        }

        RefreshLessonLinkStates();
        // Example: with five rows, of which one is empty, one is linked, one is broken and two are
        // unlinked, the counts are 1, 1 and 1, and two rows become candidates.
        int emptyCount = PlanRows.Count(IsEmptyPlanRow);
        int linkedCount = PlanRows.Count(row => !IsEmptyPlanRow(row) && row.LessonLinkState == SequencePlanRowLessonLinkState.Linked);
        int brokenCount = PlanRows.Count(row => !IsEmptyPlanRow(row) && row.LessonLinkState == SequencePlanRowLessonLinkState.Missing);
        var rows = PlanRows.Where(row => !IsEmptyPlanRow(row) && row.LessonLinkState == SequencePlanRowLessonLinkState.NoLesson).ToList();
        // Nothing to create means nothing is saved. The summary then reads as the fixed "no
        // missing drafts" message, because createdCount is 0.
        if (rows.Count == 0)
        {
            StatusText = BuildCreateMissingLessonDraftsSummary(0, linkedCount, emptyCount, brokenCount);
            return;
        }

        bool hasBrokenLessonLinks = brokenCount > 0;
        SetCreateMissingLessonDraftsBusy(true);
        try
        {
            if (!await SaveSequenceAsync(false, savePlanRows: !hasBrokenLessonLinks))
            {
                StatusText = string.IsNullOrWhiteSpace(Name) ? "Save the sequence details before creating lesson drafts." : StatusText;
                return;
            }

            int createdCount = 0;
            foreach (SequencePlanRow row in rows)
            {
                // Each row is checked again after the awaited save. A row that gained a working
                // link meanwhile is counted as linked instead of getting a second lesson.
                RefreshLessonLinkState(row);
                if (row.LessonLinkState == SequencePlanRowLessonLinkState.Linked)
                {
                    linkedCount++;
                    continue;
                }

                // A row that now holds any non-blank id without resolving to a stored lesson is
                // counted as broken and left as it is.
                if (row.LessonLinkState == SequencePlanRowLessonLinkState.Missing
                    || !string.IsNullOrWhiteSpace(row.LessonId))
                {
                    brokenCount++;
                    continue;
                }

                if (IsEmptyPlanRow(row))
                {
                    emptyCount++;
                    continue;
                }

                TeachingLesson lesson = CreateLessonDraftFromRow(row);
                row.LessonId = lesson.Id;
                RefreshLessonLinkState(row);
                createdCount++;
            }

            // Rows are persisted only when at least one lesson was inserted.
            if (createdCount > 0)
            {
                // When any link is broken, only candidate rows that are now linked, which are the
                // ones just created, are saved one by one. Otherwise the full set of non-empty
                // rows is written, as in SaveCreatedLessonLinkAsync.
                if (hasBrokenLessonLinks)
                {
                    foreach (SequencePlanRow createdRow in rows.Where(row => row.LessonLinkState == SequencePlanRowLessonLinkState.Linked))
                    {
                        await _sequencePlanRowRepository.SaveRowAsync(SequenceId, createdRow);
                    }
                }
                else
                {
                    await _sequencePlanRowRepository.SaveForSequenceAsync(SequenceId, GetPersistablePlanRows(SequenceId));
                }
            }

            StatusText = BuildCreateMissingLessonDraftsSummary(createdCount, linkedCount, emptyCount, brokenCount);
        }
        catch (Exception exception) when (
            exception is StorageOperationException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            StatusText = "The lesson drafts could not be saved. Please retry. " + exception.Message;
        }
        finally
        {
            SetCreateMissingLessonDraftsBusy(false);
        }
    }

    /// <summary>
    /// Links lessons stored under this sequence that no row references yet. Each one goes to the
    /// first unlinked row whose name matches its title without regard to case, or else to a new row
    /// appended with its title, objectives and date. Ordering by LessonDate puts undated lessons
    /// first, since null sorts lowest. For example, a lesson titled "Fractions" claims an unlinked
    /// row named "fractions".
    /// </summary>
    private void IntegrateExistingLessons()
    {
        foreach (TeachingLesson lesson in _lessonRepository.GetBySequenceId(SequenceId)
            .OrderBy(l => l.LessonDate)
            .ThenBy(l => l.CreatedAt))
        {
            // A lesson that some row already references, by exact ordinal id, is skipped, so each
            // lesson is linked to at most one row by this merge.
            if (PlanRows.Any(row => row.LessonId == lesson.Id))
            {
                continue;
            }

            SequencePlanRow? row = PlanRows.FirstOrDefault(row =>
                string.IsNullOrWhiteSpace(row.LessonId) &&
                string.Equals(row.LessonName, lesson.Title, StringComparison.OrdinalIgnoreCase));

            if (row is null)
            {
                row = new SequencePlanRow
                {
                    SequenceId = SequenceId,
                    LessonName = lesson.Title,
                    Objective = lesson.LearningObjectives ?? "",
                    DateText = lesson.LessonDate?.ToString("yyyy-MM-dd") ?? ""
                };
                // Appended rows get their SortOrder from RecalculatePlanRowSortOrders, which
                // LoadPlanRowsAsync calls after this merge.
                PlanRows.Add(row);
            }

            row.LessonId = lesson.Id;
            RefreshLessonLinkState(row);
        }
    }

    /// <summary>
    /// Acts only on a row whose id points at a lesson that is gone. It sets LessonId to null and
    /// saves just that row, and only when the sequence has an id. A row that is linked or has no
    /// link is reported and left unchanged.
    /// </summary>
    public async Task ClearBrokenLessonLinkAsync(SequencePlanRow? row)
    {
        if (row is null)
        {
            StatusText = "Select a planning row first.";
            return;
        }

        RefreshLessonLinkState(row);
        if (row.LessonLinkState != SequencePlanRowLessonLinkState.Missing)
        {
            StatusText = string.IsNullOrWhiteSpace(row.LessonId)
                ? "This row has no lesson link to clear."
                : "This row already has a linked lesson.";
            return;
        }

        row.LessonId = null;
        RefreshLessonLinkState(row);
        if (!string.IsNullOrWhiteSpace(SequenceId))
        {
            await _sequencePlanRowRepository.SaveRowAsync(SequenceId, row);
        }

        StatusText = "Broken lesson link cleared.";
    }

    /// <summary>
    /// The lesson is looked up again before navigating, so a lesson deleted since the last state
    /// refresh produces a message instead of a navigation to a missing lesson.
    /// </summary>
    private void OpenLinkedLesson(SequencePlanRow row)
    {
        string? lessonId = row.LessonId?.Trim();
        if (string.IsNullOrWhiteSpace(lessonId))
        {
            StatusText = "This planning row is not linked to a lesson yet.";
            return;
        }

        TeachingLesson? lesson = _lessonRepository.GetById(lessonId);
        if (lesson is null)
        {
            StatusText = "Linked lesson could not be found.";
            return;
        }

        _navigationService.NavigateToEditLesson(lesson.Id);
    }

    /// <summary>
    /// Inserts the lesson immediately and returns it. A blank row name becomes "Lesson N", with N
    /// equal to SortOrder plus 1, so a row at SortOrder 2 gives "Lesson 3". Year and term come from
    /// the loaded sequence, which the preceding save has just updated. The length is fixed at 45
    /// minutes, and the row's materials become the lesson notes.
    /// </summary>
    private TeachingLesson CreateLessonDraftFromRow(SequencePlanRow row)
    {
        DateTime now = DateTime.UtcNow;
        Sequence? sequence = _loadedSequence;
        var lesson = new TeachingLesson
        {
            Id = Guid.NewGuid().ToString("N"),
            ClassroomId = ResolveLessonClassroomId(sequence),
            SequenceId = SequenceId,
            Title = FirstNonEmpty(row.LessonName, $"Lesson {row.SortOrder + 1}"),
            LessonDate = row.Date,
            SchoolYear = sequence?.SchoolYear,
            Term = sequence?.Term,
            LengthMinutes = 45,
            LearningObjectives = EmptyToNull(row.Objective),
            Notes = EmptyToNull(row.Materials),
            CreatedAt = now,
            UpdatedAt = now
        };
        _lessonRepository.Insert(lesson);
        return lesson;
    }

    /// <summary>
    /// The classroom is taken in this order: the sequence's stored classroom, then the editor's
    /// ClassroomId, then the active context. It becomes null when all three are blank.
    /// </summary>
    private string? ResolveLessonClassroomId(Sequence? sequence)
    {
        return EmptyToNull(FirstNonEmpty(sequence?.ClassroomId, ClassroomId, _activeTeachingContextService.ActiveClassroomId));
    }

    private void RefreshLessonLinkStates()
    {
        foreach (SequencePlanRow row in PlanRows)
        {
            RefreshLessonLinkState(row);
        }
    }

    private bool HasBrokenLessonLinks()
    {
        return PlanRows.Any(row => row.LessonLinkState == SequencePlanRowLessonLinkState.Missing);
    }

    /// <summary>
    /// Without broken links, every non-empty row is rewritten, which also assigns any missing ids
    /// and sort orders. With broken links, only the changed row is written.
    /// </summary>
    private Task SaveCreatedLessonLinkAsync(SequencePlanRow row, bool hasBrokenLessonLinks)
    {
        if (!hasBrokenLessonLinks)
        {
            return _sequencePlanRowRepository.SaveForSequenceAsync(SequenceId, GetPersistablePlanRows(SequenceId));
        }

        return _sequencePlanRowRepository.SaveRowAsync(SequenceId, row);
    }

    /// <summary>
    /// Sets one of three states: NoLesson for a blank id, Missing when the trimmed id finds no
    /// lesson, and Linked otherwise. Each call makes one repository lookup, so
    /// RefreshLessonLinkStates costs one lookup per row that has an id.
    /// </summary>
    private void RefreshLessonLinkState(SequencePlanRow row)
    {
        if (string.IsNullOrWhiteSpace(row.LessonId))
        {
            row.LessonLinkState = SequencePlanRowLessonLinkState.NoLesson;
            return;
        }

        row.LessonLinkState = _lessonRepository.GetById(row.LessonId.Trim()) is null
            ? SequencePlanRowLessonLinkState.Missing
            : SequencePlanRowLessonLinkState.Linked;
    }

    private bool TryBeginLessonDraftAction(SequencePlanRow row)
    {
        string key = string.IsNullOrWhiteSpace(row.Id) ? row.GetHashCode().ToString() : row.Id;
        // HashSet.Add returns false when the key is already present, so a second action on the
        // same row is refused until EndLessonDraftAction removes the key.
        if (!_lessonDraftRowsInFlight.Add(key))
        {
            return false;
        }

        row.IsLessonActionBusy = true;
        return true;
    }

    private void EndLessonDraftAction(SequencePlanRow row)
    {
        string key = string.IsNullOrWhiteSpace(row.Id) ? row.GetHashCode().ToString() : row.Id;
        _lessonDraftRowsInFlight.Remove(key);
        row.IsLessonActionBusy = false;
    }

    private void SetCreateMissingLessonDraftsBusy(bool isBusy)
    {
        // Returns early when the value is unchanged, so a change notification is raised only on a
        // real transition.
        if (_isCreatingMissingLessonDrafts == isBusy)
        {
            return;
        }

        _isCreatingMissingLessonDrafts = isBusy;
        RaisePropertyChanged(nameof(CanCreateMissingLessonDrafts));
    }

    private static string BuildCreateMissingLessonDraftsSummary(
        int createdCount,
        int linkedCount,
        int emptyCount,
        int brokenCount)
    {
        // When nothing was created, the skipped counts are not reported.
        if (createdCount == 0)
        {
            return "No missing lesson drafts to create.";
        }

        string createdText = createdCount == 1
            ? "Created 1 lesson draft."
            : $"Created {createdCount} lesson drafts.";

        // Example: 2 created, 1 linked and 3 empty gives "Created 2 lesson drafts. Skipped 1
        // linked row and 3 empty rows."
        List<string> skippedParts = [];
        if (linkedCount > 0)
        {
            skippedParts.Add(linkedCount == 1 ? "1 linked row" : $"{linkedCount} linked rows");
        }

        if (brokenCount > 0)
        {
            skippedParts.Add(brokenCount == 1 ? "1 broken-link row" : $"{brokenCount} broken-link rows");
        }

        if (emptyCount > 0)
        {
            skippedParts.Add(emptyCount == 1 ? "1 empty row" : $"{emptyCount} empty rows");
        }

        return skippedParts.Count == 0
            ? createdText
            : createdText + " Skipped " + JoinSkippedParts(skippedParts) + ".";
    }

    private static string JoinSkippedParts(IReadOnlyList<string> parts)
    {
        // Three or more parts get commas plus a final "and". For example, linked, broken and empty
        // parts join as "1 linked row, 2 broken-link rows, and 1 empty row".
        return parts.Count switch
        {
            0 => string.Empty,
            1 => parts[0],
            2 => parts[0] + " and " + parts[1],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + ", and " + parts[^1]
        };
    }

    public void ContextSlotPlaceholder(string action)
    {
        StatusText = string.IsNullOrWhiteSpace(action)
            ? "Sequence context document slots will be added later."
            : action + " for sequence context documents will be added later.";
    }

    /// <summary>
    /// The options are cleared before refilling, so calling InitializeAsync again does not
    /// duplicate them. The school years depend on today's date.
    /// </summary>
    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        foreach (string schoolYear in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(schoolYear);
        }

        TermOptions.Clear();
        foreach (string term in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(term);
        }
    }

    /// <summary>
    /// SequenceId, ClassroomId, SelectedSchoolYear and SelectedTerm are not reset here, because
    /// every branch of InitializeAsync assigns them right after this call.
    /// </summary>
    private void ResetState()
    {
        _loadedSequence = null;
        _loadedClassroom = null;
        _wasSequenceMissing = false;
        Name = "";
        LearningObjectives = "";
        SuccessCriteria = "";
        Notes = "";
        PlanRows.Clear();
        HasClassroom = false;
        ClassroomName = "No classroom selected";
        ClassroomContextText = "No classroom selected. This sequence will be standalone.";
        Subject = "";
        GradeLevel = "";
        InstitutionType = "";
        PerformanceLevel = "";
    }

    private void ApplyNewDefaults()
    {
        Name = "";
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_loadedClassroom?.SchoolYear)
            ? _loadedClassroom.SchoolYear!
            : ResolveDefaultSchoolYear();
        SelectedTerm = !string.IsNullOrWhiteSpace(_loadedClassroom?.Term)
            ? _loadedClassroom.Term!
            : _termSuggestionService.GetDefaultTerm();
        LearningObjectives = "";
        SuccessCriteria = "";
        Notes = "";
    }

    /// <summary>
    /// A requested id is trimmed and used first; the active context comes next, and then the
    /// profile's last classroom. The result is empty when none of these is set.
    /// </summary>
    private string ResolveInitialClassroomId(string? requestedClassroomId)
    {
        if (!string.IsNullOrWhiteSpace(requestedClassroomId))
        {
            return requestedClassroomId.Trim();
        }

        if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId))
        {
            return _activeTeachingContextService.ActiveClassroomId;
        }

        return _userProfileRepository.GetFirst()?.LastClassroomId ?? "";
    }

    /// <summary>
    /// An unknown or archived classroom leaves the editor standalone and blanks ClassroomId, so the
    /// next save stores the sequence with no classroom.
    /// </summary>
    private void LoadClassroomContext(string classroomId)
    {
        _loadedClassroom = null;
        if (!string.IsNullOrWhiteSpace(classroomId))
        {
            Classroom? classroom = _classroomRepository.GetById(classroomId);
            if (classroom is not null && !classroom.IsArchived)
            {
                _loadedClassroom = classroom;
            }
        }

        HasClassroom = _loadedClassroom is not null;
        if (_loadedClassroom is null)
        {
            ClassroomId = "";
            ClassroomName = "No classroom selected";
            ClassroomContextText = "No classroom selected. This sequence will be standalone.";
            Subject = "";
            GradeLevel = "";
            InstitutionType = "";
            PerformanceLevel = "";
            return;
        }

        ClassroomId = _loadedClassroom.Id;
        ClassroomName = _loadedClassroom.Name;
        // The subject is shown by display name when the subject exists, and by its raw id
        // otherwise.
        Subject = ResolveSubjectDisplayName(_loadedClassroom.SubjectId);
        GradeLevel = _loadedClassroom.GradeLevel ?? "";
        InstitutionType = _loadedClassroom.InstitutionType ?? "";
        PerformanceLevel = _loadedClassroom.PerformanceLevel ?? "";
        ClassroomContextText = BuildClassroomContextText(_loadedClassroom);
    }

    /// <summary>
    /// Joins the non-blank parts with " | ". For example, subject "Math", grade "7", a blank year,
    /// and term "T1" give "Math | 7 | T1".
    /// </summary>
    private string BuildClassroomContextText(Classroom classroom)
    {
        string[] parts =
        {
            Subject,
            classroom.GradeLevel,
            classroom.SchoolYear,
            classroom.Term,
            classroom.InstitutionType,
            classroom.PerformanceLevel
        };

        return string.Join(" | ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// The classroom's subject is used first. Next comes the profile's last subject, but only if
    /// that subject still exists. Otherwise "General" is used, and it is created if no such subject
    /// exists.
    /// </summary>
    private string ResolveSubjectId()
    {
        if (_loadedClassroom is not null && !string.IsNullOrWhiteSpace(_loadedClassroom.SubjectId))
        {
            return _loadedClassroom.SubjectId;
        }

        UserProfile? profile = _userProfileRepository.GetFirst();
        if (!string.IsNullOrWhiteSpace(profile?.LastSubjectId) &&
            _subjectRepository.GetById(profile!.LastSubjectId!) is not null)
        {
            return profile.LastSubjectId!;
        }

        return EnsureSubject("General");
    }

    /// <summary>
    /// Looks the text up as an id, then as a display name or code. If neither is found, it inserts
    /// a custom subject whose id and names are the text itself and whose code is derived by
    /// CreateSubjectCode.
    /// </summary>
    private string EnsureSubject(string subjectText)
    {
        Subject? existing = _subjectRepository.GetById(subjectText) ?? _subjectRepository.GetByDisplayNameOrCode(subjectText);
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

    private string ResolveSubjectDisplayName(string subjectId)
    {
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    private string ResolveDefaultSchoolYear()
    {
        return _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
    }

    /// <summary>
    /// Does nothing when no profile exists. The last classroom is overwritten only when this
    /// sequence has one, so a standalone sequence keeps the previous classroom in the profile.
    /// </summary>
    private void PersistActiveSequence(string sequenceId)
    {
        UserProfile? profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            return;
        }

        profile.LastSequenceId = sequenceId;
        if (!string.IsNullOrWhiteSpace(ClassroomId))
        {
            profile.LastClassroomId = ClassroomId;
        }

        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    private void ApplyActiveContext(Sequence sequence)
    {
        if (!string.IsNullOrWhiteSpace(sequence.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(sequence.ClassroomId);
        }

        _activeTeachingContextService.SetActiveSequence(sequence.Id);
    }

    /// <summary>
    /// Clears the profile only when it still points at this sequence. The last lesson is cleared
    /// with it, since that lesson belonged to the sequence context being removed.
    /// </summary>
    private void ClearPersistedActiveSequence(string sequenceId)
    {
        UserProfile? profile = _userProfileRepository.GetFirst();
        if (profile is null || !string.Equals(profile.LastSequenceId, sequenceId, StringComparison.Ordinal))
        {
            return;
        }

        profile.LastSequenceId = null;
        profile.LastLessonId = null;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
    }

    /// <summary>
    /// The value must not be null, since Trim is called on it. A whitespace-only value becomes
    /// null.
    /// </summary>
    private static string? EmptyToNull(string value)
    {
        string trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Returns the first value that is non-blank after trimming, or an empty string when every
    /// value is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (string? value in values)
        {
            string? trimmed = value?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return trimmed;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Lowercases the text and keeps only letters and digits. Any run of other characters becomes
    /// one hyphen, and hyphens at either end are removed. "A &amp; B" becomes "a-b", "Social
    /// Studies" becomes "social-studies", and text with no letters or digits becomes "general".
    /// </summary>
    private static string CreateSubjectCode(string subjectText)
    {
        var builder = new StringBuilder();
        foreach (char character in subjectText.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                continue;
            }

            if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        string code = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(code) ? "general" : code;
    }

    private void RaiseSequenceIdentityPropertiesChanged()
    {
        RaisePropertyChanged(nameof(IsNew));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(DeleteButtonVisibility));
    }

    /// <summary>
    /// Stamps each row loaded from storage with the current sequence id and computes its link
    /// state. It then merges stored lessons that no row links to, and renumbers all rows by
    /// position.
    /// </summary>
    private async Task LoadPlanRowsAsync(string sequenceId)
    {
        PlanRows.Clear();
        foreach (SequencePlanRow row in await _sequencePlanRowRepository.GetBySequenceIdAsync(sequenceId))
        {
            row.SequenceId = sequenceId;
            RefreshLessonLinkState(row);
            PlanRows.Add(row);
        }

        IntegrateExistingLessons();
        RecalculatePlanRowSortOrders();
    }

    /// <summary>
    /// Changes the live row objects shown in PlanRows, not copies. Empty rows are dropped, missing
    /// ids are generated, and CreatedAt is kept once set. SortOrder counts non-empty rows only: for
    /// rows A, empty, B, the stored orders are A = 0 and B = 1.
    /// </summary>
    private SequencePlanRow[] GetPersistablePlanRows(string sequenceId)
    {
        SequencePlanRow[] rows = PlanRows
            .Where(row => !IsEmptyPlanRow(row))
            .ToArray();
        DateTime now = DateTime.UtcNow;
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index].Id = string.IsNullOrWhiteSpace(rows[index].Id) ? Guid.NewGuid().ToString("N") : rows[index].Id;
            rows[index].SequenceId = sequenceId;
            rows[index].SortOrder = index;
            rows[index].CreatedAt = rows[index].CreatedAt == default ? now : rows[index].CreatedAt;
            rows[index].UpdatedAt = now;
        }

        return rows;
    }

    private void MovePlanRow(SequencePlanRow? row, int offset)
    {
        if (row is null)
        {
            return;
        }

        int currentIndex = PlanRows.IndexOf(row);
        int newIndex = currentIndex + offset;
        // An out-of-range move is ignored, such as moving the first row up, moving the last row
        // down, or moving a row that is not in the collection.
        if (currentIndex < 0 || newIndex < 0 || newIndex >= PlanRows.Count)
        {
            return;
        }

        PlanRows.Move(currentIndex, newIndex);
        RecalculatePlanRowSortOrders();
    }

    private void RecalculatePlanRowSortOrders()
    {
        // Also stamps every row with the current SequenceId, so rows added before a new id existed
        // end up with the id that will be saved.
        for (int index = 0; index < PlanRows.Count; index++)
        {
            PlanRows[index].SequenceId = SequenceId;
            PlanRows[index].SortOrder = index;
        }
    }

    private void PlanRows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(PlanRowsEmptyStateVisibility));
    }

    /// <summary>
    /// A row counts as empty only when it has no date and a blank name, objective and materials.
    /// LessonId is not part of this test.
    /// </summary>
    private static bool IsEmptyPlanRow(SequencePlanRow row)
    {
        return row.Date is null &&
               string.IsNullOrWhiteSpace(row.LessonName) &&
               string.IsNullOrWhiteSpace(row.Objective) &&
               string.IsNullOrWhiteSpace(row.Materials);
    }
}
