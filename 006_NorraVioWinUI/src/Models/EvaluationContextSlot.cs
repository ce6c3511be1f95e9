/*
 * Holds one context item assignment for an evaluation and turns its raw fields into display text.
 * Assign, MarkMissing and Clear write all four fields through the property setters, and each
 * setter raises its own change only when the value differs. They then always raise
 * SelectedDisplayText and DetailText, since those computed texts have no setters to notify for
 * them. HasItem is notified from the ContextItemId setter instead, so it changes only when the id
 * does.
 */
namespace NorraVio.WinUI.Models;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public sealed class EvaluationContextSlot : INotifyPropertyChanged
{
    private string? _contextItemId;
    private string? _displayValue;
    private string? _sourceKind;
    private string? _statusText;

    public string SlotKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string HelperText { get; set; } = string.Empty;

    public string? ContextItemId
    {
        get => _contextItemId;
        set
        {
            // HasItem is derived from ContextItemId, so it is notified here, but only after a real
            // change of the id.
            if (SetProperty(ref _contextItemId, value))
            {
                OnPropertyChanged(nameof(HasItem));
            }
        }
    }

    public string? DisplayValue
    {
        get => _displayValue;
        set => SetProperty(ref _displayValue, value);
    }

    public string? SourceKind
    {
        get => _sourceKind;
        set => SetProperty(ref _sourceKind, value);
    }

    public string? StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool HasItem => !string.IsNullOrWhiteSpace(ContextItemId);

    public string SelectedDisplayText => string.IsNullOrWhiteSpace(DisplayValue) ? "Not assigned" : DisplayValue;

    public string DetailText
    {
        get
        {
            if (!HasItem)
            {
                // With no item, only a slot whose DisplayName is exactly "Evaluation Standards"
                // shows an optional hint instead of "Not assigned".
                return DisplayName == "Evaluation Standards"
                    ? "Optional: add criteria or a rubric for qualitative feedback guidance."
                    : "Not assigned";
            }

            // Blank source or status fall back to defaults; for example, source "Upload" with an
            // empty status gives "Upload - This file is metadata-only. The file contents were not
            // read."
            var source = string.IsNullOrWhiteSpace(SourceKind) ? "No source" : SourceKind!;
            var status = string.IsNullOrWhiteSpace(StatusText)
                ? "This file is metadata-only. The file contents were not read."
                : StatusText!;
            return $"{source} - {status}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Assign(string? contextItemId, string displayValue, string sourceKind, string statusText)
    {
        ContextItemId = contextItemId;
        DisplayValue = displayValue;
        SourceKind = sourceKind;
        StatusText = statusText;
        OnPropertyChanged(nameof(SelectedDisplayText));
        OnPropertyChanged(nameof(DetailText));
    }

    /// <summary>
    /// Keeps the id so HasItem stays true, and DetailText becomes "Unavailable - Reference kept".
    /// </summary>
    public void MarkMissing(string contextItemId)
    {
        ContextItemId = contextItemId;
        DisplayValue = "Missing context item";
        SourceKind = "Unavailable";
        StatusText = "Reference kept";
        OnPropertyChanged(nameof(SelectedDisplayText));
        OnPropertyChanged(nameof(DetailText));
    }

    public void Clear()
    {
        ContextItemId = null;
        DisplayValue = null;
        SourceKind = null;
        StatusText = null;
        OnPropertyChanged(nameof(SelectedDisplayText));
        OnPropertyChanged(nameof(DetailText));
    }

    /// <summary>
    /// Returns false without raising anything when the values are equal under the default comparer,
    /// which compares strings ordinally; the ContextItemId setter uses the result to decide whether
    /// to notify HasItem.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
