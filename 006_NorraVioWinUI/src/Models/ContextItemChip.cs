/*
 * Builds display data for a text chip with a tooltip and a background and foreground brush; the
 * colours default to fixed values parsed from hex strings.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace NorraVio.WinUI.Models;

public sealed class ContextItemChip
{
    public string Text { get; init; } = string.Empty;
    public string ToolTip { get; init; } = string.Empty;
    public Brush Background { get; init; } = Brush("#F3F4F6");
    public Brush Foreground { get; init; } = Brush("#374151");

    /// <summary>
    /// Reads the first six hex digits after any leading '#' as red, green and blue, with alpha
    /// fixed at 255; fewer than six digits makes Substring throw, and extra digits are ignored.
    /// </summary>
    public static SolidColorBrush Brush(string hex)
    {
        var value = hex.TrimStart('#');
        return new SolidColorBrush(Color.FromArgb(
            255,
            Convert.ToByte(value.Substring(0, 2), 16),
            Convert.ToByte(value.Substring(2, 2), 16),
            Convert.ToByte(value.Substring(4, 2), 16)));
    }
}
