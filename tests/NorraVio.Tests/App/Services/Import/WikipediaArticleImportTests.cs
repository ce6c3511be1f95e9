/*
 * Checks Wikipedia import from recorded REST answers. WikipediaRestArticleParser turns the JSON
 * into an article. WikipediaImportCandidateFactory combines that article with a language into a
 * resource carrying extracted text and warnings. WikipediaSourceInformationReader reads the source
 * details back out of the resource's metadata JSON. One test instead drives
 * WikimediaCommonsService through CommonsHandler to inspect the query it sends.
 */
using System.Net;
using System.Text;
using NorraVio.WinUI.Services.Import;
using Xunit;

namespace NorraVio.Tests.App.Services.Import;

public sealed class WikipediaArticleImportTests
{
    /// <summary>
    /// A complete answer: page id, latest revision, licence, and HTML with a heading, a paragraph
    /// carrying a reference marker, and a reflist block.
    /// </summary>
    private const string RestAnswer = """
        {"id": 12345, "key": "Photosynthese", "title": "Photosynthese",
         "latest": {"id": 987654, "timestamp": "2026-11-02T08:15:00Z"},
         "content_model": "wikitext",
         "license": {"url": "https://creativecommons.org/licenses/by-sa/4.0/", "title": "Creative Commons Attribution-Share Alike 4.0", "id": "CC-BY-SA-4.0", "name": "CC BY-SA 4.0"},
         "html": "<h2>Ablauf</h2><p>Pflanzen nutzen Licht, um Zucker aufzubauen.<sup class=\"reference\">[1]</sup></p><div class=\"reflist\"><ol class=\"references\"><li>Lehrbuch Biologie</li></ol></div>"}
        """;

    [Fact]
    public void RestAnswer_BecomesAWikipediaSource_WithRevisionAndLicence()
    {
        var article = WikipediaRestArticleParser.Parse(RestAnswer);
        var german = WikipediaLanguage.Catalog.Single(language => language.Code == "de");

        var result = WikipediaImportCandidateFactory.Create(german, article);

        Assert.True(result.Succeeded, result.Message);
        var resource = result.Resource!;
        Assert.Equal("Photosynthese", resource.Title);
        Assert.Equal("https://de.wikipedia.org/wiki/Photosynthese", resource.OriginalFilePath);
        // Heading and paragraph become two lines joined by a newline; the [1] marker and the
        // reference list item are both gone.
        Assert.Equal("Ablauf\nPflanzen nutzen Licht, um Zucker aufzubauen.", resource.ExtractedText);
        Assert.Contains("Wikipedia references were excluded from the imported text.", resource.Warnings);

        // Source details are stored as JSON on the resource; reading them back shows that
        // language, revision, licence name and page id all survived.
        var source = WikipediaSourceInformationReader.Read(resource.SourceMetadataJson);
        Assert.True(source.IsWikipedia);
        Assert.Equal("de", source.LanguageCode);
        Assert.Equal(987654, source.RevisionId);
        Assert.Equal("CC BY-SA 4.0", source.LicenseName);
        Assert.Equal(12345, source.PageId);
    }

    [Fact]
    public void ReferencesList_WithoutReflistWrapper_IsLeftOutOfTheText()
    {
        // Here the reference list sits in an mw-references-wrap div with no reflist class, and it
        // must still be dropped.
        var article = WikipediaRestArticleParser.Parse("""{"key":"X","title":"X","html":"<p>Pflanzen nutzen Licht, um Zucker aufzubauen.</p><div class=\"mw-references-wrap\"><ol class=\"mw-references references\"><li>Lehrbuch Biologie</li></ol></div>"}""");

        var result = WikipediaImportCandidateFactory.Create(WikipediaLanguage.Catalog.Single(language => language.Code == "de"), article);

        Assert.Equal("Pflanzen nutzen Licht, um Zucker aufzubauen.", result.Resource!.ExtractedText);
    }

    [Fact]
    public void NestedListsAndQuotedParagraphs_AreImportedOnce()
    {
        // Nesting that could yield text twice: a paragraph inside a blockquote, and a list item
        // holding a sublist.
        var article = WikipediaRestArticleParser.Parse("""{"key":"X","title":"X","html":"<blockquote><p>Licht ist Leben.</p></blockquote><ul><li>Pflanzen<ul><li>Algen</li></ul></li></ul>"}""");

        var result = WikipediaImportCandidateFactory.Create(WikipediaLanguage.Catalog.Single(language => language.Code == "de"), article);

        // Each text appears once, one per line, with the outer item before the inner one.
        Assert.Equal("Licht ist Leben.\nPflanzen\nAlgen", result.Resource!.ExtractedText);
    }

    [Fact]
    public async Task CommonsSearch_WithAudioFilter_AsksForAudioFilesOnly()
    {
        var handler = new CommonsHandler();
        var service = new WikimediaCommonsService(new HttpClient(handler));

        var result = await service.SearchAsync(new WikimediaCommonsSearchRequest("Vogelstimmen", WikimediaCommonsMediaFilter.Audio));

        Assert.Null(result.Error);
        // The query is URL-encoded, so it is unescaped first; the audio filter must show up as
        // filetype:audio appended to the search term.
        Assert.Contains("srsearch=Vogelstimmen filetype:audio", Uri.UnescapeDataString(handler.RequestUri!.Query));
    }

    [Fact]
    public void RestAnswer_WithoutRevisionOrLicence_KeepsWarnings()
    {
        // Only key, title and html are present.
        var article = WikipediaRestArticleParser.Parse("""{"key":"X","title":"X","html":"<p>Ein kurzer, aber lesbarer Artikeltext.</p>"}""");

        Assert.Null(article.RevisionId);
        // Exactly two warnings are expected, in line with the test's name: one for the missing
        // revision and one for the missing licence.
        Assert.Equal(2, article.Warnings.Count);
    }

    private sealed class CommonsHandler : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }

        /// <summary>
        /// Records the request and answers 200 with an empty search list, so no network is used and
        /// the service sees zero results.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"query":{"search":[]}}""", Encoding.UTF8, "application/json") });
        }
    }
}
