/*
 * Defines two immutable records that carry the inputs for AI text assistance: one describes a
 * whole field plus optional classroom, lesson and editor context, the other a selected piece of
 * text and the transform to apply to it.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Models.Ai
{
    /// <summary>
    /// Only FieldType, CurrentText and Language are required; the rest default to null, false,
    /// "Unknown", an empty string or FieldAssist mode, so callers name just the context they have.
    /// </summary>
    public sealed record AiInlineAssistRequest(
        AiAssistFieldType FieldType,
        string CurrentText,
        string Language,
        string? ClassroomId = null,
        string? SequenceId = null,
        string? LessonId = null,
        string? Subject = null,
        string? GradeLevel = null,
        string? SurroundingContext = null,
        AiTextTransform? Transform = null,
        bool IsSelection = false,
        string Surface = "Unknown",
        string FieldId = "",
        string? ArtifactType = null,
        SparkleTeachingContext? TeachingContext = null,
        AiAssistMode Mode = AiAssistMode.FieldAssist,
        string? TargetLanguage = null,
        AiArtifactSemanticType? ArtifactSemanticType = null,
        LessonSparkleEditorSnapshot? LessonEditorSnapshot = null);
    /// <summary>
    /// Transform is required here, unlike the nullable Transform of the inline request, and
    /// FieldType falls back to GenericShortText.
    /// </summary>
    public sealed record AiSelectionAssistRequest(
        string SelectedText,
        AiTextTransform Transform,
        string Language,
        string? TargetLanguage = null,
        string? GradeLevel = null,
        string? Audience = null,
        string Surface = "Unknown",
        string FieldId = "",
        AiAssistFieldType FieldType = AiAssistFieldType.GenericShortText);

}
