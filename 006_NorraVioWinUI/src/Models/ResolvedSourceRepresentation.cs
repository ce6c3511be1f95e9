/*
 * Holds one source's title, attribution, optional original asset path and transcript text,
 * transcript review state and selected segment ids, plus audio and teacher-edit flags.
 */
namespace NorraVio.WinUI.Models;

public sealed class ResolvedSourceRepresentation
{
    public string SourceId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Attribution { get; set; } = "";
    public string? OriginalAssetPath { get; set; }
    public string? TranscriptText { get; set; }
    public string TranscriptReviewState { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a fresh instance can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<string> SelectedSegmentIds { get; set; } = Array.Empty<string>();
    public bool IsAudio { get; set; }
    public bool IsTeacherEditedTranscript { get; set; }
}
