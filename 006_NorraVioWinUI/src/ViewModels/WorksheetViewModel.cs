/*
 * Lists a teacher's worksheets for the active classroom and sequence, narrowed by school year,
 * term, sequence, lesson and type, and grouped by day. LoadAsync reads the active teaching
 * context, sets default filters, and rebuilds the sequence and lesson option lists before one
 * worksheet load. Filter setters then reload on their own unless _isLoading or
 * _isRefreshingFilterOptions is set, which stops the chains of reloads the setup steps would
 * otherwise start. A separate set of context-editor properties stages filter edits until
 * ApplyContextEditAsync copies them over. While a sequence is active, worksheets from the other
 * sequences are shown as separate count groups.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class WorksheetViewModel : ViewModelBase
{
    /// <summary>
    /// Placeholder ids for the "all" and "no sequence"/"no lesson" entries in the sequence and
    /// lesson selectors; IsConcreteFilterId treats all three as not being a real id.
    /// </summary>
    public const string AllFilterId = "__all";
    public const string NoSequenceFilterId = "__none_sequence";
    public const string NoLessonFilterId = "__none_lesson";
    /// <summary>
    /// Serves both as the "no type restriction" value and as the visible title of the "All" entry
    /// in the sequence and lesson option lists.
    /// </summary>
    public const string AllTypesFilter = "All";

    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private Sequence? _activeSequence;
    private bool _isActive;
    /// <summary>
    /// Incremented on each context-change event so that only the newest of several quick events
    /// goes on to reload.
    /// </summary>
    private int _contextRefreshVersion;
    private bool _hasWorksheets;
    /// <summary>
    /// While true, filter setters store their value but start no reload; set around multi-step
    /// updates so they end in a single load.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Set only while an option collection is being cleared and refilled, so any selection writes
    /// made during that rebuild do not trigger loads.
    /// </summary>
    private bool _isRefreshingFilterOptions;
    private bool _hasActiveClassroom;
    private Classroom? _activeClassroom;
    private string _selectedSchoolYear = string.Empty;
    private string _selectedTerm = string.Empty;
    private string _selectedSequenceFilterId = AllFilterId;
    private string _selectedLessonFilterId = AllFilterId;
    private string _selectedWorksheetTypeFilter = AllTypesFilter;
    /// <summary>
    /// Staging copies of the filters, edited separately and copied into the live filters only by
    /// ApplyContextEditAsync.
    /// </summary>
    private string _contextEditorSchoolYear = string.Empty;
    private string _contextEditorTerm = string.Empty;
    private string _contextEditorSequenceFilterId = AllFilterId;
    private string _contextEditorLessonFilterId = AllFilterId;
    private string _contextEditorWorksheetTypeFilter = AllTypesFilter;
    private bool _isEmpty = true;
    private string _activeClassroomId = string.Empty;
    private string _activeClassroomName = "No classroom selected";
    private string _activeContextText = "No classroom selected. You can still create standalone worksheets.";

    public ObservableCollection<TeachingWorksheet> Worksheets { get; } = new();
    public ObservableCollection<WorksheetDateGroup> WorksheetGroups { get; } = new();
    public ObservableCollection<string> SchoolYearOptions { get; } = new();
    public ObservableCollection<string> TermOptions { get; } = new();
    public ObservableCollection<Sequence> SequenceOptions { get; } = new();
    public ObservableCollection<TeachingLesson> LessonOptions { get; } = new();
    public ObservableCollection<string> WorksheetTypeOptions { get; } = new();
    public ObservableCollection<OtherSequenceListGroup<WorksheetListItem>> OtherSequences { get; } = new();

    public string StatusText { get; private set; } = "Ready.";

    public WorksheetViewModel(
        TeachingWorksheetRepository worksheetRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ActiveTeachingContextService activeTeachingContextService)
    {
        _worksheetRepository = worksheetRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _activeTeachingContextService = activeTeachingContextService;
    }

    public bool HasActiveSequence => _activeSequence is not null;
    public string ActiveSequenceName => _activeSequence?.Title ?? string.Empty;
    public string PageTitle => HasActiveSequence ? $"Worksheets in {ActiveSequenceName}" : "Worksheets";
    public string PageSubtitle => HasActiveSequence
        ? $"Worksheets in {ActiveSequenceName}."
        : "All worksheets in the current classroom; no Sequence restriction is active.";
    public string NewWorksheetButtonText => HasActiveSequence
        ? $"New Worksheet in {ActiveSequenceName}"
        : "New Worksheet";
    public Microsoft.UI.Xaml.Visibility OtherSequencesVisibility =>
        HasActiveSequence && OtherSequences.Count > 0
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set
        {
            if (!SetProperty(ref _selectedSchoolYear, value))
                return;

            if (CanReactToFilterChange())
            {
                // The discarded task has already finished by the time it returns, because
                // LoadWorksheetsAsync does all its work synchronously.
                _ = LoadWorksheetsAsync();
            }
        }
    }

    public string SelectedTerm
    {
        get => _selectedTerm;
        set
        {
            if (!SetProperty(ref _selectedTerm, value))
                return;

            if (CanReactToFilterChange())
            {
                _ = LoadWorksheetsAsync();
            }
        }
    }

    public string SelectedSequenceFilterId
    {
        get => _selectedSequenceFilterId;
        set
        {
            // Null or blank input, such as a cleared selector, maps to the "all" placeholder, so
            // the field never holds an empty id.
            var normalized = string.IsNullOrWhiteSpace(value) ? AllFilterId : value;
            if (!SetProperty(ref _selectedSequenceFilterId, normalized))
                return;

            if (CanReactToFilterChange())
            {
                // Lesson options depend on the sequence filter, so they are rebuilt before the
                // worksheets are filtered again.
                _ = LoadLessonOptionsAsync();
                _ = LoadWorksheetsAsync();
            }
        }
    }

    public string SelectedLessonFilterId
    {
        get => _selectedLessonFilterId;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? AllFilterId : value;
            if (!SetProperty(ref _selectedLessonFilterId, normalized))
                return;

            if (CanReactToFilterChange())
            {
                _ = LoadWorksheetsAsync();
            }
        }
    }

    public string SelectedWorksheetTypeFilter
    {
        get => _selectedWorksheetTypeFilter;
        set
        {
            if (!SetProperty(ref _selectedWorksheetTypeFilter, string.IsNullOrWhiteSpace(value) ? AllTypesFilter : value))
                return;

            if (CanReactToFilterChange())
            {
                _ = LoadWorksheetsAsync();
            }
        }
    }

    /// <summary>
    /// Editor properties only store values; unlike the live filters they never start a load.
    /// </summary>
    public string ContextEditorSchoolYear { get => _contextEditorSchoolYear; set => SetProperty(ref _contextEditorSchoolYear, value); }

    public string ContextEditorTerm { get => _contextEditorTerm; set => SetProperty(ref _contextEditorTerm, value); }

    public string ContextEditorSequenceFilterId
    {
        get => _contextEditorSequenceFilterId;
        set => SetProperty(ref _contextEditorSequenceFilterId, string.IsNullOrWhiteSpace(value) ? AllFilterId : value);
    }

    public string ContextEditorLessonFilterId
    {
        get => _contextEditorLessonFilterId;
        set => SetProperty(ref _contextEditorLessonFilterId, string.IsNullOrWhiteSpace(value) ? AllFilterId : value);
    }

    public string ContextEditorWorksheetTypeFilter
    {
        get => _contextEditorWorksheetTypeFilter;
        set => SetProperty(ref _contextEditorWorksheetTypeFilter, string.IsNullOrWhiteSpace(value) ? AllTypesFilter : value);
    }

    public bool HasWorksheets
    {
        get => _hasWorksheets;
        private set
        {
            // ListVisibility is derived from this flag, so its change is announced only when the
            // flag actually changes.
            if (SetProperty(ref _hasWorksheets, value))
                RaisePropertyChanged(nameof(ListVisibility));
        }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set
        {
            if (SetProperty(ref _isEmpty, value))
                RaisePropertyChanged(nameof(EmptyStateVisibility));
        }
    }

    public bool HasActiveClassroom { get => _hasActiveClassroom; private set => SetProperty(ref _hasActiveClassroom, value); }

    public string ActiveClassroomId { get => _activeClassroomId; private set => SetProperty(ref _activeClassroomId, value); }

    public string ActiveClassroomName { get => _activeClassroomName; private set => SetProperty(ref _activeClassroomName, value); }

    public string ActiveContextText { get => _activeContextText; private set => SetProperty(ref _activeContextText, value); }

    public Microsoft.UI.Xaml.Visibility EmptyStateVisibility =>
        IsEmpty ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Microsoft.UI.Xaml.Visibility ListVisibility =>
        HasWorksheets ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public Task LoadAsync()
    {
        // The order matters: the defaults read _activeClassroom and _activeSequence, and the
        // lesson options read the sequence filter that the sequence-option step may have reset.
        // The flag keeps each default assignment from starting its own load.
        try
        {
            _isLoading = true;
            LoadOptions();
            LoadActiveClassroom();
            LoadActiveSequence();
            ApplyDefaultFiltersFromContext();
            // Both option loaders run synchronously, so the options are complete before the flag
            // is cleared.
            _ = LoadSequenceOptionsAsync();
            _ = LoadLessonOptionsAsync();
        }
        finally
        {
            _isLoading = false;
        }

        // Called after the flag is cleared so this single load actually runs.
        return LoadWorksheetsAsync();
    }

    public Task RefreshAsync() => LoadAsync();

    public void Activate()
    {
        // Guarding on _isActive keeps repeated calls from subscribing the handler twice;
        // Deactivate has the matching guard.
        if (_isActive)
            return;

        _isActive = true;
        _activeTeachingContextService.ContextChanged += ActiveTeachingContextService_ContextChanged;
    }

    public void Deactivate()
    {
        if (!_isActive)
            return;

        _isActive = false;
        _activeTeachingContextService.ContextChanged -= ActiveTeachingContextService_ContextChanged;
    }

    /// <summary>
    /// Fills an other-sequence group on demand. Groups already marked IsLoaded, including the ones
    /// LoadOtherSequenceCounts fills in advance, are left as they are, and an unknown id does
    /// nothing.
    /// </summary>
    public void LoadOtherSequence(string sequenceId)
    {
        var group = OtherSequences.FirstOrDefault(item => item.SequenceId == sequenceId);
        if (group is null || group.IsLoaded)
            return;

        foreach (var worksheet in _worksheetRepository.GetListBySequenceId(sequenceId, SelectedSchoolYear, SelectedTerm))
        {
            group.Items.Add(new WorksheetListItem(
                worksheet,
                ResolveClassroomName(worksheet.ClassroomId),
                group.Title,
                ResolveLessonName(worksheet.LessonId)));
        }

        group.IsLoaded = true;
    }

    /// <summary>
    /// Task.Yield lets further queued events bump the version first. For example, if three events
    /// raise the version to 1, 2 and 3 before any continuation resumes, only the handler holding 3
    /// reloads. A handler also stops if the view was deactivated in the meantime.
    /// </summary>
    private async void ActiveTeachingContextService_ContextChanged(object? sender, EventArgs e)
    {
        var version = ++_contextRefreshVersion;
        await Task.Yield();
        if (!_isActive || version != _contextRefreshVersion)
            return;

        await LoadAsync();
    }

    /// <summary>
    /// Copies the live filters into the editor so an edit starts from what is currently shown.
    /// </summary>
    public void BeginContextEdit()
    {
        ContextEditorSchoolYear = SelectedSchoolYear;
        ContextEditorTerm = SelectedTerm;
        ContextEditorSequenceFilterId = SelectedSequenceFilterId;
        ContextEditorLessonFilterId = SelectedLessonFilterId;
        ContextEditorWorksheetTypeFilter = SelectedWorksheetTypeFilter;
    }

    public void CancelContextEdit()
    {
    }

    /// <summary>
    /// Writes the backing fields directly rather than through the setters, so no per-filter reloads
    /// start. The change notifications then refresh the bindings, and the flag stops any write-back
    /// from those notifications from loading. A single load runs at the end.
    /// </summary>
    public async Task ApplyContextEditAsync()
    {
        _isLoading = true;
        try
        {
            _selectedSchoolYear = ContextEditorSchoolYear;
            _selectedTerm = ContextEditorTerm;
            _selectedSequenceFilterId = ContextEditorSequenceFilterId;
            _selectedLessonFilterId = ContextEditorLessonFilterId;
            _selectedWorksheetTypeFilter = ContextEditorWorksheetTypeFilter;
            RaisePropertyChanged(nameof(SelectedSchoolYear));
            RaisePropertyChanged(nameof(SelectedTerm));
            RaisePropertyChanged(nameof(SelectedSequenceFilterId));
            RaisePropertyChanged(nameof(SelectedLessonFilterId));
            RaisePropertyChanged(nameof(SelectedWorksheetTypeFilter));
        }
        finally
        {
            _isLoading = false;
        }

        await LoadWorksheetsAsync();
    }

    public Task LoadSequenceOptionsAsync()
    {
        // With an active classroom, sequences come from the repository for that classroom, year
        // and term; otherwise every sequence with a blank ClassroomId is offered.
        IReadOnlyList<Sequence> sequences = HasActiveClassroom
            ? _sequenceRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm)
            : _sequenceRepository.GetAll()
                .Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId))
                .ToList();

        // Each Prepend puts its item at the front, so the second one ends up first: the list reads
        // "All", "No sequence", then the real sequences.
        var options = sequences
            .Prepend(CreateSequenceOption(NoSequenceFilterId, "No sequence"))
            .Prepend(CreateSequenceOption(AllFilterId, AllTypesFilter))
            .ToList();

        ReplaceFilterOptions(SequenceOptions, options);
        // If the current selection is no longer offered, for example a sequence from another
        // classroom, it falls back to "all" without starting a reload.
        if (SequenceOptions.All(option => option.Id != SelectedSequenceFilterId))
        {
            SetSelectedSequenceFilterSilently(AllFilterId);
        }

        // Raised in every case so a bound selector reads the selection again after its item list
        // was replaced.
        RaisePropertyChanged(nameof(SelectedSequenceFilterId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Follows the same pattern as LoadSequenceOptionsAsync, with lessons taken from
    /// ResolveLessonOptions and the list starting "All", "No lesson".
    /// </summary>
    public Task LoadLessonOptionsAsync()
    {
        var lessons = ResolveLessonOptions();

        var options = lessons
            .Prepend(CreateLessonOption(NoLessonFilterId, "No lesson"))
            .Prepend(CreateLessonOption(AllFilterId, AllTypesFilter))
            .ToList();

        ReplaceFilterOptions(LessonOptions, options);
        if (LessonOptions.All(option => option.Id != SelectedLessonFilterId))
        {
            SetSelectedLessonFilterSilently(AllFilterId);
        }

        RaisePropertyChanged(nameof(SelectedLessonFilterId));
        return Task.CompletedTask;
    }

    public Task LoadWorksheetsAsync()
    {
        // The options are refreshed first, so any sequence or lesson id that is no longer offered
        // has been reset to "all" before the filters below use it.
        _ = LoadSequenceOptionsAsync();
        _ = LoadLessonOptionsAsync();

        IReadOnlyList<TeachingWorksheet> worksheetsSource;
        if (!HasActiveSequence)
        {
            // Without a classroom, only standalone worksheets are listed, with year and term
            // checked in memory; a classroom query passes them to the repository.
            worksheetsSource = HasActiveClassroom
                ? _worksheetRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm)
                : _worksheetRepository.GetAll()
                    .Where(worksheet => string.IsNullOrWhiteSpace(worksheet.ClassroomId))
                    .Where(MatchesSelectedSchoolYearAndTerm)
                    .ToList();
        }
        else
        {
            worksheetsSource = _worksheetRepository.GetListBySequenceId(_activeSequence!.Id, SelectedSchoolYear, SelectedTerm)
                .ToList();
        }

        // Dated worksheets come before undated ones (true sorts above false when descending), then
        // newest date first, then latest update, then title ignoring case.
        var worksheets = worksheetsSource
            .Where(MatchesSequenceFilter)
            .Where(MatchesLessonFilter)
            .Where(MatchesWorksheetTypeFilter)
            .OrderByDescending(worksheet => worksheet.WorksheetDate.HasValue)
            .ThenByDescending(worksheet => worksheet.WorksheetDate)
            .ThenByDescending(worksheet => worksheet.UpdatedAt)
            .ThenBy(worksheet => worksheet.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Worksheets.Clear();
        WorksheetGroups.Clear();
        foreach (var worksheet in worksheets)
            Worksheets.Add(worksheet);

        // GroupBy keeps the order in which keys first appear, and the sort keeps each day's
        // worksheets together, so groups run from newest day to oldest with "No date" last.
        foreach (var group in worksheets.GroupBy(CreateGroupKey))
        {
            var sectionGroup = new WorksheetDateGroup { Title = group.Key };
            foreach (var worksheet in group)
            {
                sectionGroup.Worksheets.Add(new WorksheetListItem(
                    worksheet,
                    ResolveClassroomName(worksheet.ClassroomId),
                    ResolveSequenceName(worksheet.SequenceId),
                    ResolveLessonName(worksheet.LessonId)));
            }

            WorksheetGroups.Add(sectionGroup);
        }

        HasWorksheets = Worksheets.Count > 0;
        IsEmpty = !HasWorksheets;
        SetStatusText(HasWorksheets ? $"Showing {Worksheets.Count} worksheet(s)." : "No worksheets yet for this context.");
        // Runs after the main list so it reuses the sequence options just refreshed above.
        LoadOtherSequenceCounts();

        return Task.CompletedTask;
    }

    public string? ResolveNewWorksheetSequenceId()
    {
        // A concrete sequence chosen in the filter takes precedence; "all" or "no sequence" falls
        // back to the active sequence, or to null when there is none.
        return IsConcreteFilterId(SelectedSequenceFilterId) ? SelectedSequenceFilterId : _activeSequence?.Id;
    }

    public string? ResolveNewWorksheetLessonId()
    {
        return IsConcreteFilterId(SelectedLessonFilterId) ? SelectedLessonFilterId : null;
    }

    /// <summary>
    /// Null means no type is preset; any other selection, such as "Test", is passed on as-is.
    /// </summary>
    public string? ResolveNewWorksheetType()
    {
        return string.Equals(SelectedWorksheetTypeFilter, AllTypesFilter, StringComparison.OrdinalIgnoreCase)
            ? null
            : SelectedWorksheetTypeFilter;
    }

    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        // Both year and term lists are rebuilt on every load, so changes from the services show up
        // on refresh.
        foreach (var year in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
            SchoolYearOptions.Add(year);

        TermOptions.Clear();
        foreach (var term in _termSuggestionService.GetTerms())
            TermOptions.Add(term);

        WorksheetTypeOptions.Clear();
        // The "All" entry comes first and is compared with AllTypesFilter ignoring case when
        // filtering.
        WorksheetTypeOptions.Add(AllTypesFilter);
        WorksheetTypeOptions.Add("Worksheet");
        WorksheetTypeOptions.Add("Test");
        WorksheetTypeOptions.Add("Exam");
    }

    private void LoadActiveClassroom()
    {
        // An archived or missing classroom counts as no classroom, which switches every query in
        // this class to standalone records.
        _activeClassroom = null;
        var activeClassroomId = _activeTeachingContextService.ActiveClassroomId;
        if (!string.IsNullOrWhiteSpace(activeClassroomId))
        {
            var classroom = _classroomRepository.GetById(activeClassroomId);
            if (classroom is not null && !classroom.IsArchived)
                _activeClassroom = classroom;
        }

        HasActiveClassroom = _activeClassroom is not null;
        ActiveClassroomId = _activeClassroom?.Id ?? string.Empty;
        ActiveClassroomName = _activeClassroom?.Name ?? "No classroom selected";
        ActiveContextText = _activeClassroom is null
            ? "No classroom selected. Worksheets can still be created independently."
            : BuildClassroomContextText(_activeClassroom);
    }

    private void LoadActiveSequence()
    {
        // A missing id yields null, and so does an id the repository returns null for; the
        // dependent header texts are announced in both cases.
        _activeSequence = string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId)
            ? null
            : _sequenceRepository.GetById(_activeTeachingContextService.ActiveSequenceId!);

        RaisePropertyChanged(nameof(HasActiveSequence));
        RaisePropertyChanged(nameof(ActiveSequenceName));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(PageSubtitle));
        RaisePropertyChanged(nameof(NewWorksheetButtonText));
    }

    private void ApplyDefaultFiltersFromContext()
    {
        // The classroom's own year and term win when they are not blank; otherwise the services
        // supply today's school year and the default term.
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_activeClassroom?.SchoolYear)
            ? _activeClassroom.SchoolYear!
            : _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
        SelectedTerm = !string.IsNullOrWhiteSpace(_activeClassroom?.Term)
            ? _activeClassroom.Term!
            : _termSuggestionService.GetDefaultTerm();
        // With an active sequence, the sequence filter starts on that sequence; the lesson filter
        // starts on the context's lesson, or "all" when there is none.
        SelectedSequenceFilterId = _activeSequence?.Id ?? AllFilterId;
        SelectedLessonFilterId = _activeTeachingContextService.ActiveLessonId ?? AllFilterId;
        SelectedWorksheetTypeFilter = AllTypesFilter;
    }

    private void LoadOtherSequenceCounts()
    {
        // Rebuilt from scratch on every load. With no active sequence the list stays empty, and
        // the visibility notice is still raised so the section collapses.
        OtherSequences.Clear();
        if (!HasActiveSequence)
        {
            RaisePropertyChanged(nameof(OtherSequencesVisibility));
            return;
        }

        // Placeholders and the active sequence are skipped, so each group is a sibling sequence
        // offered in the current options.
        foreach (var sequence in SequenceOptions.Where(option =>
            option.Id != AllFilterId &&
            option.Id != NoSequenceFilterId &&
            option.Id != _activeSequence!.Id))
        {
            var count = _worksheetRepository.GetListCountBySequenceId(sequence.Id, SelectedSchoolYear, SelectedTerm);
            // Sequences without worksheets for this year and term get no group.
            if (count == 0)
                continue;

            var group = new OtherSequenceListGroup<WorksheetListItem>
            {
                SequenceId = sequence.Id,
                Title = sequence.Title,
                Count = count,
                CountText = $"{count} worksheet{(count == 1 ? string.Empty : "s")}"
            };

            foreach (var worksheet in _worksheetRepository.GetListBySequenceId(sequence.Id, SelectedSchoolYear, SelectedTerm))
            {
                group.Items.Add(new WorksheetListItem(
                    worksheet,
                    ResolveClassroomName(worksheet.ClassroomId),
                    sequence.Title,
                    ResolveLessonName(worksheet.LessonId)));
            }

            // Items are loaded in advance here, so LoadOtherSequence returns early for these
            // groups.
            group.IsLoaded = true;
            OtherSequences.Add(group);
        }

        RaisePropertyChanged(nameof(OtherSequencesVisibility));
    }

    private IReadOnlyList<TeachingLesson> ResolveLessonOptions()
    {
        IReadOnlyList<TeachingLesson> lessons;
        // A concrete sequence lists only its own lessons, ignoring classroom, year and term.
        if (SelectedSequenceFilterId != AllFilterId && SelectedSequenceFilterId != NoSequenceFilterId)
        {
            lessons = _lessonRepository.GetBySequenceId(SelectedSequenceFilterId);
        }
        else
        {
            lessons = HasActiveClassroom
                ? _lessonRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm)
                : _lessonRepository.GetAll()
                    .Where(lesson => string.IsNullOrWhiteSpace(lesson.ClassroomId))
                    .Where(MatchesLessonSchoolYearAndTerm)
                    .ToList();

            // For "no sequence", the classroom or standalone lessons are narrowed to those with a
            // blank SequenceId.
            if (SelectedSequenceFilterId == NoSequenceFilterId)
            {
                lessons = lessons
                    .Where(lesson => string.IsNullOrWhiteSpace(lesson.SequenceId))
                    .ToList();
            }
        }

        return lessons;
    }

    private bool MatchesSelectedSchoolYearAndTerm(TeachingWorksheet worksheet)
    {
        // A blank year or term filter accepts everything. For example, with the year set and the
        // term blank, only the year is compared, ignoring case.
        if (!string.IsNullOrWhiteSpace(SelectedSchoolYear) &&
            !string.Equals(worksheet.SchoolYear, SelectedSchoolYear, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(SelectedTerm) &&
            !string.Equals(SelectedTerm, "Full year", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(worksheet.Term, SelectedTerm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same rules as MatchesSelectedSchoolYearAndTerm, applied to lessons for the standalone lesson
    /// list.
    /// </summary>
    private bool MatchesLessonSchoolYearAndTerm(TeachingLesson lesson)
    {
        if (!string.IsNullOrWhiteSpace(SelectedSchoolYear) &&
            !string.Equals(lesson.SchoolYear, SelectedSchoolYear, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(SelectedTerm) &&
            !string.Equals(SelectedTerm, "Full year", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(lesson.Term, SelectedTerm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private bool MatchesSequenceFilter(TeachingWorksheet worksheet)
    {
        // An active sequence overrides the selected sequence filter, so only that sequence's
        // worksheets pass.
        if (HasActiveSequence)
            return string.Equals(worksheet.SequenceId, _activeSequence?.Id, StringComparison.OrdinalIgnoreCase);

        return SelectedSequenceFilterId switch
        {
            NoSequenceFilterId => string.IsNullOrWhiteSpace(worksheet.SequenceId),
            AllFilterId => true,
            _ => string.Equals(worksheet.SequenceId, SelectedSequenceFilterId, StringComparison.OrdinalIgnoreCase)
        };
    }

    private bool MatchesLessonFilter(TeachingWorksheet worksheet)
    {
        // The "no lesson" placeholder keeps only worksheets whose LessonId is blank; any other
        // value must match the id, ignoring case.
        return SelectedLessonFilterId switch
        {
            NoLessonFilterId => string.IsNullOrWhiteSpace(worksheet.LessonId),
            AllFilterId => true,
            _ => string.Equals(worksheet.LessonId, SelectedLessonFilterId, StringComparison.OrdinalIgnoreCase)
        };
    }

    private bool MatchesWorksheetTypeFilter(TeachingWorksheet worksheet)
    {
        return string.Equals(SelectedWorksheetTypeFilter, AllTypesFilter, StringComparison.OrdinalIgnoreCase)
            || string.Equals(worksheet.WorksheetType, SelectedWorksheetTypeFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Worksheets on the same local calendar day share one key regardless of time of day, because
    /// the key is the formatted local date.
    /// </summary>
    private static string CreateGroupKey(TeachingWorksheet worksheet)
    {
        return worksheet.WorksheetDate?.ToLocalTime().ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture) ?? "No date";
    }

    private string ResolveClassroomName(string? classroomId)
    {
        if (string.IsNullOrWhiteSpace(classroomId))
            return "Standalone";

        // The active classroom is already loaded, so the repository lookup is skipped for the most
        // common case.
        if (_activeClassroom is not null && _activeClassroom.Id == classroomId)
            return _activeClassroom.Name;

        // A classroom id the repository can't resolve shows a placeholder text instead of failing.
        return _classroomRepository.GetById(classroomId)?.Name ?? "Classroom unavailable";
    }

    private string ResolveSequenceName(string? sequenceId)
    {
        if (string.IsNullOrWhiteSpace(sequenceId))
            return "No sequence";

        return _sequenceRepository.GetById(sequenceId)?.Title ?? "Sequence unavailable";
    }

    private string ResolveLessonName(string? lessonId)
    {
        if (string.IsNullOrWhiteSpace(lessonId))
            return "No lesson";

        return _lessonRepository.GetById(lessonId)?.Title ?? "Lesson unavailable";
    }

    /// <summary>
    /// Blank parts are dropped and the rest are trimmed and joined with " · ". For example, subject
    /// "Biology", grade "7", a blank term and level "Advanced" give "Biology · 7 · Advanced".
    /// </summary>
    private string BuildClassroomContextText(Classroom classroom)
    {
        var subjectName = ResolveSubjectDisplayName(classroom.SubjectId);
        var parts = new[]
        {
            subjectName,
            classroom.GradeLevel,
            classroom.SchoolYear,
            classroom.Term,
            classroom.InstitutionType,
            classroom.PerformanceLevel
        };

        return string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()!));
    }

    private string ResolveSubjectDisplayName(string subjectId)
    {
        // If no subject is found, the raw subject id is shown instead.
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// StatusText has a private auto setter with no notification of its own, so it is always
    /// changed through this method.
    /// </summary>
    private void SetStatusText(string value)
    {
        StatusText = value;
        RaisePropertyChanged(nameof(StatusText));
    }

    private static bool IsConcreteFilterId(string? value)
    {
        // True for any non-blank value other than the three placeholders, whichever selector the
        // placeholder belongs to.
        return !string.IsNullOrWhiteSpace(value)
            && value != AllFilterId
            && value != NoSequenceFilterId
            && value != NoLessonFilterId;
    }

    private bool CanReactToFilterChange()
    {
        return !_isLoading && !_isRefreshingFilterOptions;
    }

    private void ReplaceFilterOptions<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // Both selections are saved and restored in finally, so any write to them made while the
        // collection is emptied and refilled is undone, even if filling throws.
        var sequenceFilterId = _selectedSequenceFilterId;
        var lessonFilterId = _selectedLessonFilterId;
        _isRefreshingFilterOptions = true;
        try
        {
            target.Clear();
            foreach (var item in items)
                target.Add(item);
        }
        finally
        {
            _selectedSequenceFilterId = sequenceFilterId;
            _selectedLessonFilterId = lessonFilterId;
            _isRefreshingFilterOptions = false;
        }
    }

    /// <summary>
    /// Sets the field only: no change notification and no reload. Callers raise the notification
    /// afterwards.
    /// </summary>
    private void SetSelectedSequenceFilterSilently(string value)
    {
        _selectedSequenceFilterId = value;
    }

    private void SetSelectedLessonFilterSilently(string value)
    {
        _selectedLessonFilterId = value;
    }

    /// <summary>
    /// Builds a Sequence that only serves as a placeholder entry in the selector; it carries just
    /// an id and a title.
    /// </summary>
    private static Sequence CreateSequenceOption(string id, string title)
    {
        return new Sequence
        {
            Id = id,
            Title = title
        };
    }

    /// <summary>
    /// Builds the matching placeholder entry for the lesson selector, again with only an id and a
    /// title.
    /// </summary>
    private static TeachingLesson CreateLessonOption(string id, string title)
    {
        return new TeachingLesson
        {
            Id = id,
            Title = title
        };
    }
}
