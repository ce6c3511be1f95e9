/*
 * One asynchronous call turns an audio transcription request into a chunk transcript; cancellation
 * is optional.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Audio;

public interface IAudioTranscriptionEngine
{
    Task<AudioChunkTranscript> TranscribeAsync(
        AudioTranscriptionRequest request,
        CancellationToken cancellationToken = default);
}
