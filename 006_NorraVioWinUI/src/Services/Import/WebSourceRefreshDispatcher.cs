/*
 * Routes a refresh check for a saved context item. Items whose metadata is recognised as Wikipedia
 * provenance go to the Wikipedia refresh service, and every other item goes to the generic web
 * refresh service. The outcome is wrapped in one result type whose flags tell callers which branch
 * ran.
 */
namespace NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.Models;

public sealed class WebSourceRefreshDispatchResult
{
    public bool IsWikipedia { get; init; }
    public bool IsInvalidWikipediaSource { get; init; }
    public WikipediaRefreshCheckResult? Wikipedia { get; init; }
    public WebImportResult? Generic { get; init; }
}

public sealed class WebSourceRefreshDispatcher : IWebSourceRefreshDispatcher
{
    private readonly WikipediaSourceRefreshService _wikipedia; private readonly IWebSourceRefreshService _generic;
    public WebSourceRefreshDispatcher(WikipediaSourceRefreshService wikipedia, IWebSourceRefreshService generic) { _wikipedia = wikipedia; _generic = generic; }
    public async Task<WebSourceRefreshDispatchResult> CheckAsync(ContextItem item, CancellationToken cancellationToken = default)
    {
        if (WikipediaProvenance.IsWikipedia(item.MetadataJson))
        {
            var check = await _wikipedia.CheckAsync(item, cancellationToken);
            // IsInvalidWikipediaSource lifts the stored-metadata failure out of the check, so
            // callers need not inspect Wikipedia.State themselves.
            return new WebSourceRefreshDispatchResult { IsWikipedia = true, IsInvalidWikipediaSource = check.State == WikipediaRefreshState.InvalidStoredMetadata, Wikipedia = check };
        }
        return new WebSourceRefreshDispatchResult { Generic = await _generic.LoadCandidateAsync(item, cancellationToken) };
    }
}
