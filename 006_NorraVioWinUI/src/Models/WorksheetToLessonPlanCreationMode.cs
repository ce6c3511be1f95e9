/*
 * How a lesson plan is made from a worksheet: a new draft, a linked empty lesson, replacing the
 * linked plan, or cancelled.
 */
namespace NorraVio.WinUI.Models;

public enum WorksheetToLessonPlanCreationMode
{
    NewDraft,
    UseLinkedEmptyLesson,
    ReplaceLinkedLessonPlan,
    Cancelled
}
