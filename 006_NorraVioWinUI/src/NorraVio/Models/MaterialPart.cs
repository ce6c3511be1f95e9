using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorraVio.Models;

/// <summary>
/// One stored section of a material, placed by SortOrder. Edits raise PropertyChanged, since the
/// material editor rebuilds its combined output when a part changes.
/// </summary>
public sealed class MaterialPart : EntityBase, INotifyPropertyChanged
{
    private string _partKind = string.Empty;
    private string _title = string.Empty;
    private string _content = string.Empty;
    private int _sortOrder;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string MaterialId { get; set; } = string.Empty;

    public string PartKind
    {
        get => _partKind;
        set => SetField(ref _partKind, value);
    }

    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }

    public string Content
    {
        get => _content;
        set => SetField(ref _content, value);
    }

    public int SortOrder
    {
        get => _sortOrder;
        set => SetField(ref _sortOrder, value);
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
