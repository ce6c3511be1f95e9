namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Language roles inferred from the resolved <see cref="LanguageSubjectProfile"/>
/// plus the user request.
/// </summary>
public sealed class ResolvedLanguageRoles
{
    /// <summary>
    /// Role strings have no default and may be null when not set; only ResolutionReason defaults to
    /// empty.
    /// </summary>
    public string GeneralLanguage { get; init; }

    public string StudentInstructionLanguage { get; init; }

    public string StudentExerciseLanguage { get; init; }

    public string StudentGrammarMetaLanguage { get; init; }

    public string SolutionLanguage { get; init; }

    public string TeacherFacingLanguage { get; init; }

    public string ResolutionReason { get; init; } = string.Empty;

    /// <summary>
    /// Unset, this is the enum's zero value, the same default as on the subject profile.
    /// </summary>
    public LanguageEducationMode LanguageEducationMode { get; init; }

    public bool NeedsDetailedLanguageContract { get; init; }
}
