using NorraVio.Models;

namespace NorraVio.WinUI.Models.Ai;

/// <summary>
/// Unified Sparkle context.
/// Carries both structural teaching scope and child artifact context.
/// </summary>
public sealed record SparkleTeachingContext
{
    /// <summary>
    /// Scope fields are nullable because a context may lack a classroom, sequence or lesson level;
    /// the material fields below default to empty strings instead.
    /// </summary>
    public string? ClassroomName { get; init; }
    public string? Subject { get; init; }
    public string? Grade { get; init; }
    public string? ClassroomDescription { get; init; }

    public string? SequenceTitle { get; init; }
    public string? SequenceDescription { get; init; }
    public string? SequenceLearningObjectives { get; init; }

    public string? LessonTitle { get; init; }
    public string? LessonDescription { get; init; }
    public string? LessonLearningObjectives { get; init; }

    public string MaterialType { get; init; } = string.Empty;
    public string MaterialTitle { get; init; } = string.Empty;
    public string ItemsTested { get; init; } = string.Empty;
    public string Ideas { get; init; } = string.Empty;
    public string Difficulty { get; init; } = string.Empty;
    /// <summary>
    /// Null means no item count was given, which keeps it apart from an explicit zero.
    /// </summary>
    public int? ItemCount { get; init; }
    public string OtherRelevantMaterialSettings { get; init; } = string.Empty;

    /// <summary>Compact digests of all child materials in scope.</summary>
    public IReadOnlyList<ChildArtifactDigest> ChildArtifacts { get; init; } = [];
}

/// <summary>
/// Lesson Overview Sparkle snapshot.
/// Carries the lesson together with the phase context and ideas.
/// </summary>
public sealed record LessonSparkleEditorSnapshot(
    TeachingLesson? Lesson,
    string PhaseContext,
    string Ideas);
