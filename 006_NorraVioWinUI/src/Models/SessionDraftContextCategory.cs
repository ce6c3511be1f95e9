/*
 * Context categories of a session draft, from Workspace down to Lesson, plus Materials and
 * Worksheets.
 */
namespace NorraVio.WinUI.Models;

public enum SessionDraftContextCategory
{
    Workspace,
    Classroom,
    Sequence,
    Lesson,
    Materials,
    Worksheets
}
