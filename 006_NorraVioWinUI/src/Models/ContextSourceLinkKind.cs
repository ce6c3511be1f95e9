/*
 * Three things a context source can be linked to: a lesson, a prompt, or generated output.
 */
namespace NorraVio.WinUI.Models;

public enum ContextSourceLinkKind
{
    Lesson,
    Prompt,
    GeneratedOutput
}
