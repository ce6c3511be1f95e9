/*
 * Pairs a navigation tag with its displayed title, both mutable.
 */
namespace NorraVio.WinUI.Models;

public sealed class ShellNavItem
{
    public string Tag { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}
