/*
 * Backs a lesson list page. It reads the active classroom and sequence from
 * ActiveTeachingContextService, derives default school year, term and sequence filters from them,
 * then queries LessonRepository and publishes sorted lessons, date groups and other-sequence
 * groups into observable collections. LoadAsync sets everything up inside an _isLoading window so
 * the filter setters don't each trigger a reload. After that, any change to SelectedSchoolYear,
 * SelectedTerm or SelectedSequenceFilterId reloads the lessons. Activate and Deactivate attach and
 * detach a context-change handler that reruns LoadAsync. Every Task-returning method here does its
 * work synchronously and returns an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class LessonViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel filter ids that are never real sequence ids. "__all" lets every lesson through and
    /// "__none" matches lessons with a blank SequenceId. They are always the first two
    /// SequenceOptions entries, and LoadOtherSequenceCounts and ResolveNewLessonSequenceId both
    /// exclude them.
    /// </summary>
    public const string AllSequencesFilterId = "__all";
    public const string NoSequenceFilterId = "__none";

    private readonly LessonRepository _lessonRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    /// <summary>
    /// Guards the ContextChanged subscription so that repeated Activate or Deactivate calls attach
    /// or detach the handler at most once.
    /// </summary>
    private bool _isActive;
    /// <summary>
    /// Incremented once per ContextChanged event, so that only the most recent event actually
    /// reloads.
    /// </summary>
    private int _contextRefreshVersion;

    private bool _hasActiveClassroom;
    private bool _hasActiveSequence;
    private bool _hasLessons;
    /// <summary>
    /// True only while LoadAsync is assigning filters. During that window, changes to the filter
    /// setters don't start their own reload.
    /// </summary>
    private bool _isLoading;
    private Classroom? _activeClassroom;
    private Sequence? _activeSequence;
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    private string _selectedSequenceFilterId = AllSequencesFilterId;
    private string _statusText = "Ready.";
    private string _activeClassroomId = "";
    private string _activeClassroomName = "No classroom selected";
    private string _activeClassroomContextText = "No classroom selected. You can still create standalone lessons.";
    private string _activeSequenceName = "No sequence selected";
    private string _sequenceContextText = "No sequence selected. Lessons can still be created independently.";
    private bool _isEmpty = true;

    public ObservableCollection<TeachingLesson> Lessons { get; } = new();
    public ObservableCollection<LessonDateGroup> LessonGroups { get; } = new();
    public ObservableCollection<string> SchoolYearOptions { get; } = new();
    public ObservableCollection<string> TermOptions { get; } = new();
    public ObservableCollection<LessonSequenceOption> SequenceOptions { get; } = new();
    public ObservableCollection<OtherSequenceListGroup<LessonListItem>> OtherSequences { get; } = new();

    public LessonViewModel(
        LessonRepository lessonRepository,
        SequenceRepository sequenceRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ActiveTeachingContextService activeTeachingContextService)
    {
        _lessonRepository = lessonRepository;
        _sequenceRepository = sequenceRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _activeTeachingContextService = activeTeachingContextService;
    }

    /// <summary>
    /// Depends on a collection count, so no setter raises it. LoadOtherSequenceCounts raises it
    /// explicitly after rebuilding OtherSequences.
    /// </summary>
    public Visibility OtherSequencesVisibility =>
        HasActiveSequence && OtherSequences.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set
        {
            // Reloads only when the value actually changed and LoadAsync is not in progress. The
            // discarded task has already completed, because LoadLessonsAsync runs synchronously.
            if (SetProperty(ref _selectedSchoolYear, value) && !_isLoading)
            {
                _ = LoadLessonsAsync();
            }
        }
    }

    public string SelectedTerm
    {
        get => _selectedTerm;
        set
        {
            if (SetProperty(ref _selectedTerm, value) && !_isLoading)
            {
                _ = LoadLessonsAsync();
            }
        }
    }

    public string SelectedSequenceFilterId
    {
        get => _selectedSequenceFilterId;
        set
        {
            // A null or whitespace value is stored as AllSequencesFilterId, so the filter is never
            // blank.
            var normalized = string.IsNullOrWhiteSpace(value) ? AllSequencesFilterId : value;
            if (SetProperty(ref _selectedSequenceFilterId, normalized) && !_isLoading)
            {
                _ = LoadLessonsAsync();
            }
        }
    }

    public bool HasLessons
    {
        get => _hasLessons;
        private set
        {
            // ListVisibility is derived from this flag, so it has to be notified alongside it.
            if (SetProperty(ref _hasLessons, value))
            {
                RaisePropertyChanged(nameof(ListVisibility));
            }
        }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set
        {
            if (SetProperty(ref _isEmpty, value))
            {
                RaisePropertyChanged(nameof(EmptyStateVisibility));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string ActiveClassroomId
    {
        get => _activeClassroomId;
        private set => SetProperty(ref _activeClassroomId, value);
    }

    public string ActiveClassroomName
    {
        get => _activeClassroomName;
        private set => SetProperty(ref _activeClassroomName, value);
    }

    public string ActiveClassroomContextText
    {
        get => _activeClassroomContextText;
        private set => SetProperty(ref _activeClassroomContextText, value);
    }

    public bool HasActiveClassroom
    {
        get => _hasActiveClassroom;
        private set => SetProperty(ref _hasActiveClassroom, value);
    }

    public string ActiveSequenceName
    {
        get => _activeSequenceName;
        private set => SetProperty(ref _activeSequenceName, value);
    }

    public string SequenceContextText
    {
        get => _sequenceContextText;
        private set => SetProperty(ref _sequenceContextText, value);
    }

    /// <summary>
    /// Example: 1 lesson gives "1 lesson in this sequence" and 3 give "3 lessons in this sequence".
    /// This and the texts below depend on Lessons.Count and HasActiveSequence, so LoadLessonsAsync
    /// raises them by hand.
    /// </summary>
    public string SequenceLessonCountText =>
        HasActiveSequence
            ? $"{Lessons.Count} lesson{(Lessons.Count == 1 ? "" : "s")} in this sequence"
            : $"{Lessons.Count} lesson{(Lessons.Count == 1 ? "" : "s")}";

    public string SequenceCreationText =>
        HasActiveSequence
            ? $"New lessons created here will belong to {ActiveSequenceName}."
            : "Select a sequence to scope lesson creation.";

    public string EmptyStateTitle =>
        HasActiveSequence
            ? $"No lessons in “{ActiveSequenceName}” yet."
            : "No lessons yet.";

    public string EmptyStateDescription =>
        HasActiveSequence
            ? "Create the first lesson for this sequence."
            : "Select a sequence or create a standalone lesson.";

    public string NewLessonButtonText =>
        HasActiveSequence
            ? $"New Lesson in {ActiveSequenceName}"
            : "New Lesson";

    public string PageTitle =>
        HasActiveSequence
            ? $"Lessons in {ActiveSequenceName}"
            : "Lessons";

    public string PageSubtitle =>
        HasActiveSequence
            ? $"Lessons in {ActiveSequenceName}, sorted chronologically."
            : "Plan lesson phases, attach materials, and create worksheets.";

    public bool HasActiveSequence
    {
        get => _hasActiveSequence;
        private set => SetProperty(ref _hasActiveSequence, value);
    }

    public Visibility EmptyStateVisibility => IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ListVisibility => HasLessons ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The order matters. The classroom is resolved before the sequence because
    /// SequenceBelongsToActiveClassroom reads HasActiveClassroom. Both are resolved before
    /// ApplyDefaultFiltersFromContext, which reads _activeClassroom and _activeSequence. The
    /// finally block resets _isLoading even if a step throws, so the setters don't stay muted. Then
    /// a single LoadLessonsAsync call runs with the final filters.
    /// </summary>
    public Task LoadAsync()
    {
        try
        {
            _isLoading = true;
            LoadOptions();
            LoadActiveClassroom();
            LoadActiveSequence();
            ApplyDefaultFiltersFromContext();
            // Builds the options for the new year and term. LoadLessonsAsync rebuilds them again
            // as its first step.
            _ = LoadSequenceOptionsAsync();
        }
        finally
        {
            _isLoading = false;
        }

        return LoadLessonsAsync();
    }

    public Task RefreshAsync()
    {
        return LoadAsync();
    }

    public void Activate()
    {
        // Makes Activate idempotent, so a second call doesn't add a duplicate event handler.
        if (_isActive)
        {
            return;
        }

        _isActive = true;
        _activeTeachingContextService.ContextChanged += ActiveTeachingContextService_ContextChanged;
    }

    public void Deactivate()
    {
        if (!_isActive)
        {
            return;
        }

        _isActive = false;
        _activeTeachingContextService.ContextChanged -= ActiveTeachingContextService_ContextChanged;
    }

    /// <summary>
    /// Fills an other-sequence group on demand, using the current year and term. Unknown ids and
    /// already-loaded groups are ignored. LoadOtherSequenceCounts marks every group it builds as
    /// loaded, so for those groups this returns early.
    /// </summary>
    public void LoadOtherSequence(string sequenceId)
    {
        var group = OtherSequences.FirstOrDefault(item => item.SequenceId == sequenceId);
        if (group is null || group.IsLoaded)
        {
            return;
        }

        var lessons = _lessonRepository.GetListBySequenceId(sequenceId, SelectedSchoolYear, SelectedTerm);
        foreach (var lesson in lessons)
        {
            group.Items.Add(new LessonListItem(lesson, group.Title));
        }

        group.IsLoaded = true;
    }

    /// <summary>
    /// Yields before reloading so that a burst of events collapses into one reload. Example: two
    /// events set the version to 1 and then 2. The first handler resumes, sees 2 ≠ 1 and returns,
    /// and only the second reloads. The handler also stops if Deactivate ran in the meantime.
    /// </summary>
    private async void ActiveTeachingContextService_ContextChanged(object? sender, EventArgs e)
    {
        var version = ++_contextRefreshVersion;
        await Task.Yield();
        if (!_isActive || version != _contextRefreshVersion)
        {
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Rebuilds the dropdown: the two sentinels first, then either the active classroom's sequences
    /// filtered by year and term, or all sequences without a classroom. The second branch applies
    /// no year or term filter.
    /// </summary>
    public Task LoadSequenceOptionsAsync()
    {
        SequenceOptions.Clear();
        SequenceOptions.Add(new LessonSequenceOption
        {
            Id = AllSequencesFilterId,
            Title = "All",
            IsAll = true
        });
        SequenceOptions.Add(new LessonSequenceOption
        {
            Id = NoSequenceFilterId,
            Title = "No sequence",
            IsNoSequence = true
        });

        var sequences = HasActiveClassroom
            ? _sequenceRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm)
            : _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId));

        foreach (var sequence in sequences)
        {
            SequenceOptions.Add(new LessonSequenceOption
            {
                Id = sequence.Id,
                Title = sequence.Title
            });
        }

        // Falls back to "All" when the selected sequence is no longer listed. Outside LoadAsync,
        // this setter triggers LoadLessonsAsync, which rebuilds the options once more. The id is
        // present on that pass, so the recursion stops there.
        if (SequenceOptions.All(option => option.Id != SelectedSequenceFilterId))
        {
            SelectedSequenceFilterId = AllSequencesFilterId;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Picks the lesson source in this order: the active sequence's lessons for the selected year
    /// and term; otherwise the active classroom's lessons; otherwise lessons without a classroom,
    /// filtered in memory by MatchesSelectedFilters. The sequence filter and the ordering are then
    /// applied to whichever source was chosen.
    /// </summary>
    public Task LoadLessonsAsync()
    {
        _ = LoadSequenceOptionsAsync();

        IEnumerable<TeachingLesson> lessons;
        if (HasActiveSequence)
        {
            lessons = _lessonRepository.GetListBySequenceId(_activeSequence!.Id, SelectedSchoolYear, SelectedTerm).ToList();
        }
        else
        {
            lessons = HasActiveClassroom
                ? _lessonRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm)
                : _lessonRepository.GetAll().Where(lesson => string.IsNullOrWhiteSpace(lesson.ClassroomId)).Where(MatchesSelectedFilters).ToList();
        }

        // False sorts before true, so dated lessons come first, then by date, creation time and
        // case-insensitive title. Example: a later-dated lesson, an undated one and an
        // earlier-dated one come out as earlier, later, undated.
        var orderedLessons = lessons
            .Where(MatchesSequenceFilter)
            .OrderBy(lesson => lesson.LessonDate is null)
            .ThenBy(lesson => lesson.LessonDate)
            .ThenBy(lesson => lesson.CreatedAt)
            .ThenBy(lesson => lesson.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Both collections are cleared and refilled rather than replaced, because the properties
        // are get-only instances that bindings hold.
        Lessons.Clear();
        LessonGroups.Clear();

        foreach (var lesson in orderedLessons)
        {
            Lessons.Add(lesson);
        }

        // GroupBy keeps keys in first-seen order, so the groups follow the sort and "No date" ends
        // up last. Lessons that fall on the same local calendar day share a group.
        var grouped = orderedLessons.GroupBy(CreateGroupKey);
        foreach (var group in grouped)
        {
            var lessonGroup = new LessonDateGroup
            {
                Title = group.Key
            };

            foreach (var lesson in group)
            {
                lessonGroup.Lessons.Add(new LessonListItem(lesson, ResolveSequenceName(lesson.SequenceId)));
            }

            LessonGroups.Add(lessonGroup);
        }

        // IsEmpty always mirrors the opposite of HasLessons.
        HasLessons = Lessons.Count > 0;
        IsEmpty = !HasLessons;
        StatusText = HasLessons
            ? $"Showing {Lessons.Count} lesson(s)."
            : HasActiveSequence
                ? $"No lessons in “{ActiveSequenceName}” yet."
                : "No lessons yet for this context.";

        RaisePropertyChanged(nameof(SequenceLessonCountText));
        RaisePropertyChanged(nameof(SequenceCreationText));
        RaisePropertyChanged(nameof(EmptyStateTitle));
        RaisePropertyChanged(nameof(EmptyStateDescription));
        RaisePropertyChanged(nameof(NewLessonButtonText));
        RaisePropertyChanged(nameof(PageTitle));
        RaisePropertyChanged(nameof(PageSubtitle));

        // Must run after LoadSequenceOptionsAsync has refreshed SequenceOptions, because the
        // other-sequence groups are taken from that list.
        LoadOtherSequenceCounts();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Only used when a sequence is active. It builds a group for each other real sequence in
    /// SequenceOptions and skips sequences with zero lessons in the selected year and term. Each
    /// group's lessons are loaded eagerly, so the group is marked loaded at once.
    /// </summary>
    private void LoadOtherSequenceCounts()
    {
        OtherSequences.Clear();

        if (!HasActiveSequence)
        {
            RaisePropertyChanged(nameof(OtherSequencesVisibility));
            return;
        }

        var otherSequenceOptions = SequenceOptions
            .Where(option => !option.IsAll && !option.IsNoSequence && option.Id != _activeSequence!.Id);

        foreach (var option in otherSequenceOptions)
        {
            var count = _lessonRepository.GetListCountBySequenceId(option.Id, SelectedSchoolYear, SelectedTerm);
            if (count == 0)
            {
                continue;
            }

            var group = new OtherSequenceListGroup<LessonListItem>
            {
                SequenceId = option.Id,
                Title = option.Title,
                Count = count,
                CountText = $"{count} lesson{(count == 1 ? "" : "s")}"
            };

            var lessons = _lessonRepository.GetListBySequenceId(option.Id, SelectedSchoolYear, SelectedTerm);
            foreach (var lesson in lessons)
            {
                group.Items.Add(new LessonListItem(lesson, option.Title));
            }

            group.IsLoaded = true;
            OtherSequences.Add(group);
        }

        RaisePropertyChanged(nameof(OtherSequencesVisibility));
    }

    /// <summary>
    /// An explicitly chosen sequence filter wins; otherwise the active sequence is used. Null means
    /// a standalone lesson. Example: a filter of "__none" with an active sequence S returns S's id.
    /// </summary>
    public string? ResolveNewLessonSequenceId()
    {
        if (!string.IsNullOrWhiteSpace(SelectedSequenceFilterId) &&
            SelectedSequenceFilterId != AllSequencesFilterId &&
            SelectedSequenceFilterId != NoSequenceFilterId)
        {
            return SelectedSequenceFilterId;
        }

        return _activeSequence?.Id;
    }

    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        foreach (var option in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(option);
        }

        TermOptions.Clear();
        foreach (var option in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(option);
        }
    }

    private void LoadActiveClassroom()
    {
        // A missing or archived classroom is treated as no active classroom.
        _activeClassroom = null;

        var activeClassroomId = _activeTeachingContextService.ActiveClassroomId;
        if (!string.IsNullOrWhiteSpace(activeClassroomId))
        {
            var classroom = _classroomRepository.GetById(activeClassroomId);
            if (classroom is not null && !classroom.IsArchived)
            {
                _activeClassroom = classroom;
            }
        }

        HasActiveClassroom = _activeClassroom is not null;
        ActiveClassroomId = _activeClassroom?.Id ?? "";
        ActiveClassroomName = _activeClassroom?.Name ?? "No classroom selected";
        ActiveClassroomContextText = _activeClassroom is null
            ? "No classroom selected. Lessons can still be created independently."
            : BuildClassroomContextText(_activeClassroom);
    }

    private void LoadActiveSequence()
    {
        _activeSequence = null;

        var activeSequenceId = _activeTeachingContextService.ActiveSequenceId;
        if (!string.IsNullOrWhiteSpace(activeSequenceId))
        {
            var sequence = _sequenceRepository.GetById(activeSequenceId);
            // The sequence is accepted only if its ClassroomId matches the active classroom
            // case-insensitively, or if both are blank when no classroom is active.
            if (sequence is not null && SequenceBelongsToActiveClassroom(sequence))
            {
                _activeSequence = sequence;
            }
        }

        HasActiveSequence = _activeSequence is not null;
        ActiveSequenceName = _activeSequence?.Title ?? "No sequence selected";
        SequenceContextText = _activeSequence is null
            ? "No sequence selected. Lessons can still be created independently."
            : $"Sequence: {_activeSequence.Title}";
    }

    private bool SequenceBelongsToActiveClassroom(Sequence sequence)
    {
        if (!HasActiveClassroom)
        {
            return string.IsNullOrWhiteSpace(sequence.ClassroomId);
        }

        return string.Equals(sequence.ClassroomId, ActiveClassroomId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefers the classroom's own school year and term, and falls back to the services'
    /// current-year and default-term values. It runs while _isLoading is true, so these assignments
    /// don't reload.
    /// </summary>
    private void ApplyDefaultFiltersFromContext()
    {
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_activeClassroom?.SchoolYear)
            ? _activeClassroom!.SchoolYear
            : _schoolYearService.GetCurrentSchoolYear(DateTime.Today);

        SelectedTerm = !string.IsNullOrWhiteSpace(_activeClassroom?.Term)
            ? _activeClassroom!.Term
            : _termSuggestionService.GetDefaultTerm();

        SelectedSequenceFilterId = _activeSequence?.Id ?? AllSequencesFilterId;
    }

    /// <summary>
    /// Applied only to lessons without a classroom. A blank filter matches everything, and the term
    /// "Full year" matches any term.
    /// </summary>
    private bool MatchesSelectedFilters(TeachingLesson lesson)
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

    /// <summary>
    /// An active sequence overrides whatever the dropdown says; otherwise the two sentinels and
    /// real ids are matched as shown.
    /// </summary>
    private bool MatchesSequenceFilter(TeachingLesson lesson)
    {
        if (HasActiveSequence)
        {
            return string.Equals(lesson.SequenceId, _activeSequence?.Id, StringComparison.OrdinalIgnoreCase);
        }

        return SelectedSequenceFilterId switch
        {
            NoSequenceFilterId => string.IsNullOrWhiteSpace(lesson.SequenceId),
            AllSequencesFilterId => true,
            _ => string.Equals(lesson.SequenceId, SelectedSequenceFilterId, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Converts the date to local time and formats it in the current culture. The resulting string
    /// serves as both the grouping identity and the group title.
    /// </summary>
    private static string CreateGroupKey(TeachingLesson lesson)
    {
        if (!lesson.LessonDate.HasValue)
        {
            return "No date";
        }

        return lesson.LessonDate.Value
            .ToLocalTime()
            .ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the cached active sequence's title without a repository lookup. An id that isn't
    /// found yields "Sequence unavailable".
    /// </summary>
    private string ResolveSequenceName(string? sequenceId)
    {
        if (string.IsNullOrWhiteSpace(sequenceId))
        {
            return "No sequence";
        }

        if (_activeSequence is not null && _activeSequence.Id == sequenceId)
        {
            return _activeSequence.Title;
        }

        var sequence = _sequenceRepository.GetById(sequenceId);
        return sequence?.Title ?? "Sequence unavailable";
    }

    /// <summary>
    /// Trims the non-blank parts and joins them with " · ". Example: with only a subject and a
    /// grade level set, the result is "subject · grade".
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
        }.Where(part => !string.IsNullOrWhiteSpace(part))
         .Select(part => part.Trim());

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Falls back to the raw id when no subject is found, and to an empty string when the id is
    /// null.
    /// </summary>
    private string ResolveSubjectDisplayName(string? subjectId)
    {
        var subject = _subjectRepository.GetById(subjectId);
        return subject?.DisplayName ?? subjectId ?? string.Empty;
    }
}
