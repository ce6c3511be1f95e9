/*
 * Init-only descriptions of the teaching situation a generation runs in: subject, grade and course
 * details, free-text contexts, learning targets, and what the learner knows, is learning or should
 * avoid. Most scalar fields are nullable, so an unknown value stays distinct from zero or false.
 * Every list property starts as an empty array and can be enumerated without null checks.
 * LanguageDifficultyFramework holds stage flags and level labels as separate init-only values.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed class PedagogicalGenerationContext
{
    public string? Subject { get; init; }

    /// <summary>
    /// Grade is a number while GradeLevel is free text. Both may be set, and nothing here keeps
    /// them consistent.
    /// </summary>
    public int? Grade { get; init; }

    public string? GradeLevel { get; init; }

    public string? SchoolType { get; init; }

    public string? CourseLevel { get; init; }

    public int? LanguageLearningYear { get; init; }

    public bool? IsBilingualInstruction { get; init; }

    public string? CurriculumContext { get; init; }

    public string? SequenceContext { get; init; }

    public string? LessonContext { get; init; }

    public string? ClassroomContext { get; init; }

    public string? PublisherPackId { get; init; }

    public IReadOnlyList<string> PrimaryTargets { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> SecondaryTargets { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Each context starts with its own empty profile, so LanguageProfile is not null unless a
    /// caller sets it so.
    /// </summary>
    public LearnerLanguageProfile LanguageProfile { get; init; } = new();
}

public sealed class LearnerLanguageProfile
{
    public IReadOnlyList<string> KnownVocabulary { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> KnownGrammar { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CurrentVocabulary { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> CurrentGrammar { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AvoidedVocabulary { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> AvoidedGrammar { get; init; } = Array.Empty<string>();
}

public sealed class LanguageDifficultyFramework
{
    public bool IsForeignLanguageLearning { get; init; }

    /// <summary>
    /// IsLowerOrDevelopingStage and IsUpperOrAdvancedStage are separate flags, so both or neither
    /// may be true.
    /// </summary>
    public bool IsLowerOrDevelopingStage { get; init; }

    public bool IsUpperOrAdvancedStage { get; init; }

    public string LexicalCeilingSource { get; init; } = string.Empty;

    public string LexicalLevel { get; init; } = string.Empty;

    public string SyntaxLevel { get; init; } = string.Empty;
}
