/*
 * How much of a source is used: all of it, a relevant excerpt, or a teacher-selected excerpt.
 */
namespace NorraVio.WinUI.Models;

public enum SourceContentSelectionMode
{
    FullSource,
    RelevantExcerpt,
    TeacherSelectedExcerpt
}
