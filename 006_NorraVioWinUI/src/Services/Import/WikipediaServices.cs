/*
 * Searches one Wikipedia edition and fetches a single article through its REST API, turns the
 * article HTML into plain text, and wraps it as an imported web resource with provenance JSON. A
 * search runs from SearchAsync through ParseSearchItems into a result that carries a ready-to-show
 * message. An article fetch goes through GetArticleContractResultAsync, which checks the language
 * and page key both before and after the request. GetArticleAsync then hands a successful contract
 * to WikipediaImportCandidateFactory. Request failures come back as error values, not exceptions,
 * and WikipediaProvenance merges its fields into an existing JSON object or starts a fresh one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using System.Net;
using NorraVio.WinUI.Models;
namespace NorraVio.WinUI.Services.Import;

public sealed record WikipediaSearchItem(string Key, string Title, string Description, string Excerpt);
public sealed class WikipediaSearchResult { public WebImportErrorCategory Error { get; init; } public List<WikipediaSearchItem> Items { get; init; } = new(); public string Message { get; init; } = ""; }
/// <summary>
/// One HttpClient is held for the service's lifetime and shared by search and article requests.
/// </summary>
public sealed class WikipediaArticleService : IWikipediaArticleService { private readonly HttpClient _client;
    /// <summary>
    /// A client passed in keeps its own User-Agent, and the default one is added only when none is
    /// set. The client created here times out after 20 seconds, which surfaces as a
    /// TaskCanceledException in the callers.
    /// </summary>
    public WikipediaArticleService(HttpClient? client = null) { _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; if(_client.DefaultRequestHeaders.UserAgent.Count==0) _client.DefaultRequestHeaders.UserAgent.ParseAdd("NorraVio/1.0 (Wikipedia article import; project contact unavailable)"); }
    /// <summary>
    /// The language is matched against the catalog by Code, so another instance with the same code
    /// passes. A query of fewer than two characters after trimming is rejected before any request.
    /// The limit is clamped, so 0 becomes 1 and 50 becomes 20. The first catch only handles caller
    /// cancellation, so an HttpClient timeout falls through to the TaskCanceledException branch and
    /// is reported as a timeout. With one result the message reads "1 Wikipedia article found."
    /// </summary>
    public async Task<WikipediaSearchResult> SearchAsync(WikipediaLanguage language, string query, int limit, CancellationToken cancellationToken = default) { var q=query?.Trim()??string.Empty; if (language is null || !WikipediaLanguage.Catalog.Any(x=>x.Code==language.Code) || q.Length<2) return new WikipediaSearchResult { Error=WebImportErrorCategory.InvalidUrl, Message="Enter at least two characters to search Wikipedia." }; try { var url=$"https://{language.Host}/w/rest.php/v1/search/page?q={Uri.EscapeDataString(q)}&limit={Math.Clamp(limit,1,20)}"; using var request=new HttpRequestMessage(HttpMethod.Get,url); request.Headers.Accept.ParseAdd("application/json"); using var response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken); if(!response.IsSuccessStatusCode) return new WikipediaSearchResult { Error=WebImportErrorCategory.HttpError, Message=response.StatusCode==System.Net.HttpStatusCode.TooManyRequests?"Wikipedia is temporarily limiting searches. Try again later.":$"Wikipedia search could not be completed ({(int)response.StatusCode})."}; using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)); var items=ParseSearchItems(doc.RootElement); return new WikipediaSearchResult { Items=items, Message=items.Count==0?"No matching Wikipedia articles were found.":$"{items.Count} Wikipedia article{(items.Count==1?"":"s")} found." }; } catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return new WikipediaSearchResult{Error=WebImportErrorCategory.Cancelled,Message="Wikipedia search was canceled."};} catch(TaskCanceledException){return new WikipediaSearchResult{Error=WebImportErrorCategory.NetworkUnavailable,Message="Wikipedia search timed out. Try again."};} catch(HttpRequestException){return new WikipediaSearchResult{Error=WebImportErrorCategory.NetworkUnavailable,Message="Wikipedia search is unavailable while offline. Previously imported articles remain available."};} catch(JsonException){return new WikipediaSearchResult{Error=WebImportErrorCategory.HttpError,Message="Wikipedia returned an unexpected search response."};} catch{return new WikipediaSearchResult{Error=WebImportErrorCategory.HttpError,Message="Wikipedia search could not be completed."};} }
    /// <summary>
    /// A missing or non-array "pages" property gives an empty list. When the key is blank, it is
    /// built from the title, so "Ada Lovelace" becomes "Ada_Lovelace". Entries without a title are
    /// dropped, and the description and excerpt may be null.
    /// </summary>
    internal static List<WikipediaSearchItem> ParseSearchItems(JsonElement root) { if(!root.TryGetProperty("pages",out var pages)||pages.ValueKind!=JsonValueKind.Array)return new(); var items=new List<WikipediaSearchItem>(); foreach(var p in pages.EnumerateArray()){var title=TryGetString(p,"title");var key=TryGetString(p,"key");if(string.IsNullOrWhiteSpace(key)&&!string.IsNullOrWhiteSpace(title))key=title.Replace(' ','_');if(!string.IsNullOrWhiteSpace(key)&&!string.IsNullOrWhiteSpace(title))items.Add(new WikipediaSearchItem(key,title,TryGetString(p,"description"),TryGetString(p,"excerpt")));}return items; }
    /// <summary>
    /// Returns null when the property is absent or is not a JSON string, for example a number or a
    /// JSON null.
    /// </summary>
    private static string? TryGetString(JsonElement element,string propertyName){if(!element.TryGetProperty(propertyName,out var value)||value.ValueKind!=JsonValueKind.String)return null;return value.GetString();}
    /// <summary>
    /// Every contract failure, whatever its kind, becomes the HttpError category, and only the
    /// message tells the kinds apart. The null-forgiving language is sound because success means
    /// the language already passed validation.
    /// </summary>
    public async Task<WebImportResult> GetArticleAsync(WikipediaLanguage language, string key, CancellationToken cancellationToken = default) { var result = await GetArticleContractResultAsync(language, key, cancellationToken); return result.IsSuccess ? WikipediaImportCandidateFactory.Create(language!, result.Article!) : WebImportResult.Failure(WebImportErrorCategory.HttpError, WikipediaArticleErrorPresenter.Message(result)); }
    /// <summary>
    /// Throws away the failure detail, so callers only see null for any error.
    /// </summary>
    public async Task<WikipediaArticleContract?> GetArticleContractAsync(WikipediaLanguage language, string key, CancellationToken cancellationToken = default) => (await GetArticleContractResultAsync(language,key,cancellationToken)).Article;
    /// <summary>
    /// The order of checks is: language, requested key, HTTP status, body parse, returned key, HTML
    /// presence, content model. Each gives its own error, and only a contract passing all of them
    /// is a success.
    /// </summary>
    public async Task<WikipediaArticleServiceResult> GetArticleContractResultAsync(WikipediaLanguage language, string key, CancellationToken cancellationToken = default)
    {
        if(language is null || !WikipediaLanguage.Catalog.Any(x=>x.Code==language.Code))
            return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.InvalidLanguage);
        // The key is checked before the URL is built, so a path-like key never causes a request.
        if(!IsSafePageIdentity(key))
            return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.InvalidArticleIdentity);
        try
        {
            using var response=await _client.GetAsync($"https://{language.Host}/w/rest.php/v1/page/{Uri.EscapeDataString(key)}/with_html",cancellationToken);
            // Retry-After is kept only in its delta-seconds form. A header given as a date leaves
            // RetryAfter null.
            if(!response.IsSuccessStatusCode)
                return WikipediaArticleServiceResult.Failure((response.StatusCode) switch
                {
                    System.Net.HttpStatusCode.NotFound=>WikipediaArticleServiceError.ArticleNotFound,
                    System.Net.HttpStatusCode.Gone=>WikipediaArticleServiceError.ArticleUnavailable,
                    System.Net.HttpStatusCode.TooManyRequests=>WikipediaArticleServiceError.RateLimited,
                    _=>WikipediaArticleServiceError.HttpError
                },response.StatusCode,response.Headers.RetryAfter?.Delta);
            WikipediaArticleContract article;
            // Only a JsonException is reported as a malformed response. Any other exception from
            // the parser reaches the outer catch-all as UnexpectedFailure.
            try { article = WikipediaRestArticleParser.Parse(await response.Content.ReadAsStringAsync(cancellationToken)); }
            catch(JsonException) { return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.MalformedResponse,response.StatusCode); }
            // The server's page key is checked again because the factory uses it to build the
            // canonical article URL.
            if(!IsSafePageIdentity(article.PageKey)) return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.InvalidArticleIdentity,response.StatusCode);
            if(string.IsNullOrWhiteSpace(article.Html)) return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.MissingArticleHtml,response.StatusCode);
            // A missing content model is accepted. Any stated model other than "wikitext" or
            // "html" is refused.
            if(article.ContentModel is not null and not ("wikitext" or "html")) return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.UnsupportedContentModel,response.StatusCode);
            return WikipediaArticleServiceResult.Success(article);
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.Cancelled);}
        catch(TaskCanceledException){return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.RequestTimeout);}
        catch(HttpRequestException){return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.TransportFailure);}
        catch { return WikipediaArticleServiceResult.Failure(WikipediaArticleServiceError.UnexpectedFailure); }
    }
    /// <summary>
    /// Percent escapes are decoded once before checking, so "a%2Fb" decodes to "a/b" and is
    /// rejected just like a literal slash. Keys that are exactly "." or ".." are refused as well.
    /// </summary>
    private static bool IsSafePageIdentity(string? key)
    {
        if(string.IsNullOrWhiteSpace(key))return false;
        var decoded=Uri.UnescapeDataString(key);
        return !decoded.Contains('/')&&!decoded.Contains('\\')&&decoded!="."&&decoded!="..";
    }
}

/// <summary>
/// Built only through Success and Failure. A success always has an Article and no Error, and a
/// failure always has an Error and no Article.
/// </summary>
public sealed class WikipediaArticleServiceResult
{
    private WikipediaArticleServiceResult(bool success,WikipediaArticleContract? article,WikipediaArticleServiceError? error,System.Net.HttpStatusCode? status,TimeSpan? retry){IsSuccess=success;Article=article;Error=error;HttpStatusCode=status;RetryAfter=retry;}
    public bool IsSuccess { get; }
    public WikipediaArticleContract? Article { get; }
    public WikipediaArticleServiceError? Error { get; }
    public System.Net.HttpStatusCode? HttpStatusCode { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// A null article throws instead of producing a success without content.
    /// </summary>
    public static WikipediaArticleServiceResult Success(WikipediaArticleContract article)=>new(true,article??throw new ArgumentNullException(nameof(article)),null,null,null);
    /// <summary>
    /// The status and the retry delay are optional, so pre-request failures such as InvalidLanguage
    /// carry neither.
    /// </summary>
    public static WikipediaArticleServiceResult Failure(WikipediaArticleServiceError error,System.Net.HttpStatusCode? status=null,TimeSpan? retry=null)=>new(false,null,error,status,retry);
}
/// <summary>
/// The references flag is read before the removal pass, because that pass deletes the reference
/// lists and the check would then always be false. Only block elements are joined, one per line, so
/// text outside h2, h3, p, li, blockquote or tr never reaches the import. Each of them gives only the
/// text that is not inside a nested one, so a nested list or a quoted paragraph is imported once.
/// Fewer than 20 characters of kept text is treated as an empty article. The same warnings list is
/// shared by the resource and its extraction record, so warnings added later show in both.
/// </summary>
public static class WikipediaImportCandidateFactory { public static WebImportResult Create(WikipediaLanguage language,WikipediaArticleContract article,ImportedResourcePlacement placement=ImportedResourcePlacement.Workspace){var parser=new HtmlParser();var doc=parser.ParseDocument(article.Html);bool references=doc.QuerySelector(".reflist,ol.references,[data-mw-section-id='References']")!=null;foreach(var node in doc.QuerySelectorAll("script,style,sup,.mw-editsection,.reflist,ol.references,.navbox,.catlinks,.authority-control,.reference"))node.Remove();var blocks="h2,h3,p,li,blockquote,tr";var text=string.Join("\n",doc.QuerySelectorAll(blocks).Select(x=>string.Concat(x.Descendants<IText>().Where(t=>t.ParentElement?.Closest(blocks)==x).Select(t=>t.Data)).Trim()).Where(x=>x.Length>0));if(text.Length<20) return WebImportResult.Failure(WebImportErrorCategory.NoReadableContent,"Wikipedia returned no readable article content.");var url="https://"+language.Host+"/wiki/"+Uri.EscapeDataString(article.PageKey);var retrieved=DateTime.UtcNow;var hash=WebContentExtractor.ComputeHash(text);var r=new ImportedResource{Title=article.CanonicalTitle,OriginalFileName=article.CanonicalTitle,OriginalFilePath=url,Kind=ImportedResourceKind.WebPage,Type=ImportedResourceType.Source,Placement=placement,Sensitivity=ImportedResourceSensitivity.TeacherMaterial,Status=ImportedResourceStatus.Extracted,ExtractedText=text,TranscriptText="",WebPage=new WebPageSourceMetadata{OriginalUri=url,CanonicalUri=url,RetrievedAtUtc=retrieved,ContentHash=hash,ExtractionStrategy="WikipediaRestHtml",ExtractionQuality="Reliable"},SourceMetadataJson=WikipediaProvenance.Create(null,language,article,url,hash,retrieved)};r.Warnings.AddRange(article.Warnings);if(references) r.Warnings.Add("Wikipedia references were excluded from the imported text.");r.Extractions.Add(new ImportedResourceExtraction{ResourceId=r.Id,Method="Wikipedia REST HTML",ResultText=text,Warnings=r.Warnings});return new WebImportResult{Resource=r};}}

/// <summary>
/// Records where an imported article came from as a flat JSON object, stored in the resource's
/// SourceMetadataJson.
/// </summary>
public static class WikipediaProvenance
{
    /// <summary>
    /// Delegates the shared fields to the string-based overload, then parses that output again to
    /// add fields only a full contract has. Revision id and timestamp are passed as strings, with
    /// the timestamp in round-trip "O" format.
    /// </summary>
    public static string Create(string? existing,WikipediaLanguage language,WikipediaArticleContract article,string canonicalUrl,string hash,DateTime retrievedAt)
    {
        var p=Create(existing,language,article.PageKey,article.CanonicalTitle,canonicalUrl,article.RevisionId?.ToString(),article.RevisionTimestampUtc?.ToString("O"),article.LicenseId,article.LicenseName,article.LicenseReference,retrievedAt);
        var o=Parse(p);
        o["wikipediaPageId"]=article.PageId;
        o["wikipediaRevisionMetadataAvailable"]=article.RevisionMetadataAvailable;
        o["wikipediaLicenseMetadataAvailable"]=article.LicenseMetadataAvailable;
        // The stored retrieval time uses the culture-independent "O" format. The attribution text
        // uses a culture-dependent short date instead.
        o["wikipediaRetrievedAtUtc"]=retrievedAt.ToString("O");
        o["wikipediaContentHash"]=hash;
        o["wikipediaExtractionStrategy"]="WikipediaRestHtml";
        return o.ToJsonString();
    }
    /// <summary>
    /// Overwrites the listed keys in the existing object and keeps any other keys it already holds.
    /// Null arguments are written as JSON nulls, not left out.
    /// </summary>
    public static string Create(string? existing,WikipediaLanguage language,string key,string title,string canonicalUrl,string? revisionId,string? revisionTimestamp,string? licenceId,string? licenceName,string? licenceReference,DateTime retrievedAt)
    {
        var o=Parse(existing);
        o["webSourceProvider"]="Wikipedia";
        o["wikipediaLanguageCode"]=language.Code;
        o["wikipediaEditionHost"]=language.Host;
        o["wikipediaPageKey"]=key;
        o["wikipediaCanonicalTitle"]=title;
        o["wikipediaCanonicalUrl"]=canonicalUrl;
        o["wikipediaRevisionId"]=revisionId;
        o["wikipediaRevisionTimestampUtc"]=revisionTimestamp;
        o["wikipediaLicenseId"]=licenceId;
        o["wikipediaLicenseName"]=licenceName;
        o["wikipediaLicenseReference"]=licenceReference;
        // Attribution is marked as required only when a licence name is present.
        o["sourceAttributionRequired"]=!string.IsNullOrWhiteSpace(licenceName);
        // Always false, because the factory strips reference lists and sup elements before
        // extracting text.
        o["referencesIncludedInExtractedText"]=false;
        o["wikipediaAttributionText"]=Attribution(title,language.DisplayName,revisionId,retrievedAt,licenceName);
        return o.ToJsonString();
    }
    /// <summary>
    /// A missing key, a non-object or unparsable JSON all give false.
    /// </summary>
    public static bool IsWikipedia(string? json) => Parse(json)["webSourceProvider"]?.ToString()=="Wikipedia";
    /// <summary>
    /// For example, title "Ada Lovelace", language "English" and revision "123" give "Source: “Ada
    /// Lovelace”, English Wikipedia, revision 123, retrieved " plus the short date, a line break,
    /// then either the licence sentence or the no-licence notice.
    /// </summary>
    public static string Attribution(string title,string language,string? revision,DateTime retrieved,string? licence)=>$"Source: “{title}”, {language} Wikipedia{(string.IsNullOrWhiteSpace(revision)?"":", revision "+revision)}, retrieved {retrieved:d}.\n{(string.IsNullOrWhiteSpace(licence)?"Licence information was not available in the imported response.":"Licence: "+licence+". Contributors are listed in the article history.")}";
    private static JsonObject Parse(string? json)
    {
        // A blank input starts a new, empty object.
        if(string.IsNullOrWhiteSpace(json))return new();
        var trimmed=json.AsSpan().Trim();
        // A cheap brace check skips parsing for arrays and scalars, which would otherwise not
        // yield an object.
        if(trimmed.Length<2||trimmed[0]!='{'||trimmed[trimmed.Length-1]!='}')return new();
        try
        {
            // Non-object results fall back to an empty object.
            return JsonNode.Parse(json) as JsonObject??new();
        }
        catch(JsonException)
        {
            // Invalid JSON is replaced by an empty object, so its old content is not carried into
            // the merged result.
            return new();
        }
    }
}
