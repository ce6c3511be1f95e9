/*
 * Carries sequence and classroom IDs; a null or blank SequenceId means a new sequence.
 */
namespace NorraVio.WinUI.Models;

public sealed class SequenceEditorNavigationParameter
{
    public string? SequenceId { get; set; }
    public string? ClassroomId { get; set; }
    public bool IsNew => string.IsNullOrWhiteSpace(SequenceId);
}
