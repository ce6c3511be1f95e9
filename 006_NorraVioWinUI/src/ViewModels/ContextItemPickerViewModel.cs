/*
 * Shows context items in a picker window so the user can choose one for a named slot. Each item is
 * wrapped in a display adapter that supplies fallback labels. Initialize must run first: it
 * removes duplicate items, sorts them once into a master list and then fills the bound Items
 * collection. Each change to the search text rebuilds Items from that master list and drops a
 * selection that is no longer visible. CanChoose depends on SelectedItem, so it is raised whenever
 * the selection changes.
 */
using System.Collections.ObjectModel;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed class ContextItemPickerItem
{
    public ContextItemPickerItem(ContextItem item)
    {
        Item = item;
    }

    public ContextItem Item { get; }

    public string Id => Item.Id;

    /// <summary>
    /// Blank or whitespace names fall back to a placeholder, so both the list and the search text
    /// match always see a non-empty name.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Item.DisplayName)
        ? "Untitled context item"
        : Item.DisplayName;

    /// <summary>
    /// Kinds that are not mapped fall back to the enum member name rather than an empty label.
    /// </summary>
    public string SourceKind => Item.SourceKind switch
    {
        ContextSourceKind.ExternalDocument => "File",
        ContextSourceKind.TeacherMaterial => "Material",
        ContextSourceKind.Note => "NorraVio Note",
        ContextSourceKind.StudentWork => "Student Work",
        ContextSourceKind.Worksheet => "Worksheet",
        ContextSourceKind.Lesson => "Lesson",
        _ => Item.SourceKind.ToString()
    };

    public string AreaText => Item.ScopeKind switch
    {
        ContextScopeKind.Workspace => "Workspace",
        ContextScopeKind.Evaluation => "Evaluation",
        ContextScopeKind.Classroom => "Classroom",
        ContextScopeKind.Sequence => "Sequence",
        ContextScopeKind.Lesson => "Lesson",
        ContextScopeKind.Material => "Material",
        ContextScopeKind.Worksheet => "Worksheet",
        _ => "Context"
    };

    public string StatusText => Item.MainStatusText;

    /// <summary>
    /// Combines the three labels for the second line of a row, for example "File | Workspace | "
    /// followed by the status text.
    /// </summary>
    public string DetailText => $"{SourceKind} | {AreaText} | {StatusText}";
}

public sealed class ContextItemPickerViewModel : ViewModelBase
{
    /// <summary>
    /// The unfiltered master list, which only Initialize replaces; Items holds the filtered subset
    /// the view binds to.
    /// </summary>
    private readonly List<ContextItemPickerItem> _allItems = [];
    private ContextItemPickerItem? _selectedItem;
    private string _searchText = string.Empty;
    private string _statusText = "Select a context item.";

    public string WindowTitle { get; private set; } = "Use from Context";
    public string SlotDisplayName { get; private set; } = string.Empty;
    public ObservableCollection<ContextItemPickerItem> Items { get; } = [];

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty returns true only when the value actually changes, so setting the same
            // text again skips the rebuild.
            if (SetProperty(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public ContextItemPickerItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (SetProperty(ref _selectedItem, value))
            {
                // CanChoose has no setter of its own, so the view only learns of its new value
                // through this explicit notification.
                RaisePropertyChanged(nameof(CanChoose));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool CanChoose => SelectedItem is not null;

    public void Initialize(string slotDisplayName, IEnumerable<ContextItem> items)
    {
        SlotDisplayName = slotDisplayName;
        WindowTitle = "Use from Context - " + slotDisplayName;
        RaisePropertyChanged(nameof(SlotDisplayName));
        RaisePropertyChanged(nameof(WindowTitle));

        _allItems.Clear();
        // Deduplicates by Id without regard to case, so "A1" and "a1" become one entry. Because
        // true sorts before false in descending order, each group keeps its Workspace-scoped copy
        // if it has one. Otherwise the group keeps its first item in input order, since the LINQ
        // ordering is stable. The result lists Workspace items first, then Evaluation items, then
        // the rest, with the newest UpdatedAt first in each band.
        _allItems.AddRange(items
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.ScopeKind == ContextScopeKind.Workspace).First())
            .OrderByDescending(item => item.ScopeKind == ContextScopeKind.Workspace)
            .ThenByDescending(item => item.ScopeKind == ContextScopeKind.Evaluation)
            .ThenByDescending(item => item.UpdatedAt)
            .Select(item => new ContextItemPickerItem(item)));
        ApplyFilter();
        // Replaces the "no matching" message that ApplyFilter just set with wording for an empty
        // source.
        StatusText = Items.Count == 0
            ? "No context items available yet."
            : $"Showing {Items.Count} context item(s).";
    }

    private void ApplyFilter()
    {
        // A query that is empty after trimming shows every item.
        var query = SearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _allItems
            : _allItems.Where(item =>
                item.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.SourceKind.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.AreaText.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                item.StatusText.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();

        Items.Clear();
        foreach (var item in filtered)
        {
            Items.Add(item);
        }

        // Compares by Id rather than by reference; the selection is cleared only when no visible
        // row shares its Id. That assignment goes through the setter, so CanChoose is raised as
        // well.
        if (SelectedItem is not null && Items.All(item => item.Id != SelectedItem.Id))
        {
            SelectedItem = null;
        }

        StatusText = Items.Count == 0
            ? "No matching context items."
            : $"Showing {Items.Count} context item(s).";
    }
}
