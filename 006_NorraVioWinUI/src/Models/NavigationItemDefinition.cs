/*
 * Describes one navigation entry with init-only values: tag, label, icon key and sort position.
 */
namespace NorraVio.WinUI.Models;

public sealed class NavigationItemDefinition
{
    public string Tag { get; init; } = string.Empty;
    public string DisplayLabel { get; init; } = string.Empty;
    public string IconKey { get; init; } = string.Empty;
    public int SortOrder { get; init; }
}
