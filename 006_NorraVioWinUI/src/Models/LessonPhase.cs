namespace NorraVio.WinUI.Models;

public enum LessonPhase
{
    Activation,
    Application,
    Consolidation,
    Deepening,
    Development,
    Diagnosis,
    Homework,
    Practice,
    PreTeaching,
    Reflection,
    Transfer
}
