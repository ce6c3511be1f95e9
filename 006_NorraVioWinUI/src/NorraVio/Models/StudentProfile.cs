using System;

namespace NorraVio.Models;

/// <summary>
/// Classroom-scoped roster profile.
///
/// DisplayName is required only for teacher-facing roster management.
/// PreferredFirstName is the default name used in generated teaching materials.
/// ReferenceMode and PronounSet control how generated content refers to the student.
/// Notes are portfolio/workflow notes and should not be included in AI prompts by default.
/// </summary>
public sealed class StudentProfile
{
    /// <summary>
    /// Id and ClassroomId default to empty strings rather than null, so an unsaved profile has no
    /// identity until a caller assigns one.
    /// </summary>
    public string Id { get; set; } = "";
    public string ClassroomId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? PreferredFirstName { get; set; }
    /// <summary>
    /// By default generated content uses PreferredFirstName and falls back to DisplayName when no
    /// preferred name is set.
    /// </summary>
    public StudentReferenceMode ReferenceMode { get; set; } = StudentReferenceMode.PreferredFirstNameOrDisplayName;
    public StudentPronounSet PronounSet { get; set; } = StudentPronounSet.Unspecified;
    public string? StudentAlias { get; set; }
    public string? LearningProfile { get; set; }
    public string? PerformanceLevel { get; set; }
    public string? SupportProfile { get; set; }
    public bool NeedsDifferentiationSupport { get; set; }
    public string? DifferentiationNotes { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
