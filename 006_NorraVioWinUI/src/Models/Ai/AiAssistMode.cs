/*
 * Four assist modes; FieldAssist is the zero value and the default.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AiAssistMode
{
    FieldAssist,
    SelectionAssist,
    ArtifactTransform,
    StructuredArtifactTransform
}
