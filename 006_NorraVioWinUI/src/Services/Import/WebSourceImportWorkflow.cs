/*
 * Turns a website address into a previewable ImportedResource. The workflow fetches the page and
 * passes the result to the extractor. The refresh service picks a saved address from a source's
 * metadata and reruns the same workflow. Failures carry the fetcher's error category and message
 * through unchanged.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class WebImportResult
{
    /// <summary>
    /// A result with no Resource counts as failed even when Error is None.
    /// </summary>
    public bool Succeeded => Resource!=null && Error==WebImportErrorCategory.None;
    public WebImportErrorCategory Error { get; init; }
    public string Message { get; init; } = "";
    public ImportedResource? Resource { get; init; }
    public static WebImportResult Failure(WebImportErrorCategory error,string message)=>new(){Error=error,Message=message};
}

public sealed class WebSourceImportWorkflow : IWebSourceImportWorkflow
{
    private readonly IWebPageFetcher _fetcher; private readonly IWebContentExtractor _extractor;
    public WebSourceImportWorkflow(IWebPageFetcher fetcher,IWebContentExtractor extractor) { _fetcher=fetcher; _extractor=extractor; }
    /// <summary>
    /// Blank input fails before any network call. The extractor gets the trimmed address as typed,
    /// not the redirected FinalUri.
    /// </summary>
    public async Task<WebImportResult> LoadPreviewAsync(string address,CancellationToken cancellationToken=default)
    { if(string.IsNullOrWhiteSpace(address)) return WebImportResult.Failure(WebImportErrorCategory.InvalidUrl,"Enter a website address."); var fetched=await _fetcher.FetchAsync(address.Trim(),cancellationToken); return fetched.Succeeded ? _extractor.Extract(fetched,address.Trim()) : WebImportResult.Failure(fetched.Error,fetched.Message); }
}

public sealed class WebSourceRefreshService : IWebSourceRefreshService
{
    private readonly IWebSourceImportWorkflow _workflow;
    public WebSourceRefreshService(IWebSourceImportWorkflow workflow){ _workflow=workflow; }
    /// <summary>
    /// Candidates are tried in order: CanonicalUri, then the item's FilePath, then OriginalUri. The
    /// first usable one wins.
    /// </summary>
    public Task<WebImportResult> LoadCandidateAsync(ContextItem item,CancellationToken cancellationToken=default)
    { if(!WebPageMetadata.TryRead(item.MetadataJson,out var metadata)) return Task.FromResult(WebImportResult.Failure(WebImportErrorCategory.InvalidUrl,"This website source has no usable saved address.")); var address=FirstUsable(metadata.CanonicalUri,item.FilePath,metadata.OriginalUri); return string.IsNullOrWhiteSpace(address) ? Task.FromResult(WebImportResult.Failure(WebImportErrorCategory.InvalidUrl,"This website source has no usable saved address.")) : _workflow.LoadPreviewAsync(address,cancellationToken); }
    /// <summary>
    /// Usable means absolute http or https with no user info. The method returns the Uri's
    /// normalized string, not the raw value.
    /// </summary>
    private static string? FirstUsable(params string?[] values) { foreach(var value in values) if(Uri.TryCreate(value,UriKind.Absolute,out var uri)&&(uri.Scheme=="http"||uri.Scheme=="https")&&string.IsNullOrEmpty(uri.UserInfo)) return uri.ToString(); return null; }
}
