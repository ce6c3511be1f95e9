using Microsoft.UI.Xaml.Media;

// A second declaration of the segment list item that the build declares once elsewhere, from the
// first commit; kept out of the build.
namespace NorraVio.WinUI.Views.Windows;

public sealed class ImageSegmentListItem
{
    public string Id { get; set; } = "";
    public string OrderText { get; set; } = "";
    public string Label { get; set; } = "";
    public SolidColorBrush ColorBrush { get; set; } = new(Microsoft.UI.Colors.White);
}
