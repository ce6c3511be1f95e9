/*
 * Backs the report setup page. It loads a report type, the classroom list and optionally a saved
 * project, keeps the editable fields and per-student rows in sync, validates them, and writes a
 * ReportProject through the project repository. Initialize must run first, since it sets the type
 * descriptor that validation and saving depend on. Changing the classroom rebuilds the student
 * rows and review-basis choices, carrying over earlier row edits by student id and the earlier
 * review choice when it is still offered. Every field or row edit marks the setup dirty and raises
 * AutosaveRequested, and a successful TrySave clears the flag while keeping earlier generated
 * per-student content.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using NorraVio.Models;
using NorraVio.Repositories;
using Windows.Foundation;

namespace NorraVio.WinUI.ViewModels;

/// <summary>Available review-basis evaluation, or "None" when no evaluation is used.</summary>
public sealed class ReportReviewBasisOption
{
    /// <summary>
    /// Null for the "None" option, which LoadClassroomBoundData always adds first; TrySave writes
    /// an evidence source only when this is non-empty.
    /// </summary>
    public string? EvaluationId { get; init; }
    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>Mutable per-student setup row used by the page and save command.</summary>
public sealed class ReportStudentEntryViewModel : ViewModelBase
{
    private bool _isSelected;
    private string _individualInstructions = string.Empty;
    private string _teacherNotes = string.Empty;
    /// <summary>
    /// Key used to match rows with saved entries and with rows kept across roster reloads, always
    /// compared ordinally.
    /// </summary>
    public required string StudentId { get; init; }
    public required string StudentName { get; init; }
    /// <summary>
    /// Row changes reach the parent view model through PropertyChanged, which marks the setup
    /// dirty; only rows currently in StudentEntries are subscribed.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string IndividualInstructions { get => _individualInstructions; set => SetProperty(ref _individualInstructions, value); }
    public string TeacherNotes { get => _teacherNotes; set => SetProperty(ref _teacherNotes, value); }
}

/// <summary>
/// Validates and persists the report configuration. Generation and review are deliberately absent here.
/// </summary>
public sealed class NewReportViewModel : ViewModelBase
{
    // Every report setup change requests an autosave.
    public event EventHandler? AutosaveRequested;

    // Raised before the selected classroom changes.
    public event EventHandler? ClassroomChanging;

    private readonly NorraVio.WinUI.Services.Reports.IReportTypeRegistry _registry;
    private readonly ClassroomRepository _classrooms;
    private readonly StudentProfileRepository _students;
    private readonly EvaluationRepository _evaluations;
    private readonly ReportProjectRepository _projects;
    /// <summary>
    /// Set by Initialize; until then Validate reports that no launchable type is selected, so
    /// TrySave never reaches its non-null use of it.
    /// </summary>
    private NorraVio.WinUI.Services.Reports.ReportTypeDescriptor? _descriptor;
    private NorraVio.WinUI.Models.ClassroomSelectionItem? _selectedClassroom;
    private ReportReviewBasisOption? _selectedReviewBasis;
    private string _title = string.Empty;
    private string _globalInstructions = string.Empty;
    private string _lengthValue = string.Empty;
    private ReportLengthUnit _selectedLengthUnit;
    private DateTimeOffset _reportDate = DateTimeOffset.Now.Date;
    /// <summary>
    /// Project loaded in Initialize and replaced after each successful save; TrySave reuses its id,
    /// creation time and per-student generated content.
    /// </summary>
    private ReportProject? _openedProject;
    private bool _isDirty;
    private DateTimeOffset? _lastSavedAt;
    private string _validationMessage = "Choose a classroom to load its students.";

    public ObservableCollection<NorraVio.WinUI.Models.ClassroomSelectionItem> ClassroomOptions { get; } = [];
    public ObservableCollection<ReportReviewBasisOption> ReviewBasisOptions { get; } = [];
    public ObservableCollection<ReportStudentEntryViewModel> StudentEntries { get; } = [];

    public NewReportViewModel(
        NorraVio.WinUI.Services.Reports.IReportTypeRegistry registry,
        ClassroomRepository classrooms,
        StudentProfileRepository students,
        EvaluationRepository evaluations,
        ReportProjectRepository projects)
    {
        _registry = registry; _classrooms = classrooms; _students = students; _evaluations = evaluations; _projects = projects;
    }

    public Array LengthUnits => Enum.GetValues(typeof(ReportLengthUnit));
    public string ReportTypeName => _descriptor?.DisplayName ?? string.Empty;
    public string ReportTypeDescription => _descriptor?.Description ?? string.Empty;
    /// <summary>
    /// Title, length and date re-run validation because rules in Validate read them; instructions
    /// and unit only mark dirty, since no rule's outcome depends on them.
    /// </summary>
    public string Title { get => _title; set { if (SetProperty(ref _title, value)) { MarkDirty(); Validate(); } } }
    public string GlobalInstructions { get => _globalInstructions; set { if (SetProperty(ref _globalInstructions, value)) MarkDirty(); } }
    public string LengthValue { get => _lengthValue; set { if (SetProperty(ref _lengthValue, value)) { MarkDirty(); Validate(); } } }
    public ReportLengthUnit SelectedLengthUnit { get => _selectedLengthUnit; set { if (SetProperty(ref _selectedLengthUnit, value)) MarkDirty(); } }
    public DateTimeOffset ReportDate { get => _reportDate; set { if (SetProperty(ref _reportDate, value)) { MarkDirty(); Validate(); } } }

    public NorraVio.WinUI.Models.ClassroomSelectionItem? SelectedClassroom
    {
        get => _selectedClassroom;
        set
        {
            // This check runs before ClassroomChanging, so reassigning the same item neither
            // notifies listeners nor reloads the roster.
            if (ReferenceEquals(_selectedClassroom, value))
            {
                return;
            }

            // Listeners are notified while the old classroom and its rows are still in place.
            ClassroomChanging?.Invoke(this, EventArgs.Empty);
            if (SetProperty(ref _selectedClassroom, value))
            {
                MarkDirty();
                // Rebuilds the student rows and review-basis options for the new classroom, or
                // clears them when the value is null.
                LoadClassroomBoundData(value?.Id);
            }
        }
    }

    public ReportReviewBasisOption? SelectedReviewBasis { get => _selectedReviewBasis; set { if (SetProperty(ref _selectedReviewBasis, value)) MarkDirty(); } }
    public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }
    /// <summary>
    /// Runs all rules without touching ValidationMessage; Validate raises a change notification for
    /// this property whenever it updates the message.
    /// </summary>
    public bool CanSave => Validate(updateMessage: false).Length == 0;

    public ReportProject? LastSavedProject { get; private set; }
    public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }
    public DateTimeOffset? LastSavedAt { get => _lastSavedAt; private set => SetProperty(ref _lastSavedAt, value); }

    public void Initialize(NorraVio.WinUI.Models.NewReportNavigationParameter parameter)
    {
        // A blank id means a new report; a non-blank id is looked up in the repository.
        _openedProject = string.IsNullOrWhiteSpace(parameter.ReportProjectId) ? null : _projects.GetById(parameter.ReportProjectId);
        // The project's type governs its editable fields even when registry defaults changed.
        _descriptor = _registry.GetRequired(_openedProject?.ReportType ?? parameter.ReportType);
        // Stops initialization with an exception before any options are loaded when the type is
        // not launchable.
        if (!_descriptor.IsLaunchable) throw new InvalidOperationException("The requested report type is not launchable.");

        ClassroomOptions.Clear();
        foreach (var classroom in _classrooms.GetAll(false))
        {
            ClassroomOptions.Add(new NorraVio.WinUI.Models.ClassroomSelectionItem
            {
                Id = classroom.Id,
                DisplayName = classroom.Name
            });
        }
        // These public setters each call MarkDirty and request autosave along the way; IsDirty is
        // cleared again at the end of Initialize.
        Title = _openedProject?.Title ?? _descriptor.DefaultTitle;
        ReportDate = _openedProject is null ? DateTimeOffset.Now.Date : new DateTimeOffset(_openedProject.ReportDate);
        GlobalInstructions = _openedProject?.GlobalInstructions ?? string.Empty;
        // A missing constraint leaves the length box empty, which validation treats as no limit.
        LengthValue = _openedProject?.LengthConstraint?.Value?.ToString() ?? string.Empty;
        SelectedLengthUnit = _openedProject?.LengthConstraint?.Unit ?? default;
        // A saved project's classroom takes precedence over the one passed in the navigation
        // parameter.
        var selectedClassroom = ClassroomOptions.FirstOrDefault(item =>
            string.Equals(item.Id, _openedProject?.ClassroomId ?? parameter.ClassroomId, StringComparison.Ordinal));
        if (selectedClassroom is not null)
        {
            // Setting the classroom loads its roster and review options, so the saved review basis
            // and row values can only be applied after this line.
            SelectedClassroom = selectedClassroom;
            var reviewId = _openedProject?.EvidenceSources.FirstOrDefault(source => source.SourceType == ReportEvidenceSourceType.Evaluation)?.SourceId;
            // A project without an evaluation source gives a null reviewId, which matches the
            // "None" option; an evaluation no longer offered, for example because its status is no
            // longer eligible, falls back to the first option.
            SelectedReviewBasis = ReviewBasisOptions.FirstOrDefault(option => string.Equals(option.EvaluationId, reviewId, StringComparison.Ordinal))
                                  ?? ReviewBasisOptions.FirstOrDefault();
            foreach (var row in StudentEntries)
            {
                // Students added to the classroom since the save keep their defaults of selected
                // with empty text; saved entries for students no longer in the roster are not
                // shown.
                var saved = _openedProject?.StudentEntries.FirstOrDefault(entry => string.Equals(entry.StudentId, row.StudentId, StringComparison.Ordinal));
                if (saved is not null)
                {
                    row.IsSelected = saved.IsSelected;
                    row.IndividualInstructions = saved.IndividualInstructions ?? string.Empty;
                    row.TeacherNotes = saved.TeacherNotes ?? string.Empty;
                }
            }
            LastSavedProject = _openedProject;
        }
        else if (_openedProject is not null)
        {
            ValidationMessage = "Saved report classroom is unavailable. The project remains preserved.";
        }
        RaisePropertyChanged(nameof(ReportTypeName));
        RaisePropertyChanged(nameof(ReportTypeDescription));
        Validate();
        // Cleared last, after all the setter-driven MarkDirty calls above, so a freshly opened
        // setup starts clean.
        IsDirty = false;
    }

    /// <summary>
    /// Selects the effective classroom of this project, or reloads its roster when it is unchanged.
    /// </summary>
    public void RefreshEffectiveClassroom(string? classroomId)
    {
        // An unknown or null id yields null, which clears the classroom.
        var effective = ClassroomOptions.FirstOrDefault(
            item => string.Equals(item.Id, classroomId, StringComparison.Ordinal));
        // When the id matches the current selection the setter would return early, so the roster
        // is reloaded directly to pick up student and evaluation changes.
        if (!string.Equals(SelectedClassroom?.Id, effective?.Id, StringComparison.Ordinal))
        {
            SelectedClassroom = effective;
        }
        else
        {
            LoadClassroomBoundData(effective?.Id);
        }
    }

    /// <summary>
    /// Each row change calls MarkDirty through the row subscription; Validate then re-checks the
    /// at-least-one-student rule.
    /// </summary>
    public void SelectAll() { foreach (var entry in StudentEntries) entry.IsSelected = true; Validate(); }
    public void SelectNone() { foreach (var entry in StudentEntries) entry.IsSelected = false; Validate(); }

    /// <summary>
    /// Saves only when every setup validation rule passes. Previously generated content is carried over.
    /// </summary>
    public bool TrySave(out string savedProjectId)
    {
        savedProjectId = string.Empty;
        // Validate also updates ValidationMessage, so the page shows why nothing was saved.
        if (Validate() is { Length: > 0 }) return false;

        var constraint = ParseLength();
        // A new project starts with an empty map, so every row falls back to the defaults below.
        var previousEntries = _openedProject?.StudentEntries.ToDictionary(item => item.StudentId, StringComparer.Ordinal)
                              ?? new Dictionary<string, ReportStudentEntry>(StringComparer.Ordinal);
        var project = new ReportProject
        {
            Id = _openedProject?.Id ?? Guid.NewGuid().ToString("N"),
            CreatedAt = _openedProject?.CreatedAt ?? default,
            ReportType = _descriptor!.Type,
            Title = Title.Trim(),
            ReportDate = ReportDate.Date,
            ClassroomId = SelectedClassroom!.Id,
            GlobalInstructions = EmptyToNull(GlobalInstructions),
            LengthConstraint = constraint,
            EvidenceSources = SelectedReviewBasis?.EvaluationId is { Length: > 0 } evaluationId
                ? new List<ReportEvidenceSourceReference>
                {
                    new()
                    {
                        SourceType = ReportEvidenceSourceType.Evaluation,
                        SourceId = evaluationId,
                        DisplayName = SelectedReviewBasis.DisplayName
                    }
                }
                : new List<ReportEvidenceSourceReference>(),
            StudentEntries = StudentEntries.Select(entry =>
            {
                // previous stays null for students not in the opened project, and the fallbacks
                // below give them NotGenerated status, empty lists and zero lengths.
                previousEntries.TryGetValue(entry.StudentId, out var previous);
                return new ReportStudentEntry
                {
                    StudentId = entry.StudentId,
                    IsSelected = entry.IsSelected,
                    IndividualInstructions = EmptyToNull(entry.IndividualInstructions),
                    TeacherNotes = EmptyToNull(entry.TeacherNotes),
                    // No UI edit path replaces the teacher's generated draft.
                    GeneratedContent = previous?.GeneratedContent,
                    TeacherEditedContent = previous?.TeacherEditedContent,
                    GenerationStatus = previous?.GenerationStatus ?? ReportGenerationStatus.NotGenerated,
                    ValidationWarnings = previous?.ValidationWarnings?.ToList() ?? new List<string>(),
                    EvidenceSnapshots = previous?.EvidenceSnapshots?.ToList() ?? new List<ReportEvidenceSnapshot>(),
                    ErrorCategory = previous?.ErrorCategory,
                    SafeErrorMessage = previous?.SafeErrorMessage,
                    LastGenerationAtUtc = previous?.LastGenerationAtUtc,
                    LengthExpansionAttempted = previous?.LengthExpansionAttempted ?? false,
                    LengthExpansionAccepted = previous?.LengthExpansionAccepted ?? false,
                    InitialMeasuredLength = previous?.InitialMeasuredLength ?? 0,
                    FinalMeasuredLength = previous?.FinalMeasuredLength ?? 0
                };
            }).ToList()
        };

        try
        {
            // On failure the opened project is left unchanged, so a later save retries with the
            // same carried-over data.
            _projects.Save(project);
        }
        catch (Exception)
        {
            ValidationMessage = "Report could not be saved. Your changes are still pending.";
            IsDirty = true;
            return false;
        }
        // The saved project becomes the base whose generated content the next save carries over.
        _openedProject = project;
        LastSavedProject = project;
        savedProjectId = project.Id;
        IsDirty = false;
        // Recorded in UTC, unlike the report date, which keeps only the calendar date.
        LastSavedAt = DateTimeOffset.UtcNow;
        ValidationMessage = "Report setup saved securely. Ready for AI generation.";
        return true;
    }

    private void LoadClassroomBoundData(string? classroomId)
    {
        // Current rows captured by student id before clearing, so edits survive a reload of the
        // same classroom or of another one with overlapping students.
        var selectedByStudent = StudentEntries.ToDictionary(row => row.StudentId, StringComparer.Ordinal);
        // The earlier review choice is restored below if the new option list still offers it.
        var previousReviewId = _selectedReviewBasis?.EvaluationId;
        // Detach handlers from the old rows before replacing them.
        foreach (var oldRow in StudentEntries)
        {
            // Unsubscribing stops edits on discarded rows from marking the setup dirty.
            oldRow.PropertyChanged -= StudentEntry_PropertyChanged;
        }
        StudentEntries.Clear();
        ReviewBasisOptions.Clear();
        // Cleared through the field, so emptying the options neither marks dirty nor requests
        // autosave.
        _selectedReviewBasis = null;
        RaisePropertyChanged(nameof(SelectedReviewBasis));

        // With no classroom both lists stay empty, and validation reports the missing classroom
        // and students.
        if (string.IsNullOrWhiteSpace(classroomId))
        {
            Validate();
            return;
        }

        // Rows are ordered by display name using the current culture and ignoring case, so "anna"
        // sorts before "Bert".
        foreach (var student in _students.GetByClassroomId(classroomId)
                     .OrderBy(student => student.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            var row = new ReportStudentEntryViewModel
            {
                StudentId = student.Id,
                StudentName = student.DisplayName,
                IsSelected = true
            };
            // A new student stays selected; a row kept from before overrides the default with its
            // selection and text.
            if (selectedByStudent.TryGetValue(student.Id, out var previous))
            {
                row.IsSelected = previous.IsSelected;
                row.IndividualInstructions = previous.IndividualInstructions;
                row.TeacherNotes = previous.TeacherNotes;
            }
            // Subscribed after the initial values are set, so building the row does not mark the
            // setup dirty.
            row.PropertyChanged += StudentEntry_PropertyChanged;
            StudentEntries.Add(row);
        }

        // "None" is always first, so each FirstOrDefault fallback chooses no review basis.
        ReviewBasisOptions.Add(new ReportReviewBasisOption { DisplayName = "None" });
        foreach (var evaluation in _evaluations.GetByClassroomId(classroomId).Where(IsEligibleReviewBasis))
        {
            ReviewBasisOptions.Add(new ReportReviewBasisOption
            {
                EvaluationId = evaluation.Id,
                DisplayName = $"{evaluation.Title} ({evaluation.EvaluationDate:yyyy-MM-dd})"
            });
        }
        var restored = ReviewBasisOptions.FirstOrDefault(option => string.Equals(option.EvaluationId, previousReviewId, StringComparison.Ordinal));
        // Restoring through the field avoids MarkDirty because the choice is unchanged; otherwise
        // the setter picks "None" and, since the field was nulled above, marks dirty.
        if (restored is not null) { _selectedReviewBasis = restored; RaisePropertyChanged(nameof(SelectedReviewBasis)); }
        else SelectedReviewBasis = ReviewBasisOptions.FirstOrDefault();
        Validate();
    }

    /// <summary>
    /// Any row property change, selection included, counts as an edit.
    /// </summary>
    private void StudentEntry_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => MarkDirty();
    private void MarkDirty()
    {
        IsDirty = true;
        AutosaveRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only evaluations whose status is exactly "ReadyForReview" or "ReviewedManually", compared
    /// case-sensitively, can serve as a review basis.
    /// </summary>
    private static bool IsEligibleReviewBasis(TeachingEvaluation evaluation) =>
        string.Equals(evaluation.Status, "ReadyForReview", StringComparison.Ordinal) ||
        string.Equals(evaluation.Status, "ReviewedManually", StringComparison.Ordinal);

    /// <summary>
    /// Collects every failing rule rather than stopping at the first, returning an empty string
    /// when valid and the joined text otherwise; an empty title with no selected students gives
    /// "Title is required. Select at least one student."
    /// </summary>
    private string Validate(bool updateMessage = true)
    {
        var failures = new List<string>();
        if (_descriptor is null || !_descriptor.IsLaunchable) failures.Add("Select a launchable report type.");
        if (string.IsNullOrWhiteSpace(Title)) failures.Add("Title is required.");
        // Only the default DateTimeOffset value counts as missing.
        if (ReportDate == default) failures.Add("Date is required.");
        if (SelectedClassroom is null) failures.Add("Classroom is required.");
        if (!StudentEntries.Any(entry => entry.IsSelected)) failures.Add("Select at least one student.");
        // An empty length is allowed and means no constraint; text that is present must parse.
        if (!string.IsNullOrWhiteSpace(LengthValue) && ParseLength() is null)
            failures.Add("Length must be a whole number from 1 to 10,000.");

        var message = failures.Count == 0 ? "Ready to save the report setup and generate with AI." : string.Join(" ", failures);
        if (updateMessage) ValidationMessage = message;
        // CanSave re-runs the rules silently, so bindings re-read it whenever the message is
        // refreshed.
        if (updateMessage) RaisePropertyChanged(nameof(CanSave));
        return failures.Count == 0 ? string.Empty : message;
    }

    private ReportLengthConstraint? ParseLength()
    {
        if (string.IsNullOrWhiteSpace(LengthValue)) return null;
        // Accepts 1 through 10000 inclusive: "10000" passes while "0", "10001", "abc" and "1.5"
        // fail, and text with a group separator fails because int.TryParse uses integer number
        // styles.
        if (!int.TryParse(LengthValue, out var value) || value <= 0 || value > 10000) return null;
        return new ReportLengthConstraint { Value = value, Unit = SelectedLengthUnit };
    }

    /// <summary>
    /// Whitespace-only text becomes null; other text is trimmed, so "  note " becomes "note".
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
