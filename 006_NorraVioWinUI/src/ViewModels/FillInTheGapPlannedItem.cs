namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Plain data holder. The string properties start as empty strings, never null.
/// </summary>
public sealed class FillInTheGapPlannedItem
{
    public int Number { get; set; }
    public string StudentText { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
    public string CompletedSentence { get; set; } = string.Empty;
}
