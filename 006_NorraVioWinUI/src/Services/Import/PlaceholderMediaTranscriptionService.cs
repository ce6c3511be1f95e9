/*
 * Declines all media transcription: CanTranscribe answers false for every asset, and
 * TranscribeAsync ignores its prompt and returns an already-faulted task holding a
 * NotSupportedException.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class PlaceholderMediaTranscriptionService : IMediaTranscriptionService
{
    public bool CanTranscribe(ImportedResourceAsset asset) => false;

    public Task<ImportedResourceExtraction> TranscribeAsync(
        ImportedResourceAsset asset,
        string prompt,
        CancellationToken cancellationToken = default) =>
        Task.FromException<ImportedResourceExtraction>(
            new NotSupportedException("Media transcription is not implemented yet."));
}
