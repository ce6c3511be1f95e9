/*
 * Shows the non-archived classrooms of one school year, sorted by the number in their grade level
 * and then by name, and keeps one of them active. LoadAsync fills the year options and picks the
 * current year when none is chosen, then LoadClassroomsForSelectedYearAsync rebuilds the list,
 * attaches student counts and picks the active classroom from the current selection or the user
 * profile's last classroom. Whenever a classroom becomes active it is written back to the profile
 * and pushed to the shared teaching-context service. While activated, the view model reloads when
 * that service reports a context change, and deleting the active classroom clears the remembered
 * context before reloading.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class ClassroomViewModel : ViewModelBase
{
    private readonly ClassroomRepository _classroomRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly StudentProfileRepository _studentProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private bool _hasClassrooms;
    private Classroom? _activeClassroom;
    private bool _isEmpty = true;
    private string _selectedSchoolYear = string.Empty;
    private string _statusText = "Ready.";
    /// <summary>
    /// Set only while LoadAsync assigns the school year, so the SelectedSchoolYear setter does not
    /// start a reload before LoadAsync runs its own.
    /// </summary>
    private bool _isLoading;
    private bool _isActive;
    /// <summary>
    /// Counts ContextChanged events; a handler reloads only if no newer event arrived while it
    /// yielded.
    /// </summary>
    private int _contextRefreshVersion;

    public ObservableCollection<Classroom> Classrooms { get; } = [];

    public ObservableCollection<string> SchoolYearOptions { get; } = [];

    public ClassroomViewModel(
        ClassroomRepository classroomRepository,
        UserProfileRepository userProfileRepository,
        StudentProfileRepository studentProfileRepository,
        SchoolYearService schoolYearService,
        ActiveTeachingContextService activeTeachingContextService)
    {
        _classroomRepository = classroomRepository;
        _userProfileRepository = userProfileRepository;
        _studentProfileRepository = studentProfileRepository;
        _schoolYearService = schoolYearService;
        _activeTeachingContextService = activeTeachingContextService;
    }

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set
        {
            // Only an actual change reloads, so assigning the same year again does nothing, and
            // during LoadAsync the reload is left to LoadAsync itself. The returned task is
            // discarded because the load finishes its work before returning.
            if (SetProperty(ref _selectedSchoolYear, value) && !_isLoading)
            {
                _ = LoadClassroomsForSelectedYearAsync();
            }
        }
    }

    public bool HasClassrooms
    {
        get => _hasClassrooms;
        set
        {
            if (SetProperty(ref _hasClassrooms, value))
            {
                RaisePropertyChanged(nameof(ListVisibility));
            }
        }
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        set
        {
            if (SetProperty(ref _isEmpty, value))
            {
                RaisePropertyChanged(nameof(EmptyStateVisibility));
            }
        }
    }

    public Visibility EmptyStateVisibility => IsEmpty ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ListVisibility => HasClassrooms ? Visibility.Visible : Visibility.Collapsed;

    public Classroom? ActiveClassroom
    {
        get => _activeClassroom;
        private set
        {
            if (SetProperty(ref _activeClassroom, value))
            {
                // When the change comes from LoadClassroomsForSelectedYearAsync, that method sets
                // StatusText again right afterwards.
                StatusText = value is null
                    ? $"No classrooms for {SelectedSchoolYear}."
                    : $"{value.Name} is active.";
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public Task LoadAsync()
    {
        try
        {
            _isLoading = true;
            LoadSchoolYearOptions();
            // A year the user already chose is kept; only a blank selection falls back to the year
            // that contains today.
            if (string.IsNullOrWhiteSpace(SelectedSchoolYear))
            {
                SelectedSchoolYear = _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
            }
        }
        finally
        {
            _isLoading = false;
        }

        // Runs after the flag is cleared, so the list is loaded exactly once for whichever year
        // ended up selected.
        return LoadClassroomsForSelectedYearAsync();
    }

    public Task LoadClassroomsForSelectedYearAsync()
    {
        var selectedYear = string.IsNullOrWhiteSpace(SelectedSchoolYear)
            ? _schoolYearService.GetCurrentSchoolYear(DateTime.Today)
            : SelectedSchoolYear;
        // The classroom active before the reload wins; on the first load, when none is active yet,
        // the profile's LastClassroomId restores the previous session's choice.
        var previousActiveId = ActiveClassroom?.Id ?? _userProfileRepository.GetFirst()?.LastClassroomId;

        // Keeps classrooms whose SchoolYear matches ignoring case, then sorts by grade number and
        // name; for example "Grade 2" comes before "Grade 10" because 2 < 10, which plain text
        // order would reverse.
        var classes = _classroomRepository.GetAll(includeArchived: false)
            .Where(c => string.Equals(c.SchoolYear, selectedYear, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => ParseGradeSortKey(c.GradeLevel))
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The collection is rebuilt in place so bound views keep the same instance, and each
        // classroom gets its student summary before it is added.
        Classrooms.Clear();
        foreach (var classroom in classes)
        {
            ApplyStudentSummary(classroom);
            Classrooms.Add(classroom);
        }

        HasClassrooms = Classrooms.Count > 0;
        IsEmpty = !HasClassrooms;

        // If the previous id is not in this year's list, for example after switching years, the
        // first classroom in sort order becomes active; an empty list gives null.
        ActiveClassroom = Classrooms.FirstOrDefault(c => c.Id == previousActiveId)
            ?? Classrooms.FirstOrDefault();

        // Writing back on every load keeps the profile and the teaching-context service in step
        // with a fallback choice too.
        if (ActiveClassroom is not null)
        {
            PersistActiveClassroom(ActiveClassroom);
        }

        StatusText = ActiveClassroom is null
            ? $"Showing {Classrooms.Count} classroom(s) for {selectedYear}."
            : $"{ActiveClassroom.Name} is active.";

        return Task.CompletedTask;
    }

    /// <summary>
    /// Persists even when the classroom is already active, because the persist call is not behind
    /// the setter's change check.
    /// </summary>
    public void SelectClassroom(Classroom classroom)
    {
        ActiveClassroom = classroom;
        PersistActiveClassroom(classroom);
    }

    public Task RefreshAsync() => LoadClassroomsForSelectedYearAsync();

    public void Activate()
    {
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
    /// Task.Yield lets a burst of events be raised first; each raises the version, and only the
    /// handler holding the latest version, while still active, runs LoadAsync. Three events in a
    /// row give versions 1, 2 and 3, and only the third reloads.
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

    public async Task DeleteClassroomAsync(Classroom classroom)
    {
        // The active classroom is cleared here so the reload below cannot choose the deleted id as
        // the previous active one.
        _classroomRepository.Delete(classroom.Id);

        if (ActiveClassroom?.Id == classroom.Id)
        {
            ActiveClassroom = null;
            ClearPersistedActiveClassroom(classroom.Id);
        }

        StatusText = "Classroom deleted.";
        await LoadClassroomsForSelectedYearAsync();
    }

    private void LoadSchoolYearOptions()
    {
        SchoolYearOptions.Clear();

        foreach (var option in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(option);
        }
    }

    /// <summary>
    /// With no profile nothing is saved and the context service is not told either.
    /// </summary>
    private void PersistActiveClassroom(Classroom classroom)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            return;
        }

        profile.LastClassroomId = classroom.Id;
        profile.LastSubjectId = classroom.SubjectId;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
        _activeTeachingContextService.SetActiveClassroom(classroom.Id);
    }

    /// <summary>
    /// Clears only when the profile still points at this classroom; subject, sequence and lesson
    /// are cleared with it because they belong to that classroom's context.
    /// </summary>
    private void ClearPersistedActiveClassroom(string classroomId)
    {
        var profile = _userProfileRepository.GetFirst();
        if (profile is null || profile.LastClassroomId != classroomId)
        {
            return;
        }

        profile.LastClassroomId = null;
        profile.LastSubjectId = null;
        profile.LastSequenceId = null;
        profile.LastLessonId = null;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
        _activeTeachingContextService.SetActiveClassroom(null);
    }

    /// <summary>
    /// Copies the repository's aggregate onto the classroom object, so the list can show counts
    /// without loading each student.
    /// </summary>
    private void ApplyStudentSummary(Classroom classroom)
    {
        var summary = _studentProfileRepository.GetAggregateSummary(classroom.Id);
        classroom.StudentCount = summary.StudentCount;
        classroom.DifferentiationSupportCount = summary.DifferentiationSupportCount;
        classroom.DifferentiationSummary = summary.DifferentiationSummary;
        classroom.StudentSummaryHash = summary.SummaryHash;
        classroom.StudentSummaryUpdatedAt = summary.UpdatedAtUtc;
    }

    private static bool IsSupportStudent(StudentProfile student)
    {
        var profile = student.LearningProfile ?? student.SupportProfile;
        return student.NeedsDifferentiationSupport
            || (!string.IsNullOrWhiteSpace(profile)
                && !string.Equals(profile, "Standard", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(profile, "Advanced", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank grades map to int.MaxValue and grades without a parsable number to int.MaxValue - 1,
    /// so both sort last, blanks after the rest. All digits are joined: "K" has no digits and gives
    /// MaxValue - 1, "3/4" gives 34, and a digit run too large for int also fails the parse.
    /// </summary>
    private static int ParseGradeSortKey(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return int.MaxValue;
        }

        var numericPart = new string([.. gradeLevel.Where(char.IsDigit)]);
        return int.TryParse(numericPart, out var value) ? value : int.MaxValue - 1;
    }
}
