using System.Security.Cryptography;
using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Turns a fetched page into a website source: navigation, scripts and page chrome are removed,
/// the main article (or body) gives the text, and the result carries its hash so a later refresh
/// can tell whether the page changed.
/// </summary>
public sealed class WebContentExtractor : IWebContentExtractor
{
    private const int ReliableCharacterCount = 400;
    private const int MinimumCharacterCount = 20;

    public WebImportResult Extract(WebFetchResult fetch, string originalAddress)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        if (!fetch.Succeeded)
        {
            return WebImportResult.Failure(fetch.Error, fetch.Message);
        }

        try
        {
            var finalUri = fetch.FinalUri?.ToString() ?? originalAddress;
            string title;
            string text;
            string? language = null;
            string? siteName = null;
            string? author = null;
            string canonical = finalUri;
            if (string.Equals(fetch.ContentType, "text/plain", StringComparison.OrdinalIgnoreCase))
            {
                text = NormalizeText(fetch.Html);
                title = fetch.FinalUri?.Host ?? originalAddress;
            }
            else
            {
                var document = new HtmlParser().ParseDocument(fetch.Html);
                title = FirstNonEmpty(Meta(document, "og:title"), document.Title, document.QuerySelector("h1")?.TextContent, fetch.FinalUri?.Host, originalAddress);
                language = document.DocumentElement.GetAttribute("lang");
                siteName = Meta(document, "og:site_name");
                author = Meta(document, "author");
                var canonicalLink = document.QuerySelector("link[rel='canonical']")?.GetAttribute("href");
                if (!string.IsNullOrWhiteSpace(canonicalLink) && fetch.FinalUri is not null &&
                    Uri.TryCreate(fetch.FinalUri, canonicalLink, out var canonicalUri) &&
                    (canonicalUri.Scheme == Uri.UriSchemeHttp || canonicalUri.Scheme == Uri.UriSchemeHttps))
                {
                    canonical = canonicalUri.ToString();
                }

                foreach (var node in document.QuerySelectorAll("script,style,noscript,template,nav,header,footer,aside,form,iframe,svg,button").ToList())
                {
                    node.Remove();
                }

                var root = document.QuerySelector("article") ?? document.QuerySelector("main") ?? document.Body;
                text = root is null ? string.Empty : ExtractBlocks(root);
            }

            if (text.Length < MinimumCharacterCount)
            {
                return WebImportResult.Failure(WebImportErrorCategory.NoReadableContent, "The website contains no readable text to import.");
            }

            var quality = text.Length >= ReliableCharacterCount ? WebExtractionQuality.Reliable : WebExtractionQuality.UsableWithReview;
            var resource = new ImportedResource
            {
                Title = title.Trim(),
                OriginalFileName = title.Trim(),
                OriginalFilePath = finalUri,
                Kind = ImportedResourceKind.WebPage,
                Type = ImportedResourceType.Source,
                Placement = ImportedResourcePlacement.Workspace,
                Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
                Status = ImportedResourceStatus.Extracted,
                ExtractedText = text,
                TranscriptText = "",
                WebPage = new WebPageSourceMetadata
                {
                    OriginalUri = originalAddress,
                    CanonicalUri = canonical,
                    SiteName = EmptyToNull(siteName),
                    Author = EmptyToNull(author),
                    Language = EmptyToNull(language),
                    RetrievedAtUtc = DateTime.UtcNow,
                    ETag = fetch.ETag,
                    LastModified = fetch.LastModified,
                    ContentHash = ComputeHash(text),
                    ResponseContentType = fetch.ContentType,
                    ExtractionStrategy = "MainContentHtml",
                    ExtractionQuality = quality.ToString()
                }
            };
            if (quality == WebExtractionQuality.UsableWithReview)
            {
                resource.Warnings.Add("Only little text was found on this website. Review the imported text.");
            }

            resource.Extractions.Add(new ImportedResourceExtraction { ResourceId = resource.Id, Method = "Website HTML", ResultText = text, Warnings = resource.Warnings });
            return new WebImportResult { Resource = resource };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return WebImportResult.Failure(WebImportErrorCategory.ExtractionFailure, "The website text could not be extracted.");
        }
    }

    /// <summary>Uppercase hex SHA-256 of the text with normalized line endings.</summary>
    public static string ComputeHash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal))));

    private static string ExtractBlocks(IElement root)
    {
        var blocks = root.QuerySelectorAll("h1,h2,h3,h4,h5,h6,p,li,blockquote,pre,td,th,dt,dd,figcaption")
            .Where(element => element.QuerySelector("p,li,blockquote,pre,td") is null || element.LocalName is "li" or "blockquote")
            .Select(element => NormalizeText(element.TextContent))
            .Where(value => value.Length > 0)
            .ToList();
        return blocks.Count > 0 ? string.Join("\n", blocks) : NormalizeText(root.TextContent);
    }

    private static string NormalizeText(string value) =>
        string.Join("\n", (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Select(line => string.Join(" ", line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Where(line => line.Length > 0));

    private static string? Meta(IDocument document, string name) =>
        document.QuerySelector($"meta[property='{name}']")?.GetAttribute("content")
        ?? document.QuerySelector($"meta[name='{name}']")?.GetAttribute("content");

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
