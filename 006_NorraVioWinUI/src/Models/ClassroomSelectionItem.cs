namespace NorraVio.WinUI.Models;

/// <summary>
/// IsNoClassroom flags the placeholder entry meaning no classroom was chosen.
/// </summary>
public sealed class ClassroomSelectionItem
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsNoClassroom { get; set; }
}
