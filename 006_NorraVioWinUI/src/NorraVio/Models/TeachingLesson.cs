/*
 * Lesson record linked to a classroom and sequence by optional Ids. LengthMinutes defaults to 0
 * with no range check, and LessonDate stays null until set.
 */
using System;

namespace NorraVio.Models;

public sealed class TeachingLesson : EntityBase
{
    public string Title { get; set; } = string.Empty;
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public DateTime? LessonDate { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public int LengthMinutes { get; set; }
    public string? LearningObjectives { get; set; }
    public string? SuccessCriteria { get; set; }
    public string? Notes { get; set; }
}
