/*
 * Holds one status message as init-only data and derives its display values from it. These are
 * visibility of the action and progress parts, an icon glyph and a severity brush, recomputed on
 * every read.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace NorraVio.WinUI.Models;

public sealed class AppStatusMessage
{
    public required string Text { get; init; }
    public AppStatusMessageSeverity Severity { get; init; }
    public string? SourceArea { get; init; }
    public string? OperationKey { get; init; }
    public TimeSpan? Duration { get; init; }
    public bool IsPersistent { get; init; }
    public bool IsProgress { get; init; }
    public double? ProgressPercent { get; init; }
    public string? ActionLabel { get; init; }
    public Action? Action { get; init; }
    public bool CanDismiss { get; init; } = true;
    public DateTimeOffset TimestampUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Visibility depends on the label alone; whether Action is set is not checked.
    /// </summary>
    public Visibility ActionVisibility => string.IsNullOrWhiteSpace(ActionLabel) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A progress message without a percent keeps the bar collapsed.
    /// </summary>
    public Visibility ProgressVisibility => IsProgress && ProgressPercent.HasValue ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// IsProgress outranks Severity; unlisted severities take the last glyph.
    /// </summary>
    public string Glyph => IsProgress ? "\uE768" : Severity switch
    {
        AppStatusMessageSeverity.Success => "\uE73E",
        AppStatusMessageSeverity.Warning => "\uE7BA",
        AppStatusMessageSeverity.Error => "\uEA39",
        _ => "\uE946"
    };

    /// <summary>
    /// A new brush is built on each read.
    /// </summary>
    public Brush Foreground => Severity switch
    {
        AppStatusMessageSeverity.Success => new SolidColorBrush(Colors.ForestGreen),
        AppStatusMessageSeverity.Warning => new SolidColorBrush(Colors.DarkGoldenrod),
        AppStatusMessageSeverity.Error => new SolidColorBrush(Colors.Firebrick),
        _ => new SolidColorBrush(Colors.DimGray)
    };
}
