/*
 * Nine app areas; Home is the zero value and the default.
 */
namespace NorraVio.WinUI.Models;

public enum AppAreaKind
{
    Home,
    Workspace,
    Classroom,
    Sequence,
    Lesson,
    Materials,
    Worksheets,
    Evaluation,
    Settings
}
