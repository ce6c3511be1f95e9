/*
 * Checks an existing context item asynchronously and returns a refresh dispatch result.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IWebSourceRefreshDispatcher
{
    Task<WebSourceRefreshDispatchResult> CheckAsync(
        ContextItem item,
        CancellationToken cancellationToken = default);
}
