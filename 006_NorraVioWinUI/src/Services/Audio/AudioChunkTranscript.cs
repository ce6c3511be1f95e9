/*
 * Holds the outcome of transcribing one audio chunk: the chunk itself, success with its text or an
 * error message, the provider and model that ran, the time it took, and any warnings.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

public sealed class AudioChunkTranscript
{
    public AudioChunk Chunk { get; set; } = new();
    public bool Success { get; set; }
    public string TranscriptText { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public string DiagnosticsId { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
