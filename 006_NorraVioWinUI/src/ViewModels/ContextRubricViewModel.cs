/*
 * Holds one rubric's fixed key and title, an expand state that notifies bindings through
 * SetProperty, and its items.
 */
using System.Collections.ObjectModel;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Presents one collapsible rubric inside a Context Manager component list.
/// </summary>
public sealed class ContextRubricViewModel : ViewModelBase
{
    private bool _isExpanded;

    public ContextRubricViewModel(
        string key,
        string title,
        bool isExpanded,
        IEnumerable<ContextItem> items)
    {
        Key = key;
        Title = title;
        _isExpanded = isExpanded;
        // The items are copied into a new collection once, so later changes to the passed sequence
        // do not appear here.
        Items = new ObservableCollection<ContextItem>(items);
    }

    public string Key { get; }

    public string Title { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public ObservableCollection<ContextItem> Items { get; }
}
