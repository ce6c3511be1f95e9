/*
 * How a plan row relates to a lesson; NoLesson is the default.
 */
namespace NorraVio.Models.Planning;

public enum SequencePlanRowLessonLinkState
{
    NoLesson,
    Linked,
    Unlinked,
    Missing
}
