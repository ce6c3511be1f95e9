/*
 * Immutable record describing one request to apply a transform to an artifact's current text; only
 * the first four values are required and the rest have defaults.
 */
namespace NorraVio.WinUI.Models.Ai;

public sealed record AiArtifactTransformRequest(
    AiArtifactSemanticType ArtifactSemanticType,
    string CurrentText,
    AiTextTransform Transform,
    string Language,
    string? TargetLanguage = null,
    string? ClassroomId = null,
    string? SequenceId = null,
    string? LessonId = null,
    string? Subject = null,
    string? GradeLevel = null,
    string Surface = "Unknown",
    string ArtifactId = "",
    SparkleTeachingContext? TeachingContext = null);
