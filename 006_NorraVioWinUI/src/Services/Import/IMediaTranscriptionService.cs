/*
 * CanTranscribe screens an asset and TranscribeAsync extracts from it using a prompt. The asset
 * type is the one IMediaPreparationService.PrepareAsync returns.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IMediaTranscriptionService
{
    bool CanTranscribe(
        ImportedResourceAsset asset);

    Task<ImportedResourceExtraction> TranscribeAsync(
        ImportedResourceAsset asset,
        string prompt,
        CancellationToken cancellationToken = default);
}
