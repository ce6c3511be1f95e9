namespace NorraVio.WinUI.DesignSystem;

public enum ProgramIconId
{
    Home,
    Classroom,
    Sequence,
    Lesson,
    Materials,
    Worksheet,
    Evaluation,
    StudentEvaluation,
    Report,
    FreeChat,
    CreativeTools,
    Settings,
    Library,
    ContextManager,
    Generate,
    Regenerate,
    AiAssist,
    AiTransform,
    AcceptAi
}
