/*
 * Mutable bag of display texts for one settings card, tagged with an AiPipelineKind; every text
 * starts as an empty string rather than null, and nothing here computes or checks them.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

public sealed class LocalModelSettingsCardViewModel
{
    public AiPipelineKind Kind { get; set; }
    public string Title { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public string StatusChip { get; set; } = string.Empty;
    public string FoundText { get; set; } = string.Empty;
    public string ModelText { get; set; } = string.Empty;
    public string OwnershipText { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public string ExplanationText { get; set; } = string.Empty;
}
