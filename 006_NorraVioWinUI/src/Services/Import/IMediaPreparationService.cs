/*
 * CanPrepare checks a file path; PrepareAsync turns that path into an imported resource asset.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IMediaPreparationService
{
    bool CanPrepare(string filePath);

    Task<ImportedResourceAsset> PrepareAsync(
        string filePath,
        CancellationToken cancellationToken = default);
}
