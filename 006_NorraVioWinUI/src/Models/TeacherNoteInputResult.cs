/*
 * Title and text a teacher entered for a note; both start as empty strings.
 */
namespace NorraVio.WinUI.Models;

public sealed class TeacherNoteInputResult
{
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
