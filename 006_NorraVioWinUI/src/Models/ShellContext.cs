/*
 * Holds shell header text; the user and classroom labels default to a local user and no class.
 */
namespace NorraVio.WinUI.Models;

public sealed class ShellContext
{
    public string SectionTitle { get; set; } = string.Empty;
    public string SectionSubtitle { get; set; } = string.Empty;
    public string UserLabel { get; set; } = "User: Local";
    public string ClassroomLabel { get; set; } = "Class: None";
}
