/*
 * Declines all media preparation: CanPrepare answers false for every path, and PrepareAsync
 * returns an already-faulted task holding a NotSupportedException instead of throwing at the call.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class PlaceholderMediaPreparationService : IMediaPreparationService
{
    public bool CanPrepare(string filePath) => false;

    public Task<ImportedResourceAsset> PrepareAsync(
        string filePath,
        CancellationToken cancellationToken = default) =>
        Task.FromException<ImportedResourceAsset>(
            new NotSupportedException("Media preparation is not implemented yet."));
}
