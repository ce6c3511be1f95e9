/*
 * Plain data for a teaching sequence under a subject. It can optionally be tied to a classroom and
 * year plan, and it holds its lessons.
 */
namespace NorraVio.Models;

public class Sequence
{
    /// <summary>
    /// Defaults to a GUID in the default hyphenated format, unlike the "N" format used for
    /// Classroom ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string SubjectId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a sequence can exist without any classroom.
    /// </summary>
    public string? ClassroomId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? GoalText { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public string? Theme { get; set; }
    public string? SuccessCriteria { get; set; }
    public string? DescriptionText { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? EstimatedLessonsCount { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Stored by member name; the list queries leave out rows whose status is Archived.
    /// </summary>
    public PlanStatus Status { get; set; }
    public string? YearPlanId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance never has a null collection.
    /// </summary>
    public ICollection<TeachingLesson> Lessons { get; set; } = new List<TeachingLesson>();
}
