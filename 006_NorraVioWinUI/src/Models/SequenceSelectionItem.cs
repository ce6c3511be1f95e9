namespace NorraVio.WinUI.Models;

/// <summary>
/// IsNoSequence flags the placeholder entry meaning no sequence was chosen.
/// </summary>
public sealed class SequenceSelectionItem
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? LearningObjectives { get; set; }
    public string? SuccessCriteria { get; set; }
    public bool IsNoSequence { get; set; }
}
