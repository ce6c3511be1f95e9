/*
 * Task intents for context planning. Auto is value 0 and therefore the default.
 */
namespace NorraVio.WinUI.Models;

public enum ContextTaskIntent
{
    Auto,
    DirectNewMaterialGeneration,
    TransformationFromSelectedMaterial,
    WorksheetAssembly,
    LessonPlanning,
    TeachingMaterialReview
}
