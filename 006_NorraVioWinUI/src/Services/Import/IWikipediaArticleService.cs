/*
 * Searches Wikipedia in a given language with a result limit, and loads an article by key in one
 * of three shapes: a web import result, an article contract, or a contract wrapped in a service
 * result.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IWikipediaArticleService
{
    Task<WikipediaSearchResult> SearchAsync(
        WikipediaLanguage language,
        string query,
        int limit,
        CancellationToken cancellationToken = default);

    Task<WebImportResult> GetArticleAsync(
        WikipediaLanguage language,
        string key,
        CancellationToken cancellationToken = default);

    Task<WikipediaArticleContract> GetArticleContractAsync(
        WikipediaLanguage language,
        string key,
        CancellationToken cancellationToken = default);

    Task<WikipediaArticleServiceResult> GetArticleContractResultAsync(
        WikipediaLanguage language,
        string key,
        CancellationToken cancellationToken = default);
}
