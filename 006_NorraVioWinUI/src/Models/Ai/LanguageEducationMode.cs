/*
 * Twelve language education modes. None is the zero value, so an unset mode reads as None.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum LanguageEducationMode
{
    None,
    MotherTongue,
    ForeignLanguage,
    EarlyForeignLanguage,
    BeginnerForeignLanguage,
    GeneralForeignLanguage,
    ForeignLanguageExercise,
    AdditionalLanguage,
    ClassicalLanguage,
    BilingualContent,
    ClassroomLanguageInstructional,
    MixedCurriculumLanguage
}
