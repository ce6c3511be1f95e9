/*
 * Searches Wikimedia Commons for files and turns one chosen file's metadata into a checked import
 * record, which can then be written out as provenance JSON. SearchAsync and GetMediaAsync both
 * call the Commons query API through the one shared HttpClient. Each maps every failure to a
 * WikimediaCommonsError in its result instead of throwing. GetMediaAsync needs a title starting
 * with "File:", such as a search item's FileTitle, and applies the WikimediaCommonsPolicy checks
 * in order: MIME type, download host, licence, creator for CC BY, then size. The resulting
 * contract goes with a local file name and SHA-256 into WikimediaCommonsProvenance.Create.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Import;
public sealed record WikimediaCommonsSearchItem(long PageId, string FileTitle, string DisplayTitle, string? Description);
/// <summary>
/// Items defaults to an empty array, so callers can enumerate it even when Error is set; Message is
/// filled only for an invalid query.
/// </summary>
public sealed class WikimediaCommonsSearchResult { public IReadOnlyList<WikimediaCommonsSearchItem> Items { get; init; } = Array.Empty<WikimediaCommonsSearchItem>(); public WikimediaCommonsError? Error { get; init; } public string Message { get; init; } = ""; }
public sealed record WikimediaCommonsLicenceInfo(string Id, string Name, Uri Reference);
public sealed class WikimediaCommonsMediaContract {
 public required long PageId { get; init; } public required string FileTitle { get; init; } public required string DisplayTitle { get; init; }
 public required Uri CommonsPageUri { get; init; } public required Uri DownloadUri { get; init; } public required string MimeType { get; init; }
 public required WikimediaCommonsMediaKind MediaKind { get; init; } public required long FileSizeBytes { get; init; } public required WikimediaCommonsLicenceInfo Licence { get; init; }
 public required string Attribution { get; init; } public string? Creator { get; init; } public string? Description { get; init; } public string? WikimediaSha1 { get; init; }
}
/// <summary>
/// GetMediaAsync sets either Media or Error, never both, so Succeeded is true exactly when a
/// contract came back.
/// </summary>
public sealed class WikimediaCommonsMediaResult { public WikimediaCommonsMediaContract? Media { get; init; } public WikimediaCommonsError? Error { get; init; } public bool Succeeded => Media is not null && Error is null; }
public static class WikimediaCommonsPolicy {
 /// <summary>
 /// 209,715,200 is 200 × 1024 × 1024 bytes, and a file of exactly this size still passes the check
 /// in GetMediaAsync.
 /// </summary>
 public const long MaximumFileSizeBytes = 209_715_200;
 /// <summary>
 /// Matching is case-insensitive on the whole trimmed name, so "cc by 4.0" matches but a name with
 /// extra words after the version does not.
 /// </summary>
 private static readonly HashSet<string> Licences = new(StringComparer.OrdinalIgnoreCase){"Public domain","CC0 1.0","CC BY 2.0","CC BY 2.5","CC BY 3.0","CC BY 4.0","CC BY-SA 2.0","CC BY-SA 2.5","CC BY-SA 3.0","CC BY-SA 4.0"};
 /// <summary>
 /// Only https with no user info is accepted, on commons.wikimedia.org or a subdomain of
 /// wikimedia.org; upload.wikimedia.org passes, while bare wikimedia.org and notwikimedia.org fail
 /// because of the leading dot.
 /// </summary>
 public static bool IsSafeDownloadUri(Uri uri) => uri is { Scheme: "https" } && string.IsNullOrEmpty(uri.UserInfo) && (uri.Host.Equals("commons.wikimedia.org", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".wikimedia.org", StringComparison.OrdinalIgnoreCase));
 /// <summary>
 /// The comparison is exact and case-sensitive, so "image/JPEG" is not supported.
 /// </summary>
 public static bool IsSupported(string mime) => mime is "image/jpeg" or "image/png" or "image/webp" or "audio/wav" or "audio/ogg" or "audio/mpeg" or "video/mp4" or "video/webm" or "application/pdf";
 public static bool IsSupportedLicence(string name) => !string.IsNullOrWhiteSpace(name) && Licences.Contains(name.Trim());
}
public sealed class WikimediaCommonsService : IWikimediaCommonsService {
 private readonly HttpClient _client;
 /// <summary>
 /// A supplied client is used as given; only the default one gets the 20-second timeout, and the
 /// User-Agent is added only when none is set.
 /// </summary>
 public WikimediaCommonsService(HttpClient? client = null) { _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) }; if (_client.DefaultRequestHeaders.UserAgent.Count == 0) _client.DefaultRequestHeaders.UserAgent.ParseAdd("NorraVio/1.0 (Wikimedia Commons import)"); }
  public async Task<WikimediaCommonsSearchResult> SearchAsync(WikimediaCommonsSearchRequest request, CancellationToken cancellationToken = default) {
   // The length is checked after trimming, so " a " counts as one character and is rejected.
   if (string.IsNullOrWhiteSpace(request.Query) || request.Query.Trim().Length < 2) return new WikimediaCommonsSearchResult { Error = WikimediaCommonsError.InvalidQuery, Message = "Enter at least two characters to search Wikimedia Commons." };
   // An HttpClient timeout surfaces as TaskCanceledException, which derives from
   // OperationCanceledException, so a timeout is reported as Cancelled rather than
   // TransportFailure.
   try {
    // The chosen media kind is added as a search keyword, so Commons returns only files of that kind.
    var encoded = Uri.EscapeDataString(request.Query.Trim() + request.Filter switch { WikimediaCommonsMediaFilter.Images => " filetype:bitmap", WikimediaCommonsMediaFilter.Audio => " filetype:audio", WikimediaCommonsMediaFilter.Video => " filetype:video", WikimediaCommonsMediaFilter.PdfDocuments => " filemime:application/pdf", _ => "" });
    // srnamespace=6 limits results to File pages, and the limit is clamped to 1..20, so 50 becomes
    // 20 and 0 becomes 1.
    var url = $"https://commons.wikimedia.org/w/api.php?action=query&format=json&list=search&srnamespace=6&srlimit={Math.Clamp(request.Limit,1,20)}&srsearch={encoded}";
    using var response = await _client.GetAsync(url, cancellationToken);
    // HTTP 429 becomes RateLimited; every other non-success status is a TransportFailure.
    if (!response.IsSuccessStatusCode) return new WikimediaCommonsSearchResult { Error = response.StatusCode == HttpStatusCode.TooManyRequests ? WikimediaCommonsError.RateLimited : WikimediaCommonsError.TransportFailure };
     using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
     // A missing "query", "search", "pageid" or "title" throws and ends in MalformedResponse.
     // DisplayTitle removes every "File:" occurrence regardless of case, and the snippet is kept
     // unchanged.
     var items = document.RootElement.GetProperty("query").GetProperty("search").EnumerateArray().Select(x => new WikimediaCommonsSearchItem(x.GetProperty("pageid").GetInt64(), x.GetProperty("title").GetString()??"", (x.GetProperty("title").GetString()??"").Replace("File:","",StringComparison.OrdinalIgnoreCase), x.TryGetProperty("snippet", out var s)?s.GetString():null)).ToList();
    return new WikimediaCommonsSearchResult { Items = items };
   } catch (OperationCanceledException) { return new WikimediaCommonsSearchResult { Error = WikimediaCommonsError.Cancelled }; }
   catch (HttpRequestException) { return new WikimediaCommonsSearchResult { Error = WikimediaCommonsError.TransportFailure }; }
   catch { return new WikimediaCommonsSearchResult { Error = WikimediaCommonsError.MalformedResponse }; }
  }

  public async Task<WikimediaCommonsMediaResult> GetMediaAsync(string fileTitle, CancellationToken cancellationToken = default) {
   // The "File:" prefix check is what keeps fileTitle[5..] below in range.
   if (string.IsNullOrWhiteSpace(fileTitle) || !fileTitle.StartsWith("File:", StringComparison.OrdinalIgnoreCase) || fileTitle.Contains('\n')) return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.InvalidFileIdentity};
   try {
    var url = "https://commons.wikimedia.org/w/api.php?action=query&format=json&prop=imageinfo&iiprop=url|size|mime|sha1|extmetadata&titles="+Uri.EscapeDataString(fileTitle);
    // Only an HTTP 404 becomes NotFound here; a missing file inside a successful reply is caught
    // by the "missing" check further down.
    using var response = await _client.GetAsync(url, cancellationToken); if(!response.IsSuccessStatusCode) return new WikimediaCommonsMediaResult{Error=response.StatusCode==HttpStatusCode.NotFound?WikimediaCommonsError.NotFound:WikimediaCommonsError.TransportFailure};
     using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
     // Only one title is requested, so the first page is the one asked for; an empty "pages"
     // object makes First throw, giving MalformedResponse.
     var page = document.RootElement.GetProperty("query").GetProperty("pages").EnumerateObject().Select(x=>x.Value).First();
     if (page.TryGetProperty("missing", out _)) return new WikimediaCommonsMediaResult { Error = WikimediaCommonsError.NotFound };
     // A page without "imageinfo", or with an empty array, throws and ends in MalformedResponse.
     var info = page.GetProperty("imageinfo")[0];
     var mime = info.GetProperty("mime").GetString()??"";
     if (!WikimediaCommonsPolicy.IsSupported(mime)) return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.UnsupportedMediaType};
     // An absent or empty url makes the Uri constructor throw, which becomes MalformedResponse.
     var downloadUri = new Uri(info.GetProperty("url").GetString()??"");
     if (!WikimediaCommonsPolicy.IsSafeDownloadUri(downloadUri)) return new WikimediaCommonsMediaResult { Error = WikimediaCommonsError.UnsafeDownloadUrl };
     // Without extmetadata, meta is a default JsonElement whose ValueKind is Undefined, so V
     // returns "" for every name.
     var meta = info.TryGetProperty("extmetadata", out var md)?md:default;
     // V reads extmetadata[n].value, strips anything shaped like a tag and trims, so
     // "<span>Example</span> " becomes "Example".
     string V(string n)=>meta.ValueKind==JsonValueKind.Object&&meta.TryGetProperty(n,out var e)&&e.TryGetProperty("value",out var value)?Regex.Replace(value.GetString()??"","<[^>]+>","").Trim():"";
     var licence=V("LicenseShortName"); var creator=V("Artist"); var licenceReference=V("LicenseUrl");
     // An empty licence is reported as missing metadata, separately from a licence that is present
     // but not in the accepted set.
     if(string.IsNullOrWhiteSpace(licence)) return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.MissingLicenceMetadata};
     if(!WikimediaCommonsPolicy.IsSupportedLicence(licence)) return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.UnsupportedLicence};
     // "CC BY" also matches the CC BY-SA names, so all of them need a creator; Public domain and
     // CC0 do not.
     if(licence.StartsWith("CC BY",StringComparison.OrdinalIgnoreCase)&&string.IsNullOrWhiteSpace(creator)) return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.MissingAttributionData};
     var pageUri=new Uri("https://commons.wikimedia.org/wiki/"+Uri.EscapeDataString(fileTitle));
     // After IsSupported, application/pdf is the only type that falls through to Document.
     var kind=mime.StartsWith("image/",StringComparison.OrdinalIgnoreCase)?WikimediaCommonsMediaKind.Image:mime.StartsWith("audio/",StringComparison.OrdinalIgnoreCase)?WikimediaCommonsMediaKind.Audio:mime.StartsWith("video/",StringComparison.OrdinalIgnoreCase)?WikimediaCommonsMediaKind.Video:WikimediaCommonsMediaKind.Document;
     var fileSize=info.GetProperty("size").GetInt64();
     // A size of zero or less is also reported as FileTooLarge.
     if(fileSize<=0||fileSize>WikimediaCommonsPolicy.MaximumFileSizeBytes) return new WikimediaCommonsMediaResult { Error = WikimediaCommonsError.FileTooLarge };
     // For "File:Bridge.jpg" by "A. Author" under "CC BY 4.0", Attribution is "“Bridge.jpg” by A.
     // Author, via Wikimedia Commons, licensed under CC BY 4.0." followed by a newline and the
     // page URI. Licence Id and Name both hold the short name. An empty LicenseUrl falls back to
     // the page URI, and a malformed one throws, giving MalformedResponse.
     return new WikimediaCommonsMediaResult { Media = new WikimediaCommonsMediaContract {
      PageId=page.GetProperty("pageid").GetInt64(), FileTitle=fileTitle, DisplayTitle=fileTitle[5..], CommonsPageUri=pageUri, DownloadUri=downloadUri,
      MimeType=mime, MediaKind=kind, FileSizeBytes=fileSize, Licence=new WikimediaCommonsLicenceInfo(licence,licence,string.IsNullOrWhiteSpace(licenceReference)?pageUri:new Uri(licenceReference)), Creator=creator,
      Description=V("ImageDescription"), WikimediaSha1=info.TryGetProperty("sha1",out var sha)?sha.GetString():null,
      Attribution="“"+fileTitle[5..]+"”"+(string.IsNullOrWhiteSpace(creator)?"":" by "+creator)+$", via Wikimedia Commons, licensed under {licence}.\n{pageUri}"
     } };
    }
    catch(OperationCanceledException){return new WikimediaCommonsMediaResult{Error=WikimediaCommonsError.Cancelled};}
    catch(HttpRequestException){return new WikimediaCommonsMediaResult { Error = WikimediaCommonsError.TransportFailure }; }
    catch { return new WikimediaCommonsMediaResult { Error = WikimediaCommonsError.MalformedResponse }; }
  }
}
public static class WikimediaCommonsProvenance {
 /// <summary>
 /// Members copied from media keep PascalCase names while the named ones are camelCase, because no
 /// naming policy is set. Both timestamps take the caller's now unconverted, and the SHA-256 and
 /// file name are written as given.
 /// </summary>
 public static string Create(WikimediaCommonsMediaContract media,string localFileName,string localSha256,DateTimeOffset now)=>JsonSerializer.Serialize(new{sourceProvider="WikimediaCommons",resourceType="CommonsMedia",media.PageId,media.FileTitle,media.DisplayTitle,CommonsPageUri=media.CommonsPageUri.ToString(),DownloadUri=media.DownloadUri.ToString(),retrievedAtUtc=now,verifiedAtUtc=now,MediaKind=media.MediaKind.ToString(),media.MimeType,media.FileSizeBytes,media.Creator,media.Description,licenceIdentifier=media.Licence.Id,licenceName=media.Licence.Name,licenceReference=media.Licence.Reference.ToString(),media.Attribution,media.WikimediaSha1,sha256=localSha256,importedFileName=localFileName,isOfflineCopy=true,attributionEvidence="ControlledWikimediaCommons"});
}
