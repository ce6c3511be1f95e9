/*
 * Wraps a Sequence with display text for a list, replacing blank values with fallback wording.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Models;

public sealed class SequenceListItem
{
    public SequenceListItem(Sequence sequence, string classroomName)
    {
        Sequence = sequence;
        // A blank classroom name becomes "Standalone sequence".
        ClassroomName = string.IsNullOrWhiteSpace(classroomName) ? "Standalone sequence" : classroomName;
    }

    public Sequence Sequence { get; }
    public string Id => Sequence.Id;
    public string Title => string.IsNullOrWhiteSpace(Sequence.Title) ? "Untitled sequence" : Sequence.Title;
    public string ClassroomName { get; }
    public string SchoolYearTermText
    {
        get
        {
            // A blank year or term shows "No school year" or "Full year", and the two are joined
            // by " | ".
            var year = string.IsNullOrWhiteSpace(Sequence.SchoolYear) ? "No school year" : Sequence.SchoolYear;
            var term = string.IsNullOrWhiteSpace(Sequence.Term) ? "Full year" : Sequence.Term;
            return $"{year} | {term}";
        }
    }
    public string LearningObjectivesPreview
    {
        get
        {
            var text = string.IsNullOrWhiteSpace(Sequence.GoalText) ? "No learning objectives recorded yet." : Sequence.GoalText.Trim();
            // Trimmed goals over 180 characters are cut to 177 characters plus "...", so a
            // 200-character text shows exactly 180.
            return text.Length > 180 ? text[..177] + "..." : text;
        }
    }
    /// <summary>
    /// Converts UpdatedAt to local time before formatting it as short month, day and four-digit
    /// year.
    /// </summary>
    public string UpdatedText => $"Updated {Sequence.UpdatedAt.ToLocalTime():MMM d, yyyy}";
}
