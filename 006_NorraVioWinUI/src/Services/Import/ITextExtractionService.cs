/*
 * CanExtract screens a file path; ExtractAsync returns the same extraction type as the media
 * transcription services.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface ITextExtractionService
{
    bool CanExtract(
        string filePath);

    Task<ImportedResourceExtraction> ExtractAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
