/*
 * Holds the extracted content for one context item: its text, an optional transcript, preview and
 * summary, a token estimate, a content kind that defaults to "Unknown", and creation and update
 * times.
 */
namespace NorraVio.WinUI.Models;

public sealed class ContextItemData
{
    public string Id { get; set; } = string.Empty;
    public string ContextItemId { get; set; } = string.Empty;
    public string ExtractedText { get; set; }
    public string? TranscriptText { get; set; }
    public string? ExtractedPreview { get; set; }
    public string? Summary { get; set; }
    public int TokenEstimate { get; set; }
    public string ContentKind { get; set; } = "Unknown";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
