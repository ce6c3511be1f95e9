/*
 * Scope kinds for context, running from Global through the teaching units to Session, then three
 * further kinds.
 */
namespace NorraVio.WinUI.Models;

public enum ContextScopeKind
{
    Global,
    Workspace,
    Classroom,
    Sequence,
    Lesson,
    Material,
    Worksheet,
    Evaluation,
    Session,
    SubjectCapped,
    AiReduced,
    VisualSummary
}
