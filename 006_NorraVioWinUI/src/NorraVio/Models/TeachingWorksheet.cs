/*
 * Worksheet record linked by optional classroom, sequence and lesson Ids, with WorksheetType
 * defaulting to "Worksheet". LengthMinutes defaults to 0, while a null PointsPerAnswer means
 * unset, which is distinct from 0.
 */
using System;

namespace NorraVio.Models;

public sealed class TeachingWorksheet : EntityBase
{
    public string Title { get; set; } = string.Empty;
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string WorksheetType { get; set; } = "Worksheet";
    public DateTime? WorksheetDate { get; set; }
    public string? SchoolYear { get; set; }
    public string? Term { get; set; }
    public int LengthMinutes { get; set; }
    public string? LearningObjectives { get; set; }
    public string? EvaluationObjectives { get; set; }
    public string? Notes { get; set; }
    public bool IncludeSources { get; set; }
    public int? PointsPerAnswer { get; set; }
}
