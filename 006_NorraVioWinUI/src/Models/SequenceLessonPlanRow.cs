/*
 * Holds one lesson-plan row as four plain strings, including the date, each empty by default.
 */
namespace NorraVio.WinUI.Models;

public sealed class SequenceLessonPlanRow
{
    public string Date { get; set; } = string.Empty;
    public string LessonName { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Materials { get; set; } = string.Empty;
}
