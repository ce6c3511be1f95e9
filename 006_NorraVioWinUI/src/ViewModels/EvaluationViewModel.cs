/*
 * A WinUI view model for the evaluations list: it decides which classroom is active, picks default
 * school year, term, sequence and type filters, then lists matching evaluations newest first,
 * grouped by local calendar day. LoadAsync is the entry point, and RefreshAsync simply runs it
 * again. It fills the option collections, reads the active classroom from the first user profile,
 * applies default filters while the `_isLoading` flag stops each setter from reloading, and then
 * runs a single LoadEvaluationsAsync. After that, any change to a filter property starts a fresh
 * load. Each load also rebuilds the sequence options and, for every evaluation, counts its student
 * work items.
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

public sealed class EvaluationViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel ids kept in SequenceOptions next to real sequence ids. AllTypesFilter is also
    /// reused as the title of the "all sequences" option.
    /// </summary>
    public const string AllFilterId = "__all";
    public const string NoSequenceFilterId = "__none_sequence";
    public const string AllTypesFilter = "All";

    private readonly EvaluationRepository _evaluationRepository;
    private readonly StudentWorkItemRepository _studentWorkItemRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SubjectRepository _subjectRepository;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly SchoolYearService _schoolYearService;
    private readonly TermSuggestionService _termSuggestionService;

    private bool _hasEvaluations;
    private bool _isLoading;
    private bool _hasActiveClassroom;
    private Classroom? _activeClassroom;
    /// <summary>
    /// Blank year and term mean no year or term filter in MatchesSelectedSchoolYearAndTerm.
    /// </summary>
    private string _selectedSchoolYear = "";
    private string _selectedTerm = "";
    private string _selectedSequenceFilterId = AllFilterId;
    private string _selectedEvaluationTypeFilter = AllTypesFilter;
    private bool _isEmpty = true;
    private string _activeClassroomId = "";
    private string _activeClassroomName = "No classroom selected";
    private string _activeContextText = "No classroom selected. You can still create standalone evaluations.";

    public ObservableCollection<TeachingEvaluation> Evaluations { get; } = new();
    public ObservableCollection<EvaluationDateGroup> EvaluationGroups { get; } = new();
    public ObservableCollection<string> SchoolYearOptions { get; } = new();
    public ObservableCollection<string> TermOptions { get; } = new();
    public ObservableCollection<Sequence> SequenceOptions { get; } = new();
    public ObservableCollection<string> EvaluationTypeOptions { get; } = new();
    public string StatusText { get; private set; } = "Ready.";

    public EvaluationViewModel(
        EvaluationRepository evaluationRepository,
        StudentWorkItemRepository studentWorkItemRepository,
        SequenceRepository sequenceRepository,
        TeachingWorksheetRepository worksheetRepository,
        LessonRepository lessonRepository,
        ClassroomRepository classroomRepository,
        SubjectRepository subjectRepository,
        UserProfileRepository userProfileRepository,
        SchoolYearService schoolYearService,
        TermSuggestionService termSuggestionService)
    {
        _evaluationRepository = evaluationRepository;
        _studentWorkItemRepository = studentWorkItemRepository;
        _sequenceRepository = sequenceRepository;
        _worksheetRepository = worksheetRepository;
        _lessonRepository = lessonRepository;
        _classroomRepository = classroomRepository;
        _subjectRepository = subjectRepository;
        _userProfileRepository = userProfileRepository;
        _schoolYearService = schoolYearService;
        _termSuggestionService = termSuggestionService;
    }

    public string SelectedSchoolYear
    {
        get => _selectedSchoolYear;
        set
        {
            // The reload only runs when SetProperty reports a change and no LoadAsync is in
            // progress. The load is started and not awaited.
            if (SetProperty(ref _selectedSchoolYear, value) && !_isLoading)
            {
                _ = LoadEvaluationsAsync();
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
                _ = LoadEvaluationsAsync();
            }
        }
    }

    public string SelectedSequenceFilterId
    {
        get => _selectedSequenceFilterId;
        set
        {
            // Blank or null input is stored as AllFilterId, so the sequence filter is never empty.
            var normalized = string.IsNullOrWhiteSpace(value) ? AllFilterId : value;
            if (SetProperty(ref _selectedSequenceFilterId, normalized) && !_isLoading)
            {
                _ = LoadEvaluationsAsync();
            }
        }
    }

    public string SelectedEvaluationTypeFilter
    {
        get => _selectedEvaluationTypeFilter;
        set
        {
            // Blank input falls back to "All", the value MatchesEvaluationTypeFilter treats as no
            // type filter.
            if (SetProperty(ref _selectedEvaluationTypeFilter, string.IsNullOrWhiteSpace(value) ? AllTypesFilter : value) && !_isLoading)
            {
                _ = LoadEvaluationsAsync();
            }
        }
    }

    public bool HasEvaluations
    {
        get => _hasEvaluations;
        private set
        {
            if (SetProperty(ref _hasEvaluations, value))
            {
                // ListVisibility is computed from HasEvaluations, so its change must be raised
                // here by hand.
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

    public bool HasActiveClassroom
    {
        get => _hasActiveClassroom;
        private set => SetProperty(ref _hasActiveClassroom, value);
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

    public string ActiveContextText
    {
        get => _activeContextText;
        private set => SetProperty(ref _activeContextText, value);
    }

    public Visibility EmptyStateVisibility => IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ListVisibility => HasEvaluations ? Visibility.Visible : Visibility.Collapsed;

    public Task LoadAsync()
    {
        try
        {
            // While the flag is set, the filter setters called by ApplyDefaultFiltersFromContext
            // and LoadSequenceOptionsAsync only store values and do not reload. The finally block
            // clears the flag even if a step throws.
            _isLoading = true;
            LoadOptions();
            LoadActiveClassroom();
            ApplyDefaultFiltersFromContext();
            // Runs after the defaults are set, because the classroom sequence query depends on
            // ActiveClassroomId, SelectedSchoolYear and SelectedTerm.
            _ = LoadSequenceOptionsAsync();
        }
        finally
        {
            _isLoading = false;
        }

        // This single load replaces the reloads the setters skipped above. Everything runs
        // synchronously, so the returned task is already complete.
        return LoadEvaluationsAsync();
    }

    public Task RefreshAsync()
    {
        return LoadAsync();
    }

    public Task LoadSequenceOptionsAsync()
    {
        SequenceOptions.Clear();
        // Two placeholder Sequence objects come first, so the picker always offers "All" and "No
        // sequence" ahead of real sequences.
        SequenceOptions.Add(CreateSequenceOption(AllFilterId, AllTypesFilter));
        SequenceOptions.Add(CreateSequenceOption(NoSequenceFilterId, "No sequence"));

        // Without a classroom, only sequences with no ClassroomId are listed, with no year or term
        // filter. With a classroom, the repository filters by classroom, year and term.
        var sequences = !HasActiveClassroom
            ? _sequenceRepository.GetAll().Where(sequence => string.IsNullOrWhiteSpace(sequence.ClassroomId))
            : _sequenceRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm);

        foreach (var sequence in sequences)
        {
            SequenceOptions.Add(sequence);
        }

        // If the chosen sequence is no longer listed, for example after the year or term changed,
        // the filter falls back to all sequences.
        if (SequenceOptions.All(option => option.Id != SelectedSequenceFilterId))
        {
            SelectedSequenceFilterId = AllFilterId;
        }

        return Task.CompletedTask;
    }

    public Task LoadEvaluationsAsync()
    {
        // Rebuilt on every load so the sequence picker matches the current classroom, year and
        // term.
        _ = LoadSequenceOptionsAsync();

        // Without a classroom, only standalone evaluations are kept and the year and term are
        // matched here. With a classroom, the repository does that filtering.
        var result = !HasActiveClassroom
            ? _evaluationRepository.GetAll()
                .Where(evaluation => string.IsNullOrWhiteSpace(evaluation.ClassroomId))
                .Where(MatchesSelectedSchoolYearAndTerm)
                .ToList()
            : _evaluationRepository.GetByClassroomAndSchoolYear(ActiveClassroomId, SelectedSchoolYear, SelectedTerm);

        // Dated evaluations come first, newest date first; ties go by latest UpdatedAt, then by
        // title ignoring case. For example, a dated evaluation sorts above an undated one even if
        // the undated one was updated more recently.
        result = result
            .Where(MatchesSequenceFilter)
            .Where(MatchesEvaluationTypeFilter)
            .OrderByDescending(evaluation => evaluation.EvaluationDate.HasValue)
            .ThenByDescending(evaluation => evaluation.EvaluationDate)
            .ThenByDescending(evaluation => evaluation.UpdatedAt)
            .ThenBy(evaluation => evaluation.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Evaluations.Clear();
        EvaluationGroups.Clear();

        foreach (var evaluation in result)
        {
            Evaluations.Add(evaluation);
        }

        // GroupBy keeps the order in which each key first appears, so day groups follow the sort
        // above and "No date" comes last. Keys use local time, so two UTC timestamps on different
        // days can land in one local day.
        foreach (var group in result.GroupBy(CreateGroupKey))
        {
            var evaluationGroup = new EvaluationDateGroup
            {
                Title = group.Key
            };

            foreach (var evaluation in group)
            {
                // The work items are fetched once per evaluation and then counted four ways:
                // total, privacy pass completed, with a feedback draft, and reviewed.
                var items = _studentWorkItemRepository.GetByEvaluationId(evaluation.Id);
                evaluationGroup.Evaluations.Add(new EvaluationListItem(
                    evaluation,
                    ResolveClassroomName(evaluation.ClassroomId),
                    ResolveSequenceName(evaluation.SequenceId),
                    ResolveWorksheetName(evaluation.WorksheetId),
                    ResolveLessonName(evaluation.LessonId),
                    items.Count,
                    items.Count(item => item.PrivacyPassCompleted),
                    items.Count(item => !string.IsNullOrWhiteSpace(item.FeedbackDraftText)),
                    items.Count(IsReviewedStudentWorkItem)));
            }

            EvaluationGroups.Add(evaluationGroup);
        }

        HasEvaluations = Evaluations.Count > 0;
        IsEmpty = !HasEvaluations;
        // Reports the count after all filters have been applied.
        SetStatusText(HasEvaluations
            ? $"Showing {Evaluations.Count} evaluation(s)."
            : "No evaluations yet for this context.");
        return Task.CompletedTask;
    }

    public string? ResolveNewEvaluationSequenceId()
    {
        // Lets a new evaluation inherit the selected sequence. Both sentinel ids give null.
        return IsConcreteSequenceFilterId(SelectedSequenceFilterId)
            ? SelectedSequenceFilterId
            : null;
    }

    public string? ResolveNewEvaluationType()
    {
        // Gives null while the type filter is "All", in any letter case, so only a concrete type
        // is passed on.
        return !string.Equals(SelectedEvaluationTypeFilter, AllTypesFilter, StringComparison.OrdinalIgnoreCase)
            ? SelectedEvaluationTypeFilter
            : null;
    }

    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        // School years offered depend on today's date, so the list can change from one day to the
        // next.
        foreach (var schoolYear in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(schoolYear);
        }

        TermOptions.Clear();
        foreach (var term in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(term);
        }

        EvaluationTypeOptions.Clear();
        // Includes the leading "All" entry used as the no-filter value.
        foreach (var type in GetEvaluationTypes(includeAll: true))
        {
            EvaluationTypeOptions.Add(type);
        }
    }

    private void LoadActiveClassroom()
    {
        _activeClassroom = null;

        // The active classroom is the profile's last classroom. It is left unset when the profile
        // or id is missing, the classroom is not found, or the classroom is archived.
        var profile = _userProfileRepository.GetFirst();
        var lastClassroomId = profile?.LastClassroomId;
        if (!string.IsNullOrWhiteSpace(lastClassroomId))
        {
            var classroom = _classroomRepository.GetById(lastClassroomId);
            if (classroom != null && !classroom.IsArchived)
            {
                _activeClassroom = classroom;
            }
        }

        HasActiveClassroom = _activeClassroom != null;
        ActiveClassroomId = _activeClassroom?.Id ?? "";
        ActiveClassroomName = _activeClassroom?.Name ?? "No classroom selected";
        ActiveContextText = _activeClassroom == null
            ? "No classroom selected. Evaluations can still be created independently."
            : BuildClassroomContextText(_activeClassroom);
    }

    private void ApplyDefaultFiltersFromContext()
    {
        // The classroom's own year and term win. Without them, the services supply today's school
        // year and the default term.
        SelectedSchoolYear = !string.IsNullOrWhiteSpace(_activeClassroom?.SchoolYear)
            ? _activeClassroom.SchoolYear
            : _schoolYearService.GetCurrentSchoolYear(DateTime.Today);

        SelectedTerm = !string.IsNullOrWhiteSpace(_activeClassroom?.Term)
            ? _activeClassroom.Term!
            : _termSuggestionService.GetDefaultTerm();

        // Sequence and type filters always start at "all" on every LoadAsync.
        SelectedSequenceFilterId = AllFilterId;
        SelectedEvaluationTypeFilter = AllTypesFilter;
    }

    /// <summary>
    /// Used only on the standalone path. A blank selection matches everything, and the term "Full
    /// year" matches any term. For example, with year selected and term "Full year", an evaluation
    /// from any term of that year passes.
    /// </summary>
    private bool MatchesSelectedSchoolYearAndTerm(TeachingEvaluation evaluation)
    {
        if (!string.IsNullOrWhiteSpace(SelectedSchoolYear) &&
            !string.Equals(evaluation.SchoolYear, SelectedSchoolYear, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(SelectedTerm) ||
               string.Equals(SelectedTerm, "Full year", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(evaluation.Term, SelectedTerm, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesSequenceFilter(TeachingEvaluation evaluation)
    {
        // Matching on the sentinel ids uses exact case. A real sequence id matches ignoring case.
        return SelectedSequenceFilterId switch
        {
            NoSequenceFilterId => string.IsNullOrWhiteSpace(evaluation.SequenceId),
            AllFilterId => true,
            _ => string.Equals(evaluation.SequenceId, SelectedSequenceFilterId, StringComparison.OrdinalIgnoreCase)
        };
    }

    private bool MatchesEvaluationTypeFilter(TeachingEvaluation evaluation)
    {
        return string.Equals(SelectedEvaluationTypeFilter, AllTypesFilter, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(evaluation.EvaluationType, SelectedEvaluationTypeFilter, StringComparison.OrdinalIgnoreCase);
    }

    private static string CreateGroupKey(TeachingEvaluation evaluation)
    {
        // Formats the date in the current culture, for example "Monday, March 3, 2025" in English.
        // Undated evaluations share the "No date" key.
        return evaluation.EvaluationDate?.ToLocalTime()
            .ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture)
               ?? "No date";
    }

    private string ResolveClassroomName(string? classroomId)
    {
        if (string.IsNullOrWhiteSpace(classroomId))
        {
            return "Standalone";
        }

        // Reuses the cached active classroom to avoid a repository lookup for the common case.
        if (_activeClassroom != null && _activeClassroom.Id == classroomId)
        {
            return _activeClassroom.Name;
        }

        // A ClassroomId that resolves to nothing shows "Classroom unavailable", kept apart from
        // the "Standalone" shown for a blank id.
        return _classroomRepository.GetById(classroomId)?.Name ?? "Classroom unavailable";
    }

    private string ResolveSequenceName(string? sequenceId)
    {
        if (string.IsNullOrWhiteSpace(sequenceId))
        {
            return "No sequence";
        }

        // As with worksheets and lessons below, a blank id and a missing record produce different
        // labels.
        var sequence = _sequenceRepository.GetById(sequenceId);
        return sequence?.Title ?? "Sequence unavailable";
    }

    private string ResolveWorksheetName(string? worksheetId)
    {
        if (string.IsNullOrWhiteSpace(worksheetId))
        {
            return "No worksheet";
        }

        var worksheet = _worksheetRepository.GetById(worksheetId);
        return worksheet?.Title ?? "Worksheet unavailable";
    }

    private string ResolveLessonName(string? lessonId)
    {
        if (string.IsNullOrWhiteSpace(lessonId))
        {
            return "No lesson";
        }

        var lesson = _lessonRepository.GetById(lessonId);
        return lesson?.Title ?? "Lesson unavailable";
    }

    private static bool IsReviewedStudentWorkItem(StudentWorkItem item)
    {
        var reviewStatus = StudentFeedbackReviewStatus.Normalize(item.ReviewStatus);
        // && binds tighter than ||, so an item counts as reviewed when it is Accepted or
        // TeacherEdited, or when it is not Rejected and has reviewed feedback text. A Rejected
        // item with reviewed text does not count.
        return string.Equals(reviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(reviewStatus, "TeacherEdited", StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(reviewStatus, "Rejected", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(item.ReviewedFeedbackText);
    }

    private string BuildClassroomContextText(Classroom classroom)
    {
        var subjectName = ResolveSubjectDisplayName(classroom.SubjectId);
        var profile = _userProfileRepository.GetFirst();
        // Adds the profile's last sequence only when its id is set and the sequence exists,
        // whether or not it belongs to this classroom.
        var sequence = string.IsNullOrWhiteSpace(profile?.LastSequenceId)
            ? null
            : _sequenceRepository.GetById(profile!.LastSequenceId!);

        // Blank parts are dropped and the rest trimmed, so a subject "Biology", grade "Grade 7"
        // and term "Term 1", with everything else blank, gives "Biology · Grade 7 · Term 1".
        var parts = new[]
        {
            subjectName,
            classroom.GradeLevel,
            classroom.SchoolYear,
            classroom.Term,
            classroom.InstitutionType,
            classroom.PerformanceLevel,
            sequence == null ? null : $"Sequence: {sequence.Title}"
        }
        .Where(part => !string.IsNullOrWhiteSpace(part))
        .Select(part => part!.Trim());

        return string.Join(" · ", parts);
    }

    private string ResolveSubjectDisplayName(string subjectId)
    {
        var subject = _subjectRepository.GetById(subjectId);
        // Falls back to the raw id when no subject is found.
        return subject?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// StatusText has a plain private setter, so its change is raised here. This method is also
    /// public for use from outside.
    /// </summary>
    public void SetStatusText(string value)
    {
        StatusText = value;
        RaisePropertyChanged(nameof(StatusText));
    }

    public static IReadOnlyList<string> GetEvaluationTypes(bool includeAll)
    {
        // A new array comes back on each call. With includeAll the list starts with "All", the
        // value used as the no-filter type.
        if (!includeAll)
        {
            return new[]
            {
                "Assignment",
                "Worksheet",
                "Test",
                "Exam",
                "Portfolio Task",
                "Custom"
            };
        }

        return new[]
        {
            AllTypesFilter,
            "Assignment",
            "Worksheet",
            "Test",
            "Exam",
            "Portfolio Task",
            "Custom"
        };
    }

    private static bool IsConcreteSequenceFilterId(string? value)
    {
        // Ordinal comparison, so only the exact sentinel strings are excluded.
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, AllFilterId, StringComparison.Ordinal) &&
               !string.Equals(value, NoSequenceFilterId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a Sequence with only Id and Title set, so sentinel options can sit in the same
    /// collection as real sequences.
    /// </summary>
    private static Sequence CreateSequenceOption(string id, string title)
    {
        return new Sequence
        {
            Id = id,
            Title = title
        };
    }
}
