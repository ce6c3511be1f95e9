/*
 * Provides view models for a document output preview: a labelled package choice, and a section row
 * whose text fields drive Visible or Collapsed values for XAML bindings. Only the image warning
 * raises change notifications, so changes to the other properties after binding are not announced.
 */
using NorraVio.Models.DocumentOutput;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.ComponentModel;

namespace NorraVio.WinUI.Models;

public sealed class DocumentOutputPreviewPackageOption
{
    public string Label { get; set; } = string.Empty;
    public DocumentOutputPackage Package { get; set; } = new();
}

public sealed class DocumentOutputPreviewSectionItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts empty rather than null; both count as blank, so the warning is collapsed either way.
    /// </summary>
    private string? _imageWarningText = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string KindLabel { get; set; } = string.Empty;

    public string Content { get; set; } = string.Empty;

    public string PointsText { get; set; } = string.Empty;

    public string SourceText { get; set; } = string.Empty;

    public string RenderProfileText { get; set; } = string.Empty;

    public string? OriginalAssetPath { get; set; }

    /// <summary>
    /// Computed on every read; OriginalAssetPath raises no change event, so a new path after
    /// binding does not update this value.
    /// </summary>
    public Visibility OriginalImageVisibility =>
        string.IsNullOrWhiteSpace(OriginalAssetPath) ? Visibility.Collapsed : Visibility.Visible;

    public string? ImageWarningText
    {
        get => _imageWarningText;
        set
        {
            // An equal value returns early, so setting the same warning raises no events.
            if (_imageWarningText == value)
            {
                return;
            }

            _imageWarningText = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageWarningText)));
            // ImageWarningVisibility is derived from ImageWarningText, so it needs its own
            // notification, or a bound warning element would not show or hide.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImageWarningVisibility)));
        }
    }

    public Visibility ImageWarningVisibility =>
        string.IsNullOrWhiteSpace(ImageWarningText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility KindVisibility => string.IsNullOrWhiteSpace(KindLabel) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ContentVisibility => string.IsNullOrWhiteSpace(Content) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility PointsVisibility => string.IsNullOrWhiteSpace(PointsText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility SourceVisibility => string.IsNullOrWhiteSpace(SourceText) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility RenderProfileVisibility =>
        string.IsNullOrWhiteSpace(RenderProfileText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Raised only by the ImageWarningText setter.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
