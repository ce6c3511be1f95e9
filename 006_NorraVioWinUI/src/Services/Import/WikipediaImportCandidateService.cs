/*
 * Decides whether a saved Wikipedia-sourced item is out of date. The stored provenance is first
 * validated by rebuilding the article URL from the language catalogue. The article is then fetched
 * again by page key and a fresh import candidate is built from it. The result is classified as
 * moved, unchanged, changed or revision-unavailable, with text compared by hash. Every path
 * returns a result that carries the stored provenance, and service errors map to matching states.
 */
namespace NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models;

public static class WikipediaOriginalUri
{
    public static bool TryCreate(WikipediaSourceInformation source, out Uri? uri)
    {
        uri = null;
        var language = WikipediaLanguage.Catalog.FirstOrDefault(x => x.Code == source.LanguageCode);
        // Refuses stored metadata whose edition host differs from the catalogue entry for its
        // language, so a link is only built for the catalogue's host for that language.
        if (language is null || source.EditionHost != language.Host || !SafeKey(source.PageKey)) return false;
        // The key is escaped as one path segment. For example, "Foo bar" becomes Foo%20bar, while
        // a key containing "/" has already been refused.
        return Uri.TryCreate("https://" + language.Host + "/wiki/" + Uri.EscapeDataString(source.PageKey!), UriKind.Absolute, out uri);
    }
    /// <summary>
    /// Checks the unescaped form, so encoded separators such as %2F, or a bare "." or "..", cannot
    /// turn the key into a different path.
    /// </summary>
    private static bool SafeKey(string? key) => !string.IsNullOrWhiteSpace(key) && !Uri.UnescapeDataString(key).Contains('/') && !Uri.UnescapeDataString(key).Contains('\\') && Uri.UnescapeDataString(key) is not ("." or "..");
}

public sealed class WikipediaRefreshCheckResult
{
    public WikipediaRefreshState State { get; init; }
    public WikipediaSourceInformation Current { get; init; } = new();
    public WikipediaArticleServiceResult? ServiceResult { get; init; }
    public ImportedResource? Candidate { get; init; }
}

public sealed class WikipediaSourceRefreshService
{
    private readonly IWikipediaArticleService _articles;
    public WikipediaSourceRefreshService(IWikipediaArticleService articles) { _articles = articles; }
    public async Task<WikipediaRefreshCheckResult> CheckAsync(ContextItem current, CancellationToken cancellationToken = default)
    {
        var stored = WikipediaSourceInformationReader.Read(current.MetadataJson);
        if (!stored.IsWikipedia || !WikipediaOriginalUri.TryCreate(stored, out _)) return new WikipediaRefreshCheckResult { State = WikipediaRefreshState.InvalidStoredMetadata, Current = stored };
        // First cannot fail here, because TryCreate above has already found this code in the
        // catalogue.
        var language = WikipediaLanguage.Catalog.First(x => x.Code == stored.LanguageCode);
        var service = await _articles.GetArticleContractResultAsync(language, stored.PageKey!, cancellationToken);
        if (!service.IsSuccess)
        {
            // Any error value not listed here collapses to Failed.
            var state = service.Error switch { WikipediaArticleServiceError.ArticleNotFound => WikipediaRefreshState.ArticleNotFound, WikipediaArticleServiceError.ArticleUnavailable => WikipediaRefreshState.ArticleUnavailable, WikipediaArticleServiceError.RateLimited => WikipediaRefreshState.RateLimited, WikipediaArticleServiceError.Cancelled => WikipediaRefreshState.Cancelled, _ => WikipediaRefreshState.Failed };
            return new WikipediaRefreshCheckResult { State = state, ServiceResult = service, Current = stored };
        }
        var created = WikipediaImportCandidateFactory.Create(language, service.Article!, ImportedResourcePlacement.Workspace);
        if (!created.Succeeded || created.Resource is null) return new WikipediaRefreshCheckResult { State = WikipediaRefreshState.Failed, ServiceResult = service, Current = stored };
        var candidate = created.Resource;
        // A page key or title that differs from the stored one means the article now resolves
        // under another identity. The candidate is still returned so the caller can offer it.
        if (!string.Equals(stored.PageKey, service.Article.PageKey, StringComparison.Ordinal) || !string.Equals(stored.CanonicalTitle, service.Article.CanonicalTitle, StringComparison.Ordinal))
            return new WikipediaRefreshCheckResult { State = WikipediaRefreshState.ArticleMoved, ServiceResult = service, Candidate = candidate, Current = stored };
        // The saved text is hashed with WebContentExtractor.ComputeHash and compared ordinally
        // with the candidate's ContentHash, so any difference counts; null saved text is hashed as
        // empty.
        bool textChanged = !string.Equals(WebContentExtractor.ComputeHash(current.ExtractedText ?? ""), candidate.WebPage!.ContentHash, StringComparison.Ordinal);
        // With revision ids on both sides, an equal id gives UnchangedRevision. A differing id
        // gives ChangedRevisionAndChangedText only when the text hash also differs, and otherwise
        // gives UnchangedRevision.
        if (stored.RevisionMetadataAvailable && service.Article.RevisionMetadataAvailable)
            return stored.RevisionId == service.Article.RevisionId
                ? new WikipediaRefreshCheckResult { State = WikipediaRefreshState.UnchangedRevision, ServiceResult = service, Candidate = candidate, Current = stored }
                : new WikipediaRefreshCheckResult { State = textChanged ? WikipediaRefreshState.ChangedRevisionAndChangedText : WikipediaRefreshState.UnchangedRevision, ServiceResult = service, Candidate = candidate, Current = stored };
        // Reached only when one side lacks revision metadata, so the final
        // RevisionUnavailableAndUnchangedText branch of the outer condition never applies.
        return new WikipediaRefreshCheckResult { State = !stored.RevisionMetadataAvailable || !service.Article.RevisionMetadataAvailable ? (textChanged ? WikipediaRefreshState.RevisionUnavailableAndChangedText : WikipediaRefreshState.RevisionUnavailableAndUnchangedText) : WikipediaRefreshState.RevisionUnavailableAndUnchangedText, ServiceResult = service, Candidate = candidate, Current = stored };
    }
}
