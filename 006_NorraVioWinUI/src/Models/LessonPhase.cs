/*
 * Eleven lesson phases, declared from Activation to Homework; Activation is value 0.
 */
namespace NorraVio.WinUI.Models;

public enum LessonPhase
{
    Activation,
    Diagnosis,
    PreTeaching,
    Development,
    Practice,
    Application,
    Deepening,
    Consolidation,
    Transfer,
    Reflection,
    Homework
}
