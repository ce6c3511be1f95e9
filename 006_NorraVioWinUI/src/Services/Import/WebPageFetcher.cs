/*
 * Downloads one web page for import and keeps every hop away from addresses that the policy's
 * IsBlocked check flags. FetchAsync validates the address, resolves the host, sends a GET, and
 * follows up to five redirects by hand, checking each new target again. The connect callback
 * resolves the host a second time at connect time. Every outcome, including exceptions, is
 * returned as a WebFetchResult with an error category and a user-facing message.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace NorraVio.WinUI.Services.Import;

public sealed class WebFetchResult
{
    /// <summary>
    /// Success depends only on Error. Fail leaves Html empty, so Html is meaningful only when this
    /// is true.
    /// </summary>
    public bool Succeeded => Error==WebImportErrorCategory.None;
    public WebImportErrorCategory Error { get; init; }
    public string Message { get; init; } = "";
    public string Html { get; init; } = "";
    public Uri? FinalUri { get; init; }
    public string? ContentType { get; init; }
    public string? ETag { get; init; }
    public string? LastModified { get; init; }
}

public sealed class WebPageFetcher : IWebPageFetcher
{
    /// <summary>
    /// The body cap is 8 * 1024 * 1024 = 8,388,608 bytes. It is enforced while the body streams,
    /// not taken from Content-Length.
    /// </summary>
    private const int MaxBytes = 8 * 1024 * 1024; private readonly HttpClient _client; private readonly IWebFetchSecurityPolicy _policy;
    /// <summary>
    /// Automatic redirects are off so that each hop goes back through Validate and the address
    /// check in FetchAsync. Cookies and credentials are not sent. Hitting the 20-second Timeout is
    /// reported as RequestTimeout.
    /// </summary>
    public WebPageFetcher(IWebFetchSecurityPolicy policy) { _policy=policy; _client=new(new SocketsHttpHandler{AllowAutoRedirect=false,UseCookies=false,Credentials=null,ConnectCallback=ConnectCheckedAsync}){Timeout=TimeSpan.FromSeconds(20)}; _client.DefaultRequestHeaders.UserAgent.ParseAdd("NorraVio/1.0 (website source import)"); }
    // The connection to the page's host is made only to addresses checked in the same resolution; a proxy's own address is not checked.
    private static async ValueTask<Stream> ConnectCheckedAsync(SocketsHttpConnectionContext context,CancellationToken cancellationToken)
    {
        var addresses=await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host,cancellationToken);
        if(string.Equals(context.DnsEndPoint.Host,context.InitialRequestMessage.RequestUri?.IdnHost,StringComparison.OrdinalIgnoreCase) && (addresses.Length==0 || Array.Exists(addresses,WebFetchSecurityPolicy.IsBlocked))) throw new HttpRequestException("This website address points to a local or private network and cannot be imported.");
        var socket=new Socket(SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
        try { await socket.ConnectAsync(addresses,context.DnsEndPoint.Port,cancellationToken); return new NetworkStream(socket,ownsSocket:true); }
        catch { socket.Dispose(); throw; }
    }
    public async Task<WebFetchResult> FetchAsync(string address,CancellationToken cancellationToken=default)
    {
        if(!Uri.TryCreate(address.Trim(),UriKind.Absolute,out var uri)) return Fail(WebImportErrorCategory.InvalidUrl,"Enter a valid website address.");
        var validation=_policy.Validate(uri); if(validation.Error!=WebImportErrorCategory.None) return Fail(validation.Error,validation.Message);
        // The catch order matters. A cancel from the caller's token is matched first and becomes
        // Cancelled, so only other cancellations, such as the client Timeout, become
        // RequestTimeout. HttpRequestException is split by HttpRequestError into DNS failures and
        // other connection failures.
        try
        {
            for(int redirect=0; redirect<=5; redirect++)
            {
                // Resolving here lets a blocked host fail with a clear BlockedAddress result
                // before any request is sent. A failed lookup throws SocketException, which is
                // reported as NetworkUnavailable.
                var addresses=await Dns.GetHostAddressesAsync(uri.Host,cancellationToken);
                if(addresses.Length==0 || Array.Exists(addresses,WebFetchSecurityPolicy.IsBlocked)) return Fail(WebImportErrorCategory.BlockedAddress,"This website address points to a local or private network and cannot be imported.");
                using var request=new HttpRequestMessage(HttpMethod.Get,uri);
                // Reading only the headers leaves the body unread, so the loop below can stop at
                // MaxBytes instead of buffering the whole response.
                using var response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);
                var status=(int)response.StatusCode;
                // A 3xx without Location falls through to the error check below. A relative
                // Location is resolved against the current uri. Because redirect counts from 0 to
                // 5, six requests can be made, and a redirect on the sixth fails.
                if(status is>=300 and<400 && response.Headers.Location is{} location) { if(redirect==5) return Fail(WebImportErrorCategory.TooManyRedirects,"The website redirected too many times."); uri=location.IsAbsoluteUri?location:new Uri(uri,location); validation=_policy.Validate(uri); if(validation.Error!=WebImportErrorCategory.None) return Fail(validation.Error,validation.Message); continue; }
                if(!response.IsSuccessStatusCode) return Fail(WebImportErrorCategory.HttpError,$"The website returned an error ({(int)response.StatusCode}).");
                var type=response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
                if(type=="application/pdf") return Fail(WebImportErrorCategory.UnsupportedContentType,"This address points to a PDF document. Download or import it through the PDF source workflow.");
                if(type is not ("text/html" or "application/xhtml+xml" or "text/plain")) return Fail(WebImportErrorCategory.UnsupportedContentType,"The website did not return readable HTML content.");
                await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken); using var output=new MemoryStream(); var buffer=new byte[81920]; int read;
                // With full 81,920-byte reads, 102 reads hold 8,355,840 bytes. The 103rd read
                // would reach 8,437,760 bytes and fails, so nothing over the cap is kept.
                while((read=await stream.ReadAsync(buffer,cancellationToken))>0) { if(output.Length+read>MaxBytes) return Fail(WebImportErrorCategory.ResponseTooLarge,"The website response is too large to import."); output.Write(buffer,0,read); }
                // Bytes are always decoded as UTF-8, and any charset in Content-Type is not
                // consulted.
                var html=System.Text.Encoding.UTF8.GetString(output.ToArray()); if(string.IsNullOrWhiteSpace(html)) return Fail(WebImportErrorCategory.EmptyResponse,"The website returned no readable content.");
                // FinalUri is the uri after the last redirect. The ETag tag keeps its quotes, and
                // LastModified is written in round-trip "O" format.
                return new() { Html=html, FinalUri=uri, ContentType=type, ETag=response.Headers.ETag?.Tag, LastModified=response.Content.Headers.LastModified?.ToString("O") };
            }
            return Fail(WebImportErrorCategory.TooManyRedirects,"The website redirected too many times.");
        }
        catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){ return Fail(WebImportErrorCategory.Cancelled,"Website import was canceled."); }
        catch(TaskCanceledException){ return Fail(WebImportErrorCategory.RequestTimeout,$"The website did not respond in time. Check the address and try again later."); }
        catch(HttpRequestException ex) when(ex.HttpRequestError==HttpRequestError.NameResolutionError){ return Fail(WebImportErrorCategory.DnsFailure,"The website could not be reached. Check your internet connection and try again. NorraVio remains fully usable offline, but importing a new website requires a connection."); }
        catch(HttpRequestException){ return Fail(WebImportErrorCategory.ConnectionFailure,"The website could not be reached. The server may be temporarily unavailable, or the address may be incorrect."); }
        catch(System.Net.Sockets.SocketException){ return Fail(WebImportErrorCategory.NetworkUnavailable,"The website could not be reached. Check your internet connection and try again. NorraVio remains fully usable offline, but importing a new website requires a connection."); }
    }
    private static WebFetchResult Fail(WebImportErrorCategory error,string message)=>new(){Error=error,Message=message};
}
