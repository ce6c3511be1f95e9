/*
 * Groups one sequence's items under a header, with IsLoaded and the mutable Items collection
 * allowing them to be filled later.
 */
using System.Collections.ObjectModel;

namespace NorraVio.WinUI.Models;

public sealed class OtherSequenceListGroup<T>
{
    public string SequenceId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public int Count { get; init; }
    public string CountText { get; init; } = string.Empty;
    /// <summary>
    /// Title "Unit 1" and CountText "3 items" give "Unit 1 · 3 items".
    /// </summary>
    public string HeaderText => $"{Title} · {CountText}";
    public bool IsLoaded { get; set; }
    public ObservableCollection<T> Items { get; } = [];
}
