/*
 * Kinds of session draft: material, worksheet, lesson, chat, or resource. Material is the default.
 */
namespace NorraVio.WinUI.Models;

public enum SessionDraftKind
{
    Material,
    Worksheet,
    Lesson,
    Chat,
    Resource
}
