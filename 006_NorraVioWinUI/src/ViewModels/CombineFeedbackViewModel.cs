/*
 * A view model for a report that combines several teachers' feedback per student. The user picks a
 * classroom, then adds feedback sources, either blank manual ones or parsed files, and each entry
 * is matched to one of the classroom's students. `Initialize` loads the classroom list and an
 * optional saved project, and `LoadClassroom` rebuilds the student lists and either restores saved
 * sources or rematches existing ones. Source changes flow through `RefreshDerivedState`, which
 * recomputes per-student bundle counts, selection, summaries and validation. `Changed` marks the
 * model dirty and requests autosave, and `TrySave` writes a `ReportProject` that keeps generation
 * results from the previously opened project.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Reports;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Holds the editable setup fields, the feedback sources and one selectable row per classroom
/// student, and turns them into a saved combined-feedback project.
/// </summary>
public sealed class CombineFeedbackViewModel : ViewModelBase
{
    private readonly IReportTypeRegistry _registry;
    private readonly ClassroomRepository _classrooms;
    private readonly StudentProfileRepository _students;
    private readonly ReportProjectRepository _projects;
    private readonly IFeedbackImportService _import;
    private readonly IFeedbackStudentMatcher _matcher;
    private readonly IFeedbackBundleService _bundles;
    /// <summary>
    /// The project loaded in `Initialize` or last saved, and null for a new one. It drives restore,
    /// carry-forward of generated content in `TrySave`, and whether students are auto-selected.
    /// </summary>
    private ReportProject? _openedProject;
    private ClassroomSelectionItem? _selectedClassroom;
    private ReportLengthUnit _selectedLengthUnit;
    private bool _isDirty;
    private DateTimeOffset? _lastSavedAt;
    private string _title = "Combined Feedback";
    private string _globalInstructions = string.Empty;
    private string _lengthValue = string.Empty;
    private DateTimeOffset _reportDate = DateTimeOffset.Now.Date;
    private string _manualSourceName = string.Empty;
    private string _manualTeacherLabel = string.Empty;
    private string _validationMessage = "Choose a classroom, then add teacher feedback.";
    /// <summary>
    /// Students of the selected classroom, sorted by display name ignoring case, and empty when no
    /// classroom is chosen. These are the candidates passed to the matcher.
    /// </summary>
    private List<StudentProfile> _classroomStudents = new();
    public ObservableCollection<ClassroomSelectionItem> ClassroomOptions { get; } = new();
    public ObservableCollection<FeedbackSourceViewModel> Sources { get; } = new();
    /// <summary>
    /// Receives entries only from non-manual sources, because manual entries are pre-matched and
    /// need no review.
    /// </summary>
    public ObservableCollection<ImportedFeedbackEntryViewModel> MatchEntries { get; } = new();
    public ObservableCollection<CombineFeedbackStudentViewModel> StudentEntries { get; } = new();
    /// <summary>
    /// The first item is an "Unmatched" placeholder with no Id, followed by one choice per student.
    /// The same collection is shared with every source view model.
    /// </summary>
    public ObservableCollection<FeedbackStudentChoice> StudentChoices { get; } = new();
    public CombineFeedbackViewModel(IReportTypeRegistry registry, ClassroomRepository classrooms, StudentProfileRepository students, ReportProjectRepository projects, IFeedbackImportService import, IFeedbackStudentMatcher matcher, IFeedbackBundleService bundles) { _registry = registry; _classrooms = classrooms; _students = students; _projects = projects; _import = import; _matcher = matcher; _bundles = bundles; }
    public Array LengthUnits => Enum.GetValues(typeof(ReportLengthUnit));
    /// <summary>
    /// Setup setters call `Changed` only when `SetProperty` reports an actual change, so
    /// re-assigning the same value does not trigger autosave.
    /// </summary>
    public string Title { get => _title; set { if (SetProperty(ref _title, value)) Changed(); } }
    public string GlobalInstructions { get => _globalInstructions; set { if (SetProperty(ref _globalInstructions, value)) Changed(); } }
    /// <summary>
    /// Length also re-validates at once, since the text may now fail to parse.
    /// </summary>
    public string LengthValue { get => _lengthValue; set { if (SetProperty(ref _lengthValue, value)) { Changed(); Validate(); } } }
    public ReportLengthUnit SelectedLengthUnit { get => _selectedLengthUnit; set { if (SetProperty(ref _selectedLengthUnit, value)) Changed(); } }
    public DateTimeOffset ReportDate { get => _reportDate; set { if (SetProperty(ref _reportDate, value)) Changed(); } }
    /// <summary>
    /// The manual name and label are draft inputs for the next manual source and are not saved, so
    /// they do not mark the model dirty.
    /// </summary>
    public string ManualSourceName { get => _manualSourceName; set => SetProperty(ref _manualSourceName, value); }
    public string ManualTeacherLabel { get => _manualTeacherLabel; set => SetProperty(ref _manualTeacherLabel, value); }
    /// <summary>
    /// A real switch reloads the students and rematches the sources. The notice appears only when a
    /// previous classroom existed, its id differs and sources are present, so the first selection
    /// stays silent.
    /// </summary>
    public ClassroomSelectionItem? SelectedClassroom { get => _selectedClassroom; set { var old = _selectedClassroom?.Id; if (SetProperty(ref _selectedClassroom, value)) { LoadClassroom(value?.Id); if (!string.IsNullOrWhiteSpace(old) && !string.Equals(old, value?.Id, StringComparison.Ordinal) && Sources.Count > 0) ValidationMessage = "Changing the classroom invalidated existing student matches. Feedback source data was retained and matching was rerun."; Changed(); } } }
    public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }
    /// <summary>
    /// Counts only included entries, and review is counted by status on its own. For example, 10
    /// included entries with 6 holding a student id and 2 marked possible give "10 … 6 matched · 2
    /// need review · 4 unmatched".
    /// </summary>
    public string MatchSummary { get { var entries = Sources.SelectMany(s => s.Model.Entries).Where(e => e.IsIncluded).ToList(); var matched = entries.Count(e => !string.IsNullOrWhiteSpace(e.MatchedStudentId)); var review = entries.Count(e => e.MatchStatus is FeedbackMatchStatus.PossibleMatch or FeedbackMatchStatus.MultiplePossible); return $"{entries.Count} feedback entries · {matched} matched · {review} need review · {entries.Count-matched} unmatched"; } }
    public string ProjectWarnings => string.Join(" ", BuildWarnings());
    public bool HasSources => Sources.Count > 0;
    /// <summary>
    /// True when any included entry has no matched student id; such entries are left out of
    /// generation.
    /// </summary>
    public bool HasUnresolved => Sources.SelectMany(s => s.Model.Entries).Any(e => e.IsIncluded && string.IsNullOrWhiteSpace(e.MatchedStudentId));
    public ReportProject? LastSavedProject { get; private set; }
    /// <summary>
    /// Raised on every call to `Changed`, after the dirty flag is set.
    /// </summary>
    public event EventHandler? AutosaveRequested;
    public bool IsDirty { get => _isDirty; private set => SetProperty(ref _isDirty, value); }
    public DateTimeOffset? LastSavedAt { get => _lastSavedAt; private set => SetProperty(ref _lastSavedAt, value); }
    public void Initialize(NewReportNavigationParameter parameter)
    {
        // A blank project id starts a new report; otherwise the saved project is looked up.
        _openedProject = string.IsNullOrWhiteSpace(parameter.ReportProjectId) ? null : _projects.GetById(parameter.ReportProjectId!);
        var desc = _registry.GetRequired(_openedProject?.ReportType ?? ReportType.CombineFeedback);
        // Opening a project whose type is not Combine Feedback, or when the type is disabled,
        // fails here before any state is touched.
        if (desc.Type != ReportType.CombineFeedback || !desc.IsLaunchable) throw new InvalidOperationException("Combine Feedback is not launchable.");
        ClassroomOptions.Clear(); foreach (var c in _classrooms.GetAll(false)) ClassroomOptions.Add(new() { Id = c.Id, DisplayName = c.Name });
        // Backing fields are written directly so that loading does not run the setters' `Changed`
        // logic. `RaiseAllSetup` then notifies the bindings.
        _title = _openedProject?.Title ?? desc.DefaultTitle; _reportDate = _openedProject == null ? DateTimeOffset.Now.Date : new DateTimeOffset(_openedProject.ReportDate);
        _globalInstructions = _openedProject?.GlobalInstructions ?? string.Empty; _lengthValue = _openedProject?.LengthConstraint?.Value?.ToString() ?? string.Empty; _selectedLengthUnit = _openedProject?.LengthConstraint?.Unit ?? default;
        // The saved project's classroom wins over the navigation parameter. Assigning the field
        // avoids the setter's rematch and its notice.
        RaiseAllSetup(); var classroom = ClassroomOptions.FirstOrDefault(i => string.Equals(i.Id, _openedProject?.ClassroomId ?? parameter.ClassroomId, StringComparison.Ordinal)); _selectedClassroom = classroom; RaisePropertyChanged(nameof(SelectedClassroom));
        // `IsDirty` is reset last to clear any dirty flag raised while the rows were built and
        // refreshed during loading.
        LoadClassroom(classroom?.Id, true); LastSavedProject = _openedProject; Validate(); IsDirty = false;
    }
    public void AddManualSource()
    {
        // A classroom is required because a manual source is pre-filled with one entry per
        // student.
        if (SelectedClassroom == null) { ValidationMessage = "Choose a classroom before adding manual feedback."; return; }
        var name = string.IsNullOrWhiteSpace(ManualSourceName) ? $"Feedback source {Sources.Count + 1}" : ManualSourceName.Trim();
        // A blank teacher label is stored as null; the name doubles as the subject.
        var source = new FeedbackSource { Id = Guid.NewGuid().ToString("N"), DisplayName = name, Subject = name, TeacherLabel = string.IsNullOrWhiteSpace(ManualTeacherLabel) ? null : ManualTeacherLabel.Trim(), SourceKind = FeedbackSourceKind.Manual, ImportedAt = DateTime.UtcNow };
        // Each classroom student gets an empty entry already matched as Exact with confidence 1,
        // so manual sources skip the matcher and the teacher only fills in the text.
        foreach (var student in _classroomStudents.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase))
            source.Entries.Add(new() { Id = Guid.NewGuid().ToString("N"), SourceId = source.Id, ImportedStudentName = student.DisplayName, FeedbackText = string.Empty, MatchedStudentId = student.Id, MatchStatus = FeedbackMatchStatus.Exact, MatchConfidence = 1, IsIncluded = true });
        // Clears the draft inputs so the next manual source starts blank or takes the next
        // numbered default name.
        AddSource(source); ManualSourceName = string.Empty; ManualTeacherLabel = string.Empty; RefreshDerivedState(); Changed();
    }
    /// <summary>
    /// Only parses the file. No state changes until the result is passed to `AddImportResult`.
    /// </summary>
    public FeedbackImportResult ReadImport(string path, IReadOnlyDictionary<string, FeedbackColumnMapping>? mappings = null) => _import.Import(path, mappings);
    public void AddImportResult(FeedbackImportResult result)
    {
        // Hashes are collected before anything is added, so sources within the same result are not
        // compared with each other.
        var existingHashes = Sources.Select(s => s.Model.SourceHash).Where(h => !string.IsNullOrWhiteSpace(h)).ToHashSet(StringComparer.Ordinal);
        var duplicate = result.Sources.Any(source => !string.IsNullOrWhiteSpace(source.SourceHash) && existingHashes.Contains(source.SourceHash!));
        foreach (var source in result.Sources)
        {
            // Each imported entry is matched against the current classroom students before its
            // view model is created.
            foreach (var entry in source.Entries) _matcher.ApplyMatch(entry, _classroomStudents);
            AddSource(source);
        }
        if (duplicate) ValidationMessage = "This feedback file appears to have already been imported. It was added again; review duplicate sources before generation.";
        // Import warnings are assigned after the duplicate notice, so they replace it when both
        // apply.
        if (result.Warnings.Count > 0) ValidationMessage = string.Join(" ", result.Warnings);
        RefreshDerivedState(); Changed();
    }
    public void RemoveSource(FeedbackSourceViewModel source) { Sources.Remove(source); RefreshDerivedState(); Changed(); }
    public void RerunMatching()
    {
        // Rematches every entry, passing `true` where the other matching calls omit it. The view
        // models are then rebuilt so the rows show the updated model values.
        foreach (var entry in Sources.SelectMany(s => s.Model.Entries)) _matcher.ApplyMatch(entry, _classroomStudents, true);
        RebuildSourceViewModels(); RefreshDerivedState(); Changed();
    }
    /// <summary>
    /// Students with at least one item become selected and all others are deselected.
    /// </summary>
    public void SelectAllWithFeedback() { foreach (var s in StudentEntries) s.IsSelected = s.ItemCount > 0; Changed(); }
    public void SelectNone() { foreach (var s in StudentEntries) s.IsSelected = false; Changed(); }
    public bool TrySave(out string projectId)
    {
        projectId = string.Empty;
        // If validation fails, `projectId` stays empty and nothing is written.
        if (!Validate()) return false;
        // Earlier student entries are keyed by student id so that generated and edited content
        // survives a resave.
        var previous = _openedProject?.StudentEntries.ToDictionary(e => e.StudentId, StringComparer.Ordinal)
            ?? new Dictionary<string, ReportStudentEntry>(StringComparer.Ordinal);
        var project = new ReportProject
        {
            Id = _openedProject?.Id ?? Guid.NewGuid().ToString("N"),
            CreatedAt = _openedProject?.CreatedAt ?? default,
            ReportType = ReportType.CombineFeedback,
            Title = Title.Trim(),
            ReportDate = ReportDate.Date,
            ClassroomId = SelectedClassroom!.Id,
            GlobalInstructions = Empty(GlobalInstructions),
            LengthConstraint = ParseLength(),
            CombineFeedbackData = new()
            {
                Sources = Sources.Select(s => s.Model).ToList(),
                Warnings = BuildWarnings()
            },
            StudentEntries = StudentEntries.Select(student =>
            {
                // Students no longer in the classroom have no row here and are dropped. Teacher
                // notes are always cleared, and the copied lists become new lists rather than the
                // old project's.
                previous.TryGetValue(student.StudentId, out var old);
                return new ReportStudentEntry
                {
                    StudentId = student.StudentId,
                    IsSelected = student.IsSelected,
                    IndividualInstructions = Empty(student.IndividualInstructions),
                    TeacherNotes = null,
                    GeneratedContent = old?.GeneratedContent,
                    TeacherEditedContent = old?.TeacherEditedContent,
                    GenerationStatus = old?.GenerationStatus ?? ReportGenerationStatus.NotGenerated,
                    ValidationWarnings = old?.ValidationWarnings?.ToList() ?? new(),
                    EvidenceSnapshots = old?.EvidenceSnapshots?.ToList() ?? new(),
                    ErrorCategory = old?.ErrorCategory,
                    SafeErrorMessage = old?.SafeErrorMessage,
                    LastGenerationAtUtc = old?.LastGenerationAtUtc,
                    LengthExpansionAttempted = old?.LengthExpansionAttempted ?? false,
                    LengthExpansionAccepted = old?.LengthExpansionAccepted ?? false,
                    InitialMeasuredLength = old?.InitialMeasuredLength ?? 0,
                    FinalMeasuredLength = old?.FinalMeasuredLength ?? 0
                };
            }).ToList()
        };
        // Any exception from the repository becomes a message. `IsDirty` and `_openedProject` are
        // left as they were.
        try { _projects.Save(project); } catch { ValidationMessage = "Combine Feedback could not be saved. Your changes are still pending."; return false; }
        // The saved project becomes `_openedProject`, so later saves carry forward its entries and
        // `RefreshDerivedState` stops auto-selecting students.
        _openedProject = project; LastSavedProject = project; projectId = project.Id; IsDirty = false; LastSavedAt = DateTimeOffset.UtcNow; ValidationMessage = HasUnresolved ? "Saved securely. Some imported feedback is not assigned and will not be used." : "Combine Feedback saved securely."; return true;
    }
    public bool CanGenerate()
    {
        // `Validate(true)` additionally requires at least one included, matched entry with
        // non-blank text.
        if (!Validate(true)) return false;
        // Beyond that, some selected student must actually have bundled items.
        if (!StudentEntries.Any(student => student.IsSelected && student.ItemCount > 0)) { ValidationMessage = "Select at least one student with feedback before generation."; return false; }
        return true;
    }
    private void LoadClassroom(string? classroomId, bool restoreProject = false)
    {
        // A blank id yields no students, leaving only the placeholder choice and no rows.
        _classroomStudents = string.IsNullOrWhiteSpace(classroomId) ? new() : _students.GetByClassroomId(classroomId).OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        StudentChoices.Clear(); StudentChoices.Add(new() { DisplayName = "— Unmatched —" });
        foreach (var s in _classroomStudents) StudentChoices.Add(new() { Id = s.Id, DisplayName = s.DisplayName });
        // Rows are rebuilt from scratch. Saved selection and instructions are restored only in
        // restore mode; otherwise rows start unselected.
        StudentEntries.Clear();
        foreach (var student in _classroomStudents)
        {
            var row = restoreProject ? _openedProject?.StudentEntries.FirstOrDefault(e => e.StudentId == student.Id) : null;
            var item = new CombineFeedbackStudentViewModel { StudentId = student.Id, StudentName = student.DisplayName, IsSelected = row?.IsSelected ?? false, IndividualInstructions = row?.IndividualInstructions ?? string.Empty }; item.PropertyChanged += RowChanged; StudentEntries.Add(item);
        }
        // Restore mode reloads the saved sources as stored, without rematching. Otherwise existing
        // entries lose their match and manual flag and are matched against the new students.
        if (restoreProject) { Sources.Clear(); foreach (var s in _openedProject?.CombineFeedbackData?.Sources ?? new()) AddSource(s); }
        else if (Sources.Count > 0) { foreach (var entry in Sources.SelectMany(s => s.Model.Entries)) { entry.MatchedStudentId = null; entry.IsManualMatch = false; _matcher.ApplyMatch(entry, _classroomStudents); } RebuildSourceViewModels(); }
        // Also rebuilds `MatchEntries`, which `Sources.Clear` in restore mode leaves untouched.
        RefreshDerivedState();
    }
    /// <summary>
    /// Each source view model shares `StudentChoices` and reports edits through `SourceChanged`.
    /// </summary>
    private void AddSource(FeedbackSource source) { var vm = new FeedbackSourceViewModel(source, StudentChoices, SourceChanged); Sources.Add(vm); if (source.SourceKind != FeedbackSourceKind.Manual) foreach (var entry in vm.Entries) MatchEntries.Add(entry); }
    /// <summary>
    /// Creates fresh view models over the same source models so the rows re-read changed match
    /// data.
    /// </summary>
    private void RebuildSourceViewModels() { var sources = Sources.Select(s => s.Model).ToList(); Sources.Clear(); MatchEntries.Clear(); foreach (var s in sources) AddSource(s); }
    private void RefreshDerivedState()
    {
        // `MatchEntries` is rebuilt after each source refreshes, so review rows always mirror the
        // current sources.
        MatchEntries.Clear(); foreach (var source in Sources) { source.Refresh(); if (source.Model.SourceKind != FeedbackSourceKind.Manual) foreach (var entry in source.Entries) MatchEntries.Add(entry); }
        // A throwaway project holding only the current unsaved sources lets the bundle service
        // count items without saving.
        var project = new ReportProject { CombineFeedbackData = new() { Sources = Sources.Select(s => s.Model).ToList() } };
        foreach (var student in StudentEntries)
        {
            var bundle = _bundles.Build(project, student.StudentId);
            var hadItems = student.ItemCount > 0;
            student.SourceCount = bundle.SourceCount;
            student.ItemCount = bundle.ItemCount;
            // A new project selects a student when they first gain feedback. An opened project keeps the
            // saved selection and only deselects students whose item count dropped to zero.
            if (student.ItemCount == 0) student.IsSelected = false; else if (_openedProject == null && !hadItems) student.IsSelected = true;
            student.RefreshCoverage();
        }
        RaisePropertyChanged(nameof(MatchSummary)); RaisePropertyChanged(nameof(ProjectWarnings)); RaisePropertyChanged(nameof(HasSources)); RaisePropertyChanged(nameof(HasUnresolved));
        // Runs without the feedback requirement, so a successful check leaves the current message
        // in place.
        Validate();
    }
    /// <summary>
    /// Called by a source view model when its entries change.
    /// </summary>
    private void SourceChanged() { RefreshDerivedState(); Changed(); }
    private void RowChanged(object? sender, PropertyChangedEventArgs e) => Changed();
    private void Changed() { IsDirty = true; AutosaveRequested?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// On success without `requireFeedback`, the message is left unchanged, so import and save
    /// notices stay visible.
    /// </summary>
    private bool Validate(bool requireFeedback = false)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Title)) errors.Add("Title is required.");
        if (ReportDate == default) errors.Add("Date is required.");
        if (SelectedClassroom == null) errors.Add("Classroom is required.");
        // For example, "250" passes, while "0", "10001" or "abc" fail. A blank value is allowed
        // and means no limit.
        if (!string.IsNullOrWhiteSpace(LengthValue) && ParseLength() == null) errors.Add("Length must be a whole number from 1 to 10,000.");
        if (requireFeedback && !Sources.SelectMany(s => s.Model.Entries).Any(e => e.IsIncluded && !string.IsNullOrWhiteSpace(e.MatchedStudentId) && !string.IsNullOrWhiteSpace(e.FeedbackText))) errors.Add("Add at least one matched feedback item.");
        if (errors.Count > 0) ValidationMessage = string.Join(" ", errors); else if (requireFeedback) ValidationMessage = HasUnresolved ? "Ready to generate. Unresolved entries will not be used." : "Ready to generate integrated verbal assessments.";
        return errors.Count == 0;
    }
    private List<string> BuildWarnings()
    {
        var warnings = new List<string>();
        if (HasUnresolved) warnings.Add("Some feedback entries are unresolved and will not be used.");
        // Sources are grouped by hash and display name joined by a separator character. Two copies
        // are flagged only when both match, so the same file under a different name is not
        // flagged.
        if (Sources.Where(s => !string.IsNullOrWhiteSpace(s.Model.SourceHash)).GroupBy(s => s.Model.SourceHash + "\u001F" + s.Model.DisplayName, StringComparer.Ordinal).Any(g => g.Count() > 1)) warnings.Add("A duplicate feedback file was imported.");
        // Adds one warning per student with items drawn from exactly one source, naming the
        // student by id.
        foreach (var student in StudentEntries.Where(s => s.ItemCount > 0 && s.SourceCount == 1)) warnings.Add($"Only one feedback source is available for student {student.StudentId}.");
        // Removes repeated texts before the list is joined or saved.
        return warnings.Distinct(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Whole numbers from 1 to 10,000 give a constraint with the selected unit. For example, "1500"
    /// gives Value 1500, while anything else gives null.
    /// </summary>
    private ReportLengthConstraint? ParseLength() => string.IsNullOrWhiteSpace(LengthValue) ? null : int.TryParse(LengthValue, out var v) && v is > 0 and <= 10000 ? new() { Value = v, Unit = SelectedLengthUnit } : null;
    /// <summary>
    /// Trims text and turns blank input into null, so saved projects store null instead of
    /// whitespace.
    /// </summary>
    private static string? Empty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Notifies the properties whose backing fields `Initialize` wrote directly.
    /// </summary>
    private void RaiseAllSetup() { RaisePropertyChanged(nameof(Title)); RaisePropertyChanged(nameof(ReportDate)); RaisePropertyChanged(nameof(GlobalInstructions)); RaisePropertyChanged(nameof(LengthValue)); RaisePropertyChanged(nameof(SelectedLengthUnit)); }
}
