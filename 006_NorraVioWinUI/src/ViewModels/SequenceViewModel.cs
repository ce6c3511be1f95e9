/*
 * Lists lesson sequences either for the active classroom or, when there is none, the standalone
 * sequences without a classroom, narrowed by the selected school year and term. LoadAsync fills
 * the year and term choices, resolves the active classroom from the first user profile's last
 * classroom, and sets default filters while _isLoading is raised. It then loads the list once.
 * Filter changes made later reload the list right away, and Activate subscribes to
 * teaching-context changes so the whole load reruns when that context moves. Reordering moves a
 * card, saves every card's position and rebuilds Sequences so both collections keep the same
 * order.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class SequenceViewModel : ViewModelBase
{
    private readonly SequenceRepository _sequenceRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;
    private readonly ActiveTeachingContextService _activeTeachingContextService;
    private bool _hasActiveClassroom;
    /// <summary>
    /// Sequences and SequenceCards always hold the same sequences in the same order; each card adds
    /// the resolved classroom name for display.
    /// </summary>
    public ObservableCollection<Sequence> Sequences { get; } = new();
    public ObservableCollection<SequenceListItem> SequenceCards { get; } = new();
    public ObservableCollection<string> SchoolYearOptions { get; } = new();
    public ObservableCollection<string> TermOptions { get; } = new();

    public SequenceViewModel(
        SequenceRepository sequenceRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService,
        ActiveTeachingContextService activeTeachingContextService)
    {
        _sequenceRepository = sequenceRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
        _activeTeachingContextService = activeTeachingContextService;
    }

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set
        {
            // The reload runs only when the value actually changed and LoadAsync is not setting
            // defaults, so that setup does not trigger extra loads. The returned task is not
            // awaited, but LoadSequencesAsync finishes its work before returning.
            if (SetProperty(ref _selectedSchoolYear, value) && !_isLoading)
            {
                LoadSequencesAsync();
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
                LoadSequencesAsync();
            }
        }
    }

    public bool HasSequences
    {
        get => _hasSequences;
        private set
        {
            // ListVisibility is derived from this flag, so its change is raised here too; IsEmpty
            // does the same for EmptyStateVisibility.
            if (SetProperty(ref _hasSequences, value))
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

    public Visibility EmptyStateVisibility => IsEmpty ? Visibility.Visible : Visibility.Collapsed;

    public Visibility ListVisibility => HasSequences ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Order matters: ApplyDefaultFiltersFromContext reads the classroom that LoadActiveClassroom
    /// just resolved. The finally block clears _isLoading even if a step throws, so later filter
    /// changes still reload.
    /// </summary>
    public Task LoadAsync()
    {
        try
        {
            _isLoading = true;
            LoadOptions();
            LoadActiveClassroom();
            ApplyDefaultFiltersFromContext();
        }
        finally
        {
            _isLoading = false;
        }

        return LoadSequencesAsync();
    }

    public Task RefreshAsync()
    {
        return LoadAsync();
    }

    public void Activate()
    {
        // The guard keeps the handler from being attached twice, which would run each context
        // change twice; Deactivate mirrors it.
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
    /// Each event takes a new version and yields before acting, so a burst of events collapses to
    /// one reload. With versions 1, 2 and 3 taken before the continuations resume, the first two
    /// see 3 and return. It also stops if the view was deactivated in the meantime. As async void,
    /// its exceptions reach no caller.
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

    private int _contextRefreshVersion;

    public Task LoadSequencesAsync()
    {
        // Without a classroom, all sequences are fetched and those without ClassroomId are
        // filtered here by MatchesSelectedFilters. With one, the repository query receives the
        // classroom, year and term instead.
        var items = !HasActiveClassroom
            ? _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId)).Where(MatchesSelectedFilters).ToList()
            : _sequenceRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm);
        Sequences.Clear();
        SequenceCards.Clear();

        foreach (var sequence in items)
        {
            Sequences.Add(sequence);
            SequenceCards.Add(new SequenceListItem(sequence, ResolveClassroomName(sequence)));
        }

        // After every load HasSequences and IsEmpty are opposites, so exactly one of the list and
        // the empty state is visible.
        HasSequences = SequenceCards.Count > 0;
        IsEmpty = !HasSequences;

        StatusText = HasSequences
            ? $"Showing {SequenceCards.Count} sequence(s)."
            : "No sequences yet for this context.";
        return Task.CompletedTask;
    }

    public void SelectSequence(Sequence sequence)
    {
        // Without a profile nothing is saved and the active context is left untouched. A
        // standalone sequence keeps the current active classroom. The classroom is set before the
        // sequence.
        var profile = _userProfileRepository.GetFirst();
        if (profile == null)
        {
            return;
        }

        profile.LastSequenceId = sequence.Id;
        profile.UpdatedAt = DateTime.UtcNow;
        _userProfileRepository.Update(profile);
        if (!string.IsNullOrWhiteSpace(sequence.ClassroomId))
        {
            _activeTeachingContextService.SetActiveClassroom(sequence.ClassroomId);
        }

        _activeTeachingContextService.SetActiveSequence(sequence.Id);
    }

    public void MoveSequence(int oldIndex, int newIndex)
    {
        // Out-of-range or equal indices return without moving or saving anything. With three
        // cards, MoveSequence(2, 0) is valid, while MoveSequence(1, 3) is ignored.
        if (oldIndex < 0 || newIndex < 0 || oldIndex >= SequenceCards.Count || newIndex >= SequenceCards.Count || oldIndex == newIndex)
        {
            return;
        }

        SequenceCards.Move(oldIndex, newIndex);
        PersistDisplayedSequenceOrder();
    }

    public void PersistDisplayedSequenceOrder()
    {
        try
        {
            // The projection writes each card's position into its sequence's SortOrder in place.
            // Cards A, B, C reordered to C, A, B give C=0, A=1, B=2. ToList runs those assignments
            // before the repository call.
            var orderedItems = SequenceCards
                .Select((item, index) =>
                {
                    item.Sequence.SortOrder = index;
                    return (item.Sequence.Id, item.Sequence.SortOrder);
                })
                .ToList();

            _sequenceRepository.UpdateSortOrders(orderedItems);
            RebuildSequenceCollectionFromCards();
            StatusText = "Sequence order updated.";
        }
        catch (Exception ex)
        {
            // On failure the lists are reloaded from the repository so the display follows what it
            // returns rather than the unsaved order.
            StatusText = $"Sequence order could not be saved: {ex.Message}";
            _ = LoadSequencesAsync();
        }
    }

    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        // The year choices depend on today's date, so they are rebuilt on every load.
        foreach (var schoolYear in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(schoolYear);
        }

        TermOptions.Clear();
        foreach (var term in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(term);
        }
    }

    private void LoadActiveClassroom()
    {
        // Reset first so that a classroom that no longer resolves, or is now archived, clears the
        // context instead of keeping the previous one.
        _activeClassroom = null;

        var profile = _userProfileRepository.GetFirst();
        var classroomId = profile?.LastClassroomId;
        if (!string.IsNullOrWhiteSpace(classroomId))
        {
            var classroom = _classroomRepository.GetById(classroomId);
            if (classroom is { IsArchived: false })
            {
                _activeClassroom = classroom;
            }
        }

        HasActiveClassroom = _activeClassroom is not null;
        ActiveClassroomId = _activeClassroom?.Id ?? "";
        ActiveClassroomName = _activeClassroom?.Name ?? "No classroom selected";
        ActiveClassroomContextText = _activeClassroom is null
            ? "No classroom selected. You can still create a standalone sequence."
            : BuildClassroomContextText(_activeClassroom);
    }

    private void RebuildSequenceCollectionFromCards()
    {
        Sequences.Clear();

        foreach (var item in SequenceCards)
        {
            Sequences.Add(item.Sequence);
        }
    }

    private void ApplyDefaultFiltersFromContext()
    {
        // The classroom's own year and term take precedence. Otherwise the services' defaults are
        // used. Because _isLoading is set during LoadAsync, these assignments do not reload.
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_activeClassroom?.SchoolYear)
            ? _activeClassroom!.SchoolYear
            : _schoolYearService.GetCurrentSchoolYear(DateTime.Today);
        SelectedTerm = !string.IsNullOrWhiteSpace(_activeClassroom?.Term)
            ? _activeClassroom!.Term
            : _termSuggestionService.GetDefaultTerm();
    }

    private bool MatchesSelectedFilters(Sequence sequence)
    {
        // An empty filter matches everything, and both comparisons ignore case. "Full year" acts
        // as a wildcard for term: a sequence with Term "T2" passes when SelectedTerm is empty or
        // "Full year", but fails when it is "T1".
        if (!string.IsNullOrWhiteSpace(SelectedSchoolYear) && !string.Equals(sequence.SchoolYear, SelectedSchoolYear, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(SelectedTerm) &&
            !string.Equals(SelectedTerm, "Full year", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(sequence.Term, SelectedTerm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private string ResolveClassroomName(Sequence sequence)
    {
        // The cached active classroom saves a repository lookup for the common case. A missing
        // classroom yields "Classroom unavailable", and a standalone sequence gets an empty name.
        if (!string.IsNullOrWhiteSpace(sequence.ClassroomId))
        {
            if (_activeClassroom is not null && _activeClassroom.Id == sequence.ClassroomId)
            {
                return _activeClassroom.Name;
            }

            return _classroomRepository.GetById(sequence.ClassroomId)?.Name ?? "Classroom unavailable";
        }

        return "";
    }

    private string BuildClassroomContextText(Classroom classroom)
    {
        // Blank parts are dropped and the rest are trimmed before joining. Subject "Math", grade
        // "7", an empty year and term "T1" give "Math · 7 · T1". An unknown subject shows its raw
        // id.
        var parts = new[]
        {
            ResolveSubjectDisplayName(classroom.SubjectId),
            classroom.GradeLevel,
            classroom.SchoolYear,
            classroom.Term,
            classroom.InstitutionType,
            classroom.PerformanceLevel
        }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim());
        return string.Join(" · ", parts);
    }

    private string ResolveSubjectDisplayName(string subjectId)
    {
        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// These initial texts match what LoadActiveClassroom sets when no classroom is found, so the
    /// view reads consistently before the first load.
    /// </summary>
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    private string _statusText = "Ready.";
    private string _activeClassroomId = "";
    private string _activeClassroomName = "No classroom selected";
    private string _activeClassroomContextText = "No classroom selected. You can still create a standalone sequence.";
    private bool _isEmpty = true;
    private bool _hasSequences;
    private bool _isLoading;
    private Classroom? _activeClassroom;
    private bool _isActive;
}
