/*
 * Levels an imported resource can be filed under, from Workspace down to Lesson, plus Materials
 * and Evaluation.
 */
namespace NorraVio.WinUI.Models;

public enum ImportedResourcePlacement
{
    Workspace,
    Classroom,
    Sequence,
    Lesson,
    Materials,
    Evaluation
}
