/*
 * Loads a candidate web import result for an existing context item.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IWebSourceRefreshService
{
    Task<WebImportResult> LoadCandidateAsync(
        ContextItem item,
        CancellationToken cancellationToken = default);
}
