/*
 * How detailed a lesson plan is: short, structure only, or detailed. Short is the default value.
 */
namespace NorraVio.WinUI.Models;

public enum LessonPlanDetailLevel
{
    Short,
    StructureOnly,
    Detailed
}
