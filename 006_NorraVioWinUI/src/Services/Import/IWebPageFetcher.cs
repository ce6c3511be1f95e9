/*
 * Fetches an address string asynchronously; the result type is what IWebContentExtractor.Extract
 * takes.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWebPageFetcher
{
    Task<WebFetchResult> FetchAsync(
        string address,
        CancellationToken cancellationToken = default);
}
