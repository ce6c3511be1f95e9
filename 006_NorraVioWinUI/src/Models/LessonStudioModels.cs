/*
 * Display models for a lesson studio: a titled group of observable lesson rows, a row that formats
 * a TeachingLesson with fallback text for missing values, picker options for materials and plan
 * detail level, and the parameter passed when navigating to the studio.
 */
using System;
using System.Collections.ObjectModel;
using NorraVio.Models;

namespace NorraVio.WinUI.Models;

public sealed class LessonDateGroup
{
    public string Title { get; set; } = string.Empty;

    public ObservableCollection<LessonListItem> Lessons { get; } = [];
}

public sealed class LessonListItem
{
    public LessonListItem(TeachingLesson lesson, string sequenceName)
    {
        Lesson = lesson;
        // A blank or whitespace sequence name becomes a placeholder, so the row always has text to
        // show.
        SequenceName = string.IsNullOrWhiteSpace(sequenceName) ? "No sequence" : sequenceName;
    }

    public TeachingLesson Lesson { get; }
    public string Id => Lesson.Id;
    public string Title => string.IsNullOrWhiteSpace(Lesson.Title) ? "Untitled lesson" : Lesson.Title;
    /// <summary>
    /// LessonDate is nullable; when present, it is converted to local time before formatting.
    /// </summary>
    public string DateText => Lesson.LessonDate?.ToLocalTime().ToString("MMM d, yyyy") ?? "No date";
    public string SequenceName { get; }
    public string LengthText => Lesson.LengthMinutes > 0 ? $"{Lesson.LengthMinutes} min" : "No length set";
    public string ObjectivesPreview
    {
        get
        {
            var preview = string.IsNullOrWhiteSpace(Lesson.LearningObjectives)
                ? "No learning objectives recorded yet."
                : Lesson.LearningObjectives.Trim();
            // Caps the preview at 180 characters: a 200-character text keeps its first 177 and
            // gains "...", while a text of exactly 180 is returned unchanged.
            return preview.Length > 180 ? preview[..177] + "..." : preview;
        }
    }
    public string UpdatedText => $"Updated {Lesson.UpdatedAt.ToLocalTime():MMM d, yyyy}";
}

public sealed class LessonMaterialAttachmentOption
{
    public string MaterialId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public sealed class LessonPlanDetailLevelOption
{
    public string Label { get; init; } = string.Empty;
    public LessonPlanDetailLevel Value { get; init; }

    /// <summary>
    /// Returning Label makes any control that shows the option through ToString display the label
    /// rather than the type name.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class LessonStudioNavigationParameter
{
    /// <summary>
    /// Derived only from LessonId, so a null, empty or whitespace id means a new lesson.
    /// </summary>
    public bool IsNew => string.IsNullOrWhiteSpace(LessonId);
    public string? LessonId { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public bool ReviewGuidedRevision { get; set; }
    public string? ReviewSourceLessonId { get; set; }
    public DateTime? InitialDate { get; set; }
}
