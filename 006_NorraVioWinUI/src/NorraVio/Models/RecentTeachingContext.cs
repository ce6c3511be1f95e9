namespace NorraVio.Models;

/// <summary>
/// One recently used classroom, sequence and lesson combination with the names shown for it.
/// </summary>
public sealed class RecentTeachingContext
{
    public string Id { get; set; } = string.Empty;
    public string? ClassroomId { get; set; }
    public string? ClassroomName { get; set; }
    public string? Subject { get; set; }
    public string? GradeLevel { get; set; }
    public string? SequenceId { get; set; }
    public string? SequenceTitle { get; set; }
    public string? LessonId { get; set; }
    public string? LessonTitle { get; set; }
    public string? LastWorkspaceTag { get; set; }
    public DateTime LastUsedAt { get; set; }
}
