namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Language profile for the current subject, derived from the class metadata
/// (subject, learning year, CEFR level, target/instruction languages).
/// </summary>
public sealed class LanguageSubjectProfile
{
    /// <summary>
    /// These strings have no initializer, so they stay null unless set at construction; readers
    /// should not assume empty strings here.
    /// </summary>
    public string SubjectName { get; init; }

    public string SubjectDomain { get; init; }

    public string TargetLanguage { get; init; }

    public string InstructionLanguage { get; init; }

    public string TeacherFacingLanguage { get; init; }

    /// <summary>
    /// How this profile decided <see cref="LanguageEducationMode"/>. Diagnostic
    /// context only.
    /// </summary>
    public string LanguageEducationModeSource { get; init; } = string.Empty;

    /// <summary>
    /// Left unset, this holds the enum's zero value rather than a chosen mode.
    /// </summary>
    public LanguageEducationMode LanguageEducationMode { get; init; }

    public string LearningYear { get; init; }

    public string CefrLevel { get; init; }

    public bool PreferClassroomLanguageInstructions { get; init; }

    public bool IsLanguageLearningSubject { get; init; }

    public bool IsModernForeignLanguage { get; init; }

    public bool IsClassicalLanguage { get; init; }

    public bool IsBeginnerLanguageLearner { get; init; }
}
