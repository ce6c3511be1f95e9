namespace NorraVio.WinUI.Models;

/// <summary>
/// IsNoLesson flags the placeholder entry meaning no lesson was chosen.
/// </summary>
public sealed class LessonSelectionItem
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? SequenceId { get; set; }
    public string? LearningObjectives { get; set; }
    public DateTime? LessonDate { get; set; }
    public bool IsNoLesson { get; set; }
}
