/*
 * Each test imports a web or Wikipedia source into the Context Manager and then changes the page
 * being served. It then either loads a refresh candidate and writes its text into the item, or
 * checks the article revision and applies the replacement. Finally it reloads the item from the
 * teaching database to confirm the new text was saved. The page table is shared by the test body
 * and the background serve loop.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Tests.Support;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Import;
using NorraVio.WinUI.ViewModels;
using Xunit;

namespace NorraVio.Tests.App.Services.Import;

/// <summary>
/// A website and a Wikipedia source imported into the Context Manager, then refreshed and replaced
/// as the source details window does, and read back from the teaching database. The pages are
/// served from 127.0.0.1: every request of the app's HttpClient is sent there, and the website
/// fetcher (which refuses loopback addresses by design) is swapped for a plain GET through it.
/// </summary>
public sealed class SourceRefreshTests : IDisposable
{
    /// <summary>
    /// Maps a request path to its content type and body. Tests replace an entry between import and
    /// refresh, and any path not in the table gets a 404.
    /// </summary>
    private readonly Dictionary<string, (string Type, string Body)> _pages = new();
    private readonly HttpListener _listener = new();
    private readonly HttpClient _client;
    private readonly AppServices _app;

    public SourceRefreshTests()
    {
        // The listener is started before the client and app exist. The serve loop runs unawaited
        // for the life of the instance.
        var port = LlamaServerStandInProcess.ReserveLoopbackPort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = ServeAsync();
        _client = new HttpClient(new ToLoopback(port));
        // One client instance is registered both on its own and inside the fetcher, so every
        // request the app makes goes through the loopback handler.
        _app = new AppServices(configure: services =>
        {
            services.AddSingleton(_client);
            services.AddSingleton<IWebPageFetcher>(new PlainFetcher(_client));
        });
    }

    public void Dispose()
    {
        // The app is disposed first. Closing the listener then makes the pending GetContextAsync
        // throw, which ends the serve loop, and the client is disposed last.
        _app.Dispose();
        _listener.Close();
        _client.Dispose();
    }

    [Fact]
    public async Task WebsiteRefresh_ReplacedTextIsStoredWithTheItem()
    {
        _pages["/artikel"] = ("text/html", Page("Pflanzen nutzen Licht."));
        // The host is rewritten by the handler, so only the /artikel path decides which page is
        // served.
        var item = Import((await _app.Get<IWebSourceImportWorkflow>().LoadPreviewAsync("https://schule.example/artikel")).Resource!);
        _pages["/artikel"] = ("text/html", Page("Pflanzen bauen mit Licht Zucker auf."));

        var result = await _app.Get<IWebSourceRefreshService>().LoadCandidateAsync(item);

        Assert.True(result.Succeeded, result.Message);
        // HasTeacherEdits is read before MetadataJson is overwritten, because the merge needs the
        // flag from the old metadata.
        var edited = WebPageMetadata.HasTeacherEdits(item.MetadataJson);
        item.ExtractedText = result.Resource!.ExtractedText;
        item.FilePath = result.Resource.OriginalFilePath;
        item.MetadataJson = WebPageMetadata.MergeRefresh(item.MetadataJson, result.Resource.WebPage, DateTime.UtcNow, edited);
        _app.Get<ContextManagerService>().PersistUpdatedItemWithData(item);
        // Reload reads from storage, so this checks the saved text and not the in-memory item.
        Assert.Contains("Zucker", Reload(item).ExtractedText);
    }

    [Fact]
    public async Task WikipediaRefresh_AppliedRevisionIsStoredWithTheItem()
    {
        var german = WikipediaLanguage.Catalog.Single(language => language.Code == "de");
        // The JSON served here carries revision 1; the later revision 2 with new text is what the
        // refresh check detects.
        _pages["/w/rest.php/v1/page/Photosynthese/with_html"] = ("application/json", Article(1, "Pflanzen nutzen Licht."));
        var article = await _app.Get<IWikipediaArticleService>().GetArticleAsync(german, "Photosynthese");
        var item = Import(article.Resource!);
        _pages["/w/rest.php/v1/page/Photosynthese/with_html"] = ("application/json", Article(2, "Pflanzen bauen mit Licht Zucker auf."));

        var check = await _app.Get<WikipediaSourceRefreshService>().CheckAsync(item);

        // Both the revision id and the text changed between the two fetches, which gives the
        // combined state.
        Assert.Equal(WikipediaRefreshState.ChangedRevisionAndChangedText, check.State);
        Assert.True(_app.Get<WikipediaSourceRefreshApplyService>().Apply(item, check, WikipediaRefreshDecision.ReplaceWithWikipediaVersion));
        var stored = Reload(item);
        Assert.Contains("Zucker", stored.ExtractedText);
        // The stored metadata must carry the applied revision, 2, and not the imported one.
        Assert.Equal(2, WikipediaSourceInformationReader.Read(stored.MetadataJson).RevisionId);
    }

    private ContextItem Import(ImportedResource resource)
    {
        var contextManager = _app.Get<ContextManagerViewModel>();
        // Added to the default target. The result is non-null for these resources, hence the
        // null-forgiving operator.
        return contextManager.AddImportedResourceToTarget(resource, contextManager.GetDefaultAddTarget())!;
    }

    private ContextItem Reload(ContextItem item)
        => _app.Get<ContextManagerService>().GetPersistedItemsByScope(item.ScopeKind, item.ScopeId).Single(stored => stored.Id == item.Id);

    private static string Page(string text)
        => $"<html lang=\"de\"><head><title>Photosynthese</title></head><body><article><h1>Photosynthese</h1><p>{text}</p></article></body></html>";

    private static string Article(int revision, string text)
        => $$"""{"id": 12345, "key": "Photosynthese", "title": "Photosynthese", "latest": {"id": {{revision}}, "timestamp": "2026-11-02T08:15:00Z"}, "license": {"url": "https://creativecommons.org/licenses/by-sa/4.0/", "title": "CC BY-SA 4.0"}, "html": "<p>{{text}}</p>"}""";

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Requests are handled one at a time. Any exception here, such as the one raised when
            // the listener is closed, ends the loop.
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var found = _pages.TryGetValue(context.Request.Url!.AbsolutePath, out var page);
            context.Response.StatusCode = found ? 200 : 404;
            // The charset is declared as UTF-8 because the body below is encoded with UTF-8.
            context.Response.ContentType = found ? page.Type + "; charset=utf-8" : "text/plain";
            var body = Encoding.UTF8.GetBytes(found ? page.Body : "not found");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>Sends every request, whatever its host, to the pages served on 127.0.0.1.</summary>
    private sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Scheme, host and port are replaced while path and query are kept, so an https
            // address on any host becomes an http request to the listener's port.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class PlainFetcher(HttpClient client) : IWebPageFetcher
    {
        public async Task<WebFetchResult> FetchAsync(string address, CancellationToken cancellationToken = default)
        {
            using var response = await client.GetAsync(address, cancellationToken);
            // FinalUri is set to the requested address and ContentType is always text/html,
            // whatever the server answered. The status code is not checked.
            return new WebFetchResult { Html = await response.Content.ReadAsStringAsync(cancellationToken), FinalUri = new Uri(address), ContentType = "text/html" };
        }
    }
}
