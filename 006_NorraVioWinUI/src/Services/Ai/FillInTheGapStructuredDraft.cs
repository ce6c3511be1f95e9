namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// The JSON draft the model returns for a gap-fill task. It holds candidate items only; the
/// student page and solution are built from it by FillInTheGapStructuredDraftRenderer.
/// </summary>
public sealed class FillInTheGapStructuredDraft
{
    public string Title { get; set; } = string.Empty;

    public string StudentInstruction { get; set; } = string.Empty;

    public List<string> FocusItems { get; set; } = new();

    public List<FillInTheGapStructuredItemDraft> Items { get; set; } = new();

    public string DidacticRemarks { get; set; } = string.Empty;

    public List<string> ItemNotes { get; set; } = new();

    public string TeacherNotes { get; set; } = string.Empty;

    public List<string> Warnings { get; set; } = new();
}
