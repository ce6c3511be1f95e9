/*
 * Identifiers for the program's icons, with Home as the zero value and thus the default.
 */
namespace NorraVio.WinUI.DesignSystem;

public enum ProgramIconId
{
    Home,
    Settings,
    Classroom,
    Sequence,
    Lesson,
    Materials,
    Worksheet,
    Evaluation,
    StudentEvaluation,
    Report,
    ContextManager,
    Library,
    FreeChat,
    CreativeTools,
    Generate,
    Regenerate,
    AcceptAi,
    AiAssist,
    AiTransform
}
