/*
 * Searches Wikimedia Commons with a request object, or fetches a single media entry by its file
 * title. Both calls accept an optional cancellation token.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWikimediaCommonsService
{
    Task<WikimediaCommonsSearchResult> SearchAsync(
        WikimediaCommonsSearchRequest request,
        CancellationToken cancellationToken = default);

    Task<WikimediaCommonsMediaResult> GetMediaAsync(
        string fileTitle,
        CancellationToken cancellationToken = default);
}
