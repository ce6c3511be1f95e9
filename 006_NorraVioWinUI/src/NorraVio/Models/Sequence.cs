namespace NorraVio.Models;

public class Sequence
{
    /// <summary>
    /// Id is a hyphenated Guid string, assigned fresh on every construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string SubjectId { get; set; } = string.Empty;
    /// <summary>
    /// A null classroom means the sequence belongs to no classroom.
    /// </summary>
    public string? ClassroomId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? GoalText { get; set; }

    public ICollection<TeachingLesson> Lessons { get; set; } = new List<TeachingLesson>();
}
