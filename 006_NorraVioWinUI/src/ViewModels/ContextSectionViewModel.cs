/*
 * Describes one context section whose items and empty-state text are fixed at construction. Its
 * theme brushes are looked up from its Key through AreaThemeService.FromTag on every read.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class ContextSectionViewModel
{
    public ContextSectionViewModel(
        string key,
        string title,
        IEnumerable<ContextItem> items,
        string emptyText)
    {
        Key = key;
        Title = title;
        Items = new ObservableCollection<ContextItem>(items);
        EmptyText = emptyText;
    }

    public string Key { get; }

    public string Title { get; }

    public ObservableCollection<ContextItem> Items { get; }

    public string EmptyText { get; }

    public Brush SectionBackground => AreaThemeService.Brush(
        AreaThemeService.FromTag(Key),
        AreaThemeRole.ContextSection);

    public Brush SectionAccentBrush => AreaThemeService.Brush(
        AreaThemeService.FromTag(Key),
        AreaThemeRole.ContextItemAccent);

    public Brush SectionForeground => AreaThemeService.ForegroundBrush(AreaThemeService.FromTag(Key));

    /// <summary>
    /// Exactly one of these two visibilities is Visible, decided by Items.Count at the time of
    /// reading. The class raises no change notifications, so bindings are not told when Items
    /// changes.
    /// </summary>
    public Visibility ItemsVisibility => Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EmptyVisibility => Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
