/*
 * Wraps one TeachingEvaluation with the names and counts around it and exposes ready-to-show text
 * for a list row. The constructor swaps blank names for placeholder words once. The computed texts
 * read those stored names together with the evaluation's own fields on every access, so later
 * changes to the evaluation show up while the names and counts stay fixed.
 */
namespace NorraVio.WinUI.Models;

using NorraVio.Models;

public sealed class EvaluationListItem
{
    public EvaluationListItem(
        TeachingEvaluation evaluation,
        string classroomName,
        string sequenceName,
        string worksheetName,
        string lessonName,
        int studentWorkCount,
        int privacyPassCompletedCount,
        int draftCount,
        int reviewedCount)
    {
        Evaluation = evaluation;
        // Placeholders are stored as the names, so later checks must compare against "No
        // worksheet" rather than only test for blank.
        ClassroomName = string.IsNullOrWhiteSpace(classroomName) ? "Standalone" : classroomName;
        SequenceName = string.IsNullOrWhiteSpace(sequenceName) ? "No sequence" : sequenceName;
        WorksheetName = string.IsNullOrWhiteSpace(worksheetName) ? "No worksheet" : worksheetName;
        LessonName = string.IsNullOrWhiteSpace(lessonName) ? "No lesson" : lessonName;
        StudentWorkCount = studentWorkCount;
        PrivacyPassCompletedCount = privacyPassCompletedCount;
        DraftCount = draftCount;
        ReviewedCount = reviewedCount;
    }

    public TeachingEvaluation Evaluation { get; }

    public string Id => Evaluation.Id;

    public string Title
    {
        get
        {
            // A real worksheet name replaces the title only when the title is blank or one of the
            // two generic titles, compared ignoring case; for example, worksheet "Fractions" with
            // title "student work review" gives "Fractions - Evaluation".
            if (!string.IsNullOrWhiteSpace(WorksheetName)
                && WorksheetName != "No worksheet"
                && (string.IsNullOrWhiteSpace(Evaluation.Title)
                    || Evaluation.Title.Equals("Student Work Review", StringComparison.OrdinalIgnoreCase)
                    || Evaluation.Title.Equals("Teaching Material Review", StringComparison.OrdinalIgnoreCase)))
            {
                return $"{WorksheetName} - Evaluation";
            }

            return string.IsNullOrWhiteSpace(Evaluation.Title) ? "Untitled evaluation" : Evaluation.Title;
        }
    }

    /// <summary>
    /// Prefers the stored worksheet name, then the evaluation's own assignment title, then a
    /// combined placeholder.
    /// </summary>
    public string AssignmentText
        => !string.IsNullOrWhiteSpace(WorksheetName)
           && WorksheetName != "No worksheet"
            ? WorksheetName
            : string.IsNullOrWhiteSpace(Evaluation.AssignmentTitle) ? "No worksheet / assignment" : Evaluation.AssignmentTitle;

    public string EvaluationType => string.IsNullOrWhiteSpace(Evaluation.EvaluationType) ? "Assignment" : Evaluation.EvaluationType;

    public string ModeText => EvaluationModes.GetLabel(Evaluation.EvaluationMode);

    public string StatusText => string.IsNullOrWhiteSpace(Evaluation.Status) ? "Draft" : Evaluation.Status;

    /// <summary>
    /// Converts to local time before formatting, and the month name follows the current culture.
    /// </summary>
    public string DateText => Evaluation.EvaluationDate?.ToLocalTime().ToString("MMM d, yyyy") ?? "No date";

    public string ClassroomName { get; }

    public string SequenceName { get; }

    public string LessonName { get; }

    public string WorksheetName { get; }

    public int StudentWorkCount { get; }

    public int PrivacyPassCompletedCount { get; }

    public int DraftCount { get; }

    public int ReviewedCount { get; }

    public string ContextText => $"{AssignmentText} | {ClassroomName} | {SequenceName} | {LessonName}";

    public string StudentWorkSummaryText => StudentWorkCount > 0 ? $"{StudentWorkCount} student work(s)" : "No student works";

    /// <summary>
    /// Only StudentWorkCount picks the text; the three workflow counts are shown as given, even
    /// when they are zero.
    /// </summary>
    public string WorkflowStatusText => StudentWorkCount > 0
        ? $"{PrivacyPassCompletedCount} Privacy Pass complete | {DraftCount} draft(s) | {ReviewedCount} reviewed"
        : "No student works added";

    public string ObjectivesPreview
    {
        get
        {
            // Objectives win when present; otherwise the first non-blank of observation, notes and
            // focus is used, and the fixed last argument means this call never yields an empty
            // string.
            var raw = string.IsNullOrWhiteSpace(Evaluation.EvaluationObjectives)
                ? FirstNonEmpty(
                    Evaluation.ManualObservation,
                    Evaluation.TeacherNotes,
                    Evaluation.ReviewFocus,
                    "No manual observation recorded yet.")
                : Evaluation.EvaluationObjectives.Trim();

            // Caps the text at 180 characters: a 200-character text keeps its first 177 and adds
            // three dots, giving exactly 180.
            return raw.Length <= 180 ? raw : $"{raw[..177]}...";
        }
    }

    public string UpdatedText => $"Updated {Evaluation.UpdatedAt.ToLocalTime():MMM d, yyyy}";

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
