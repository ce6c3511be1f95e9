/*
 * Wraps teaching worksheets for a list view grouped under date headings. WorksheetListItem keeps
 * the worksheet and substitutes placeholder text for blank classroom, sequence, lesson, title and
 * type, a missing date, an unset length and absent objectives. The display strings are computed on
 * each read from the wrapped worksheet, except the three context names, which are fixed at
 * construction. Group titles and membership are filled in by whoever builds WorksheetDateGroup.
 */
using System.Collections.ObjectModel;

namespace NorraVio.WinUI.Models;

public sealed class WorksheetDateGroup
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Observable so a bound list updates as items are added or removed; being get-only, the same
    /// collection instance stays in place.
    /// </summary>
    public ObservableCollection<WorksheetListItem> Worksheets { get; } = [];
}

public sealed class WorksheetListItem
{
    public WorksheetListItem(
        NorraVio.Models.TeachingWorksheet worksheet,
        string? classroomName,
        string? sequenceName,
        string? lessonName)
    {
        Worksheet = worksheet;
        // Null, empty or whitespace-only names become placeholders once, at construction, and are
        // never updated afterwards.
        ClassroomName = string.IsNullOrWhiteSpace(classroomName) ? "Standalone" : classroomName;
        SequenceName = string.IsNullOrWhiteSpace(sequenceName) ? "No sequence" : sequenceName;
        LessonName = string.IsNullOrWhiteSpace(lessonName) ? "No lesson" : lessonName;
    }

    public NorraVio.Models.TeachingWorksheet Worksheet { get; }
    public string Id => Worksheet.Id;
    public string Title => string.IsNullOrWhiteSpace(Worksheet.Title) ? "Untitled worksheet" : Worksheet.Title;
    public string WorksheetType => string.IsNullOrWhiteSpace(Worksheet.WorksheetType) ? "Worksheet" : Worksheet.WorksheetType;
    /// <summary>
    /// Converts to local time before formatting as abbreviated month, day and year; a null date
    /// gives "No date".
    /// </summary>
    public string DateText => Worksheet.WorksheetDate?.ToLocalTime().ToString("MMM d, yyyy") ?? "No date";
    public string ClassroomName { get; }
    public string SequenceName { get; }
    public string LessonName { get; }
    public string ContextText => $"{ClassroomName} | {SequenceName} | {LessonName}";
    /// <summary>
    /// Zero or negative minutes both count as unset.
    /// </summary>
    public string LengthText => Worksheet.LengthMinutes <= 0 ? "No length set" : $"{Worksheet.LengthMinutes} min";

    public string ObjectivesPreview
    {
        get
        {
            // Learning objectives take priority over evaluation objectives, and the literal
            // fallback is non-blank, so the result is never empty.
            var firstObjective = FirstNonEmpty(
                Worksheet.LearningObjectives,
                Worksheet.EvaluationObjectives,
                "No objectives recorded yet.");

            // Caps the preview at 180 characters: a 200-character objective becomes its first 177
            // characters plus "...", exactly 180.
            return firstObjective.Length <= 180
                ? firstObjective
                : firstObjective[..177] + "...";
        }
    }

    public string UpdatedText => $"Updated {Worksheet.UpdatedAt.ToLocalTime():MMM d, yyyy}";

    /// <summary>
    /// Returns the first argument with non-whitespace content, trimmed; returns an empty string
    /// only when all are null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
