/*
 * Turns a Wikipedia REST article response into an in-memory article contract, and reads Wikipedia
 * provenance back out of a context item's stored metadata JSON. The parser takes page identity,
 * revision, licence and HTML from the response, and it records user-facing warnings when revision
 * or licence data is missing. The reader maps flat metadata keys onto WikipediaSourceInformation,
 * looking up the language code in the language catalogue and keeping only an absolute HTTPS
 * canonical URL. Missing fields become null or empty rather than errors, and the reader also
 * swallows any parse failure and returns a non-Wikipedia result.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Import;

public sealed class WikipediaArticleContract
{
    public long? PageId { get; init; }
    public string PageKey { get; init; } = "";
    public string CanonicalTitle { get; init; } = "";
    public long? RevisionId { get; init; }
    public DateTimeOffset? RevisionTimestampUtc { get; init; }
    public string? LicenseId { get; init; }
    public string? LicenseName { get; init; }
    public string? LicenseReference { get; init; }
    public string? Description { get; init; }
    public string? ContentModel { get; init; }
    public string Html { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A revision counts as available only for a positive id, so null, zero and negative ids all
    /// read as unavailable.
    /// </summary>
    public bool RevisionMetadataAvailable => RevisionId is > 0;
    /// <summary>
    /// Licence availability depends only on the name, so an id or URL without a name still reports
    /// unavailable.
    /// </summary>
    public bool LicenseMetadataAvailable => !string.IsNullOrWhiteSpace(LicenseName);
}

public static class WikipediaRestArticleParser
{
    /// <summary>
    /// Malformed JSON makes JsonDocument.Parse throw, and nothing in this method catches it.
    /// </summary>
    public static WikipediaArticleContract Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var warnings = new List<string>();
        // The 'latest' object takes precedence and 'revision' is the fallback. Id and timestamp
        // fall back independently, so the two values may come from different objects.
        long? revisionId = ReadLong(root, "latest", "id") ?? ReadLong(root, "revision", "id");
        DateTimeOffset? revisionTime = ReadDate(root, "latest", "timestamp") ?? ReadDate(root, "revision", "timestamp");
        // When 'license' is absent, default(JsonElement) has ValueKind Undefined, and the
        // ValueKind checks below use this to skip every licence lookup.
        var license = root.TryGetProperty("license", out var l) ? l : default;
        var licenseName = license.ValueKind == JsonValueKind.Object && license.TryGetProperty("name", out var n) ? n.GetString() : null;
        // 'is not > 0' is true for null as well as for zero or negative ids, so all three cases
        // add this warning and leave RevisionId null.
        if (revisionId is not > 0) warnings.Add("Wikipedia revision information was unavailable. Future update checks must compare the readable article text.");
        if (string.IsNullOrWhiteSpace(licenseName)) warnings.Add("Licence information could not be confirmed from the Wikipedia response. Review the original article before redistributing substantial article text.");
        return new WikipediaArticleContract
        {
            PageKey = ReadString(root, "key") ?? "",
            CanonicalTitle = ReadString(root, "title") ?? "",
            PageId = ReadLong(root, "id"),
            RevisionId = revisionId is > 0 ? revisionId : null,
            RevisionTimestampUtc = revisionTime,
            LicenseId = license.ValueKind == JsonValueKind.Object && license.TryGetProperty("id", out var lid) ? lid.GetString() : null,
            LicenseName = licenseName,
            LicenseReference = license.ValueKind == JsonValueKind.Object && license.TryGetProperty("url", out var lur) ? lur.GetString() : null,
            Description = ReadString(root, "description"),
            ContentModel = ReadString(root, "content_model"),
            Html = ReadString(root, "html") ?? "",
            Warnings = warnings
        };
    }
    /// <summary>
    /// Only genuine JSON strings are returned; a number or a JSON null under the key yields null.
    /// </summary>
    private static string? ReadString(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Accepts only a whole number that fits in Int64; a fractional value such as 1.5 gives null.
    /// </summary>
    private static long? ReadLong(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.TryGetInt64(out var r) ? r : null;
    /// <summary>
    /// Reads a number nested one object deep. For example, {"latest":{"id":42}} with ("latest",
    /// "id") yields 42, and a missing outer object yields null.
    /// </summary>
    private static long? ReadLong(JsonElement e, string o, string p) => e.TryGetProperty(o, out var v) ? ReadLong(v, p) : null;
    /// <summary>
    /// The timestamp is parsed with DateTimeOffset.TryParse under the current culture, and an
    /// unparseable string gives null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement e, string o, string p) => e.TryGetProperty(o, out var v) && v.TryGetProperty(p, out var d) && DateTimeOffset.TryParse(d.GetString(), out var r) ? r : null;
}

public sealed class WikipediaSourceInformation
{
    public bool IsWikipedia { get; init; }
    public string? LanguageCode { get; init; }
    public string? LanguageDisplayName { get; init; }
    public string? EditionHost { get; init; }
    public long? PageId { get; init; }
    public string? PageKey { get; init; }
    public string? CanonicalTitle { get; init; }
    public Uri? CanonicalUri { get; init; }
    public long? RevisionId { get; init; }
    public DateTimeOffset? RevisionTimestampUtc { get; init; }
    public bool RevisionMetadataAvailable { get; init; }
    public string? LicenseId { get; init; }
    public string? LicenseName { get; init; }
    public string? LicenseReference { get; init; }
    public bool LicenseMetadataAvailable { get; init; }
    public string? Attribution { get; init; }
    public DateTimeOffset? RetrievedAtUtc { get; init; }
    public string? ExtractionStrategy { get; init; }
    public bool WasEditedByTeacher { get; init; }
}

public static class WikipediaSourceInformationReader
{
    public static WikipediaSourceInformation Read(string? json)
    {
        // Metadata that is not recognised as Wikipedia provenance returns a default object with
        // IsWikipedia false.
        if (!WikipediaProvenance.IsWikipedia(json)) return new WikipediaSourceInformation();
        // Any failure inside this block, such as JSON whose root is not an object, is caught and
        // returns the same empty result as non-Wikipedia metadata.
        try
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(json!)!.AsObject();
            // Every value goes through JsonNode.ToString, so numbers, booleans and strings stored
            // under a key are all read as text before the helpers below parse them.
            string? Text(string key) => root[key]?.ToString();
            long? Long(string key) => long.TryParse(Text(key), out var v) ? v : null;
            // A missing or non-boolean value reads as false.
            bool Bool(string key) => bool.TryParse(Text(key), out var v) && v;
            DateTimeOffset? Date(string key) => DateTimeOffset.TryParse(Text(key), out var v) ? v : null;
            var code = Text("wikipediaLanguageCode");
            // An unknown code leaves LanguageDisplayName null but still keeps the raw
            // LanguageCode.
            var language = WikipediaLanguage.Catalog.FirstOrDefault(x => x.Code == code);
            // Only absolute https URLs are kept; an http or relative value becomes null.
            var uri = Uri.TryCreate(Text("wikipediaCanonicalUrl"), UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps ? parsed : null;
            // Each availability flag is true when the stored flag says so or when the underlying
            // value is present. For example, with no flag but wikipediaRevisionId 987,
            // RevisionMetadataAvailable is true.
            return new WikipediaSourceInformation
            {
                IsWikipedia = true,
                LanguageCode = code,
                LanguageDisplayName = language?.DisplayName,
                EditionHost = Text("wikipediaEditionHost"),
                PageId = Long("wikipediaPageId"),
                PageKey = Text("wikipediaPageKey"),
                CanonicalTitle = Text("wikipediaCanonicalTitle"),
                CanonicalUri = uri,
                RevisionId = Long("wikipediaRevisionId"),
                RevisionTimestampUtc = Date("wikipediaRevisionTimestampUtc"),
                RevisionMetadataAvailable = Bool("wikipediaRevisionMetadataAvailable") || Long("wikipediaRevisionId") is > 0,
                LicenseId = Text("wikipediaLicenseId"),
                LicenseName = Text("wikipediaLicenseName"),
                LicenseReference = Text("wikipediaLicenseReference"),
                LicenseMetadataAvailable = Bool("wikipediaLicenseMetadataAvailable") || !string.IsNullOrWhiteSpace(Text("wikipediaLicenseName")),
                Attribution = Text("wikipediaAttributionText"),
                RetrievedAtUtc = Date("wikipediaRetrievedAtUtc"),
                ExtractionStrategy = Text("wikipediaExtractionStrategy"),
                WasEditedByTeacher = WebPageMetadata.HasTeacherEdits(json)
            };
        }
        catch { return new WikipediaSourceInformation(); }
    }
}
