/*
 * Row model for a coloured, ordered image-segment list entry; strings default to empty rather than
 * null.
 */
using Windows.UI;
using Microsoft.UI.Xaml.Media;

namespace NorraVio.WinUI.Views.Windows;

public sealed class ImageSegmentListItem
{
    public string Id { get; set; } = string.Empty;
    public string OrderText { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Default brush is fully opaque (alpha 255).
    /// </summary>
    public SolidColorBrush ColorBrush { get; set; } = new(Color.FromArgb(255, 37, 99, 235));
}
