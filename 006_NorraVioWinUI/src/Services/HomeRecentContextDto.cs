namespace NorraVio.WinUI.Services;

public sealed class HomeRecentContextDto
{
    /// <summary>
    /// Defaults to an empty string, not null; an empty Id does not mark an item as missing.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string? ClassroomId { get; init; }
    /// <summary>
    /// A context without a classroom shows "No classroom" rather than an empty name.
    /// </summary>
    public string ClassroomName { get; init; } = "No classroom";
    public string? Subject { get; init; }
    public string? GradeLevel { get; init; }
    public string? SequenceId { get; init; }
    public string? SequenceTitle { get; init; }
    public string? LessonId { get; init; }
    public string? LessonTitle { get; init; }
    public string? LastWorkspaceTag { get; init; }
    public DateTime LastUsedAt { get; init; }
}
