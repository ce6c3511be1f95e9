namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// One candidate item of a structured gap-fill draft. SentenceWithTarget marks the answer with
/// exactly one [[...]]; the renderer turns that marker into the blank.
/// </summary>
public sealed class FillInTheGapStructuredItemDraft
{
    public string SentenceWithTarget { get; set; } = string.Empty;

    public string Answer { get; set; } = string.Empty;

    public string BaseForm { get; set; } = string.Empty;

    public string TargetDescription { get; set; } = string.Empty;
}
