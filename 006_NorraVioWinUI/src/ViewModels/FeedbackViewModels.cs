/*
 * Wraps imported feedback records in bindable view models that write edits straight into the model
 * objects. A FeedbackSourceViewModel creates one entry view model per model entry, giving each the
 * same student choice list and change callback, and the entry and source setters invoke that
 * callback after raising their notification. The Refresh methods re-raise computed properties
 * after the models were changed elsewhere. A separate per-student row holds the selection,
 * individual instructions and coverage counts used when combining feedback.
 */
using System.Collections.ObjectModel;
using NorraVio.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed class FeedbackStudentChoice
{
    public string? Id { get; init; }
    public string DisplayName { get; init; } = string.Empty;
}

public sealed class ImportedFeedbackEntryViewModel : ViewModelBase
{
    private readonly ImportedFeedbackEntry _model;
    private readonly Action _changed;
    private FeedbackStudentChoice _selectedStudent;

    public ImportedFeedbackEntryViewModel(ImportedFeedbackEntry model, string sourceName, IReadOnlyList<FeedbackStudentChoice> choices, Action changed)
    {
        _model = model;
        SourceName = sourceName;
        StudentOptions = choices;
        _changed = changed;
        // Starts on the choice whose Id equals the model's matched id under ordinal,
        // case-sensitive comparison.
        _selectedStudent = choices.FirstOrDefault(item => string.Equals(item.Id, model.MatchedStudentId, StringComparison.Ordinal))!;
    }
    public ImportedFeedbackEntry Model => _model;
    public string ImportedName => _model.ImportedStudentName;
    public string FeedbackText
    {
        get => _model.FeedbackText;
        set
        {
            if (_model.FeedbackText == value) return;
            _model.FeedbackText = value;
            RaisePropertyChanged();
            _changed();
        }
    }
    public string SourceName { get; }
    public string Status => _model.MatchStatus.ToString();
    public bool IsIncluded { get => _model.IsIncluded; set { if (_model.IsIncluded == value) return; _model.IsIncluded = value; RaisePropertyChanged(); _changed(); } }
    /// <summary>
    /// Stored as the inverse of IsIncluded, so the setter raises IsIncluded too and both bound
    /// controls stay in sync; setting IsIgnored to true stores IsIncluded as false.
    /// </summary>
    public bool IsIgnored { get => !_model.IsIncluded; set { if (_model.IsIncluded == !value) return; _model.IsIncluded = !value; RaisePropertyChanged(); RaisePropertyChanged(nameof(IsIncluded)); _changed(); } }
    public IReadOnlyList<FeedbackStudentChoice> StudentOptions { get; }
    public void Refresh() { RaisePropertyChanged(nameof(Status)); RaisePropertyChanged(nameof(IsIncluded)); RaisePropertyChanged(nameof(IsIgnored)); RaisePropertyChanged(nameof(FeedbackText)); }
    public FeedbackStudentChoice SelectedStudent
    {
        get => _selectedStudent;
        set
        {
            // A choice with a non-blank Id becomes a manual match with confidence 1; a null choice
            // or one with a blank Id sets UnmatchedReview with confidence 0.
            if (!SetProperty(ref _selectedStudent, value)) return;
            _model.MatchedStudentId = value?.Id;
            _model.IsManualMatch = !string.IsNullOrWhiteSpace(value?.Id);
            _model.MatchStatus = _model.IsManualMatch ? FeedbackMatchStatus.Manual : FeedbackMatchStatus.UnmatchedReview;
            _model.MatchConfidence = _model.IsManualMatch ? 1 : 0;
            RaisePropertyChanged(nameof(Status));
            _changed();
        }
    }
}

public sealed class FeedbackSourceViewModel : ViewModelBase
{
    private readonly FeedbackSource _model;
    private readonly Action _changed;
    public ObservableCollection<ImportedFeedbackEntryViewModel> Entries { get; } = [];

    public FeedbackSourceViewModel(FeedbackSource model, IReadOnlyList<FeedbackStudentChoice> choices, Action changed)
    {
        _model = model;
        _changed = changed;
        foreach (var entry in model.Entries) Entries.Add(new(entry, model.DisplayName, choices, changed));
    }
    public FeedbackSource Model => _model;
    public string DisplayName { get => _model.DisplayName; set { if (_model.DisplayName == value) return; _model.DisplayName = value; RaisePropertyChanged(); _changed(); } }
    /// <summary>
    /// Blank input is stored as null and other input trimmed; the equality check uses the raw
    /// input, so " Math " is stored as "Math" and reported as a change.
    /// </summary>
    public string Subject { get => _model.Subject ?? string.Empty; set { if (_model.Subject == value) return; _model.Subject = Empty(value); RaisePropertyChanged(); _changed(); } }
    public string TeacherLabel { get => _model.TeacherLabel ?? string.Empty; set { if (_model.TeacherLabel == value) return; _model.TeacherLabel = Empty(value); RaisePropertyChanged(); _changed(); } }
    public string Kind => _model.SourceKind.ToString();
    public string Origin => _model.OriginalFileName ?? "Manual entry";
    /// <summary>
    /// Counts only included entries: four included entries with three matched, plus one excluded
    /// entry, show "3/4 matched".
    /// </summary>
    public string MatchSummary => $"{_model.Entries.Count(entry => entry.IsIncluded && !string.IsNullOrWhiteSpace(entry.MatchedStudentId))}/{_model.Entries.Count(entry => entry.IsIncluded)} matched";
    public bool IsManual => _model.SourceKind == FeedbackSourceKind.Manual;
    /// <summary>
    /// Refreshes every entry too, for when entry models were changed by code other than these
    /// setters.
    /// </summary>
    public void Refresh() { RaisePropertyChanged(nameof(MatchSummary)); foreach (var entry in Entries) entry.Refresh(); }
    private static string? Empty(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed class CombineFeedbackStudentViewModel : ViewModelBase
{
    private bool _isSelected;

    public required string StudentId { get; init; }
    public required string StudentName { get; init; }
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public string IndividualInstructions { get => _individualInstructions; set => SetProperty(ref _individualInstructions, value); }
    /// <summary>
    /// These auto-properties raise no notification, so RefreshCoverage must be called after setting
    /// SourceCount or ItemCount for Coverage to update.
    /// </summary>
    public int SourceCount { get; set; }
    public int ItemCount { get; set; }
    public string Coverage => $"{SourceCount} sources · {ItemCount} items";
    public void RefreshCoverage() => RaisePropertyChanged(nameof(Coverage));
    private string _individualInstructions = string.Empty;
}
