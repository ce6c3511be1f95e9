/*
 * Collects the transcription of one source audio file: the context item and file it came from, the
 * language, whether it was split automatically, the selected segments, the per-chunk results,
 * warnings and the merged text. CreatedAt defaults to the UTC time of construction.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

public sealed class AudioTranscriptResult
{
    public string SourceContextItemId { get; set; } = string.Empty;
    public string SourceAudioFileName { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool WasAutoChunked { get; set; }
    public List<AudioSegmentSelection> Segments { get; set; } = new();
    public List<AudioChunkTranscript> Chunks { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string MergedTranscript { get; set; } = string.Empty;
}
