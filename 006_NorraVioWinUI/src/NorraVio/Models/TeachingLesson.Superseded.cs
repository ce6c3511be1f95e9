/*
 * Plain data for one lesson, linked to its sequence, its subject and optionally a classroom.
 */
namespace NorraVio.Models;

public class TeachingLesson
{
    /// <summary>
    /// Defaults to a new hyphenated GUID string.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string SequenceId { get; set; } = string.Empty;
    public string SubjectId { get; set; } = string.Empty;
    public string? ClassroomId { get; set; }
    public int Number { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? LearningObjectives { get; set; }
    public DateTime Date { get; set; }
}
