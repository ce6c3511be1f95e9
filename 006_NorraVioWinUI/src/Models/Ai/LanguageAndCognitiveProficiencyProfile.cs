/*
 * Holds one resolved set of language and cognitive proficiency settings for generated material as
 * init-only values: class and subject descriptors, instruction texts for the wording of language,
 * sentences, questions and answers, and figures about selected proficiency context. Strings
 * default to empty and the title list to an empty collection, so unset members read as empty
 * rather than null.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class LanguageAndCognitiveProficiencyProfile
{
    public string Subject { get; init; } = string.Empty;

    public string TargetLanguage { get; init; } = string.Empty;

    public string ClassroomLanguage { get; init; } = string.Empty;

    public string GradeLevel { get; init; } = string.Empty;

    public string ApproximateLearningYear { get; init; } = string.Empty;

    public string PerformanceLevel { get; init; } = string.Empty;

    public string DifferentiationLevel { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other strings this defaults to "Standard", so a profile built without a label
    /// still carries one.
    /// </summary>
    public string ResolvedProfileLabel { get; init; } = "Standard";

    public string LanguageComplexityInstruction { get; init; } = string.Empty;

    public string SentenceComplexityInstruction { get; init; } = string.Empty;

    public string QuestionComplexityInstruction { get; init; } = string.Empty;

    public string AnswerComplexityInstruction { get; init; } = string.Empty;

    public string CognitiveDemandInstruction { get; init; } = string.Empty;

    public string UseSourceVocabularyInstruction { get; init; } = string.Empty;

    public string TeacherConstraintInstruction { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false, and the two counts below default to zero, when left unset.
    /// </summary>
    public bool ProficiencyContextIncluded { get; init; }

    public int ProficiencyContextItemCount { get; init; }

    public int ProficiencyContextBudgetTokens { get; init; }

    public string ContextReferenceSummary { get; init; } = string.Empty;

    public IReadOnlyList<string> ProficiencyContextTitles { get; init; } = [];

    public string ProficiencyContextSelectionReason { get; init; } = string.Empty;

    public string ProfileResolutionDebug { get; init; } = string.Empty;
}
