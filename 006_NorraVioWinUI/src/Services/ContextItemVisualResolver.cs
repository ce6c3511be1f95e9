/*
 * Maps a context item to the visual that represents it: a logo, a material artwork image or an
 * icon glyph. Resolve picks the branch by source kind. Teacher materials look up an artwork path
 * from metadata, notes get the logo, and every other item falls through to ResolveImportedKind.
 * That method runs an ordered chain of checks, and the first match wins: provenance, metadata
 * kind, MIME type, description prefix, then file extension. ReadString is the shared helper that
 * pulls loosely named string fields out of the item's metadata JSON for all of these steps.
 */
using System.IO;
using System.Text.Json;
using NorraVio.WinUI.DesignSystem;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.Services;

public static class ContextItemVisualResolver
{
    private const string LogoPath = "ms-appx:///logos/Logo%20endgültig.png";
    private const string DocumentGlyph = "\uE8F3";
    private const string PdfGlyph = "\uEA90";
    private const string PictureGlyph = "\uE8B9";
    private const string AudioGlyph = "\uE8D6";
    private const string GlobeGlyph = "\uE774";
    private const string DictionaryGlyph = "\uE82D";

    /// <summary>
    /// Each returned visual sets exactly one of ShowGlyph, ShowLogo and ShowArtwork, so the view
    /// can show one element per item. A null item gets the logo rather than an error.
    /// </summary>
    public static ContextItemVisual Resolve(ContextItem? item)
    {
        if (item is null)
        {
            return new ContextItemVisual(LogoPath, string.Empty, false, true, false);
        }

        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            var assetPath = MaterialsStudioIconRegistry.ResolveAssetPath(
                item.DescriptionLine1,
                ReadString(item.MetadataJson, "studioMaterialType"),
                ReadString(item.MetadataJson, "materialType"),
                ReadString(item.MetadataJson, "wizardTitle"),
                ReadString(item.MetadataJson, "wizardId"),
                ReadString(item.MetadataJson, "materialTypeId"));
            // When the registry finds no asset, the material falls back to the logo instead of an
            // empty image.
            return string.IsNullOrWhiteSpace(assetPath)
                ? new ContextItemVisual(LogoPath, string.Empty, false, true, false)
                : new ContextItemVisual(assetPath, string.Empty, false, false, true);
        }

        if (item.SourceKind == ContextSourceKind.Note)
        {
            return new ContextItemVisual(LogoPath, string.Empty, false, true, false);
        }

        var kind = ResolveImportedKind(item);
        var glyph = kind switch
        {
            ImportedVisualKind.Image => PictureGlyph,
            ImportedVisualKind.Audio => AudioGlyph,
            ImportedVisualKind.Pdf => PdfGlyph,
            ImportedVisualKind.Website => GlobeGlyph,
            ImportedVisualKind.Wikipedia => DictionaryGlyph,
            _ => DocumentGlyph,
        };

        return new ContextItemVisual(string.Empty, glyph, true, false, false);
    }

    /// <summary>
    /// Wikipedia is tested before the generic web-page check, so a Wikipedia item that also carries
    /// web-page metadata still reports Wikipedia.
    /// </summary>
    private static ImportedVisualKind ResolveImportedKind(ContextItem item)
    {
        if (WikipediaProvenance.IsWikipedia(item.MetadataJson) ||
            IsWikipediaUrl(ReadString(item.MetadataJson, "canonicalUri", "canonicalUrl", "originalUri", "url")))
        {
            return ImportedVisualKind.Wikipedia;
        }

        if (WebPageMetadata.IsWebPage(item.MetadataJson))
        {
            return ImportedVisualKind.Website;
        }

        var kind = ReadString(item.MetadataJson, "mediaKind", "kind", "contentType");
        // This is a substring match, so values such as "image", "Image" and "image/png" all
        // qualify.
        if (kind.Contains("image", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Image;
        }
        if (kind.Contains("audio", StringComparison.OrdinalIgnoreCase) ||
            kind.Contains("sound", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Audio;
        }

        // Metadata MIME fields are read only when MimeType is null. An empty but non-null MimeType
        // skips them and matches none of the tests below.
        var mimeType = item.MimeType ?? ReadString(item.MetadataJson, "mimeType", "contentMimeType", "responseContentType");
        if (mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Image;
        }
        if (mimeType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Audio;
        }
        if (mimeType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Pdf;
        }
        // Any type containing "html" qualifies, for example "text/html" or
        // "application/xhtml+xml".
        if (mimeType.Contains("html", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Website;
        }

        var displaySort = item.DescriptionLine1 ?? string.Empty;
        if (displaySort.StartsWith("Image", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Image;
        }
        if (displaySort.StartsWith("Audio", StringComparison.OrdinalIgnoreCase) ||
            displaySort.StartsWith("Sound", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Audio;
        }
        if (displaySort.StartsWith("MixedPdf", StringComparison.OrdinalIgnoreCase) ||
            displaySort.StartsWith("PDF", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Pdf;
        }
        if (displaySort.StartsWith("WebPage", StringComparison.OrdinalIgnoreCase) ||
            displaySort.StartsWith("Website", StringComparison.OrdinalIgnoreCase))
        {
            return ImportedVisualKind.Website;
        }

        // The display name stands in when there is no file path. For example, "Notes.TXT"
        // lowercases to ".txt" and lands in Document, which is also the result for an empty
        // extension.
        return GetSafeExtension(item.FilePath ?? item.DisplayName) switch
        {
            ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".webp" or ".tiff" => ImportedVisualKind.Image,
            ".wav" or ".mp3" or ".m4a" or ".aac" or ".ogg" or ".flac" or ".opus" or ".webm" => ImportedVisualKind.Audio,
            ".pdf" => ImportedVisualKind.Pdf,
            ".htm" or ".html" => ImportedVisualKind.Website,
            _ => ImportedVisualKind.Document,
        };
    }

    /// <summary>
    /// An ArgumentException from the path API yields an empty extension, which the caller maps to
    /// Document.
    /// </summary>
    private static string GetSafeExtension(string? value)
    {
        try
        {
            return Path.GetExtension(value).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The host must be wikipedia.org itself or end in ".wikipedia.org". So "de.wikipedia.org"
    /// matches, but "notwikipedia.org" does not, because of the leading dot in the suffix.
    /// </summary>
    private static bool IsWikipediaUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Host.Equals("wikipedia.org", StringComparison.OrdinalIgnoreCase) ||
             uri.Host.EndsWith(".wikipedia.org", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The JSON is parsed anew on each call. Names are compared case-insensitively, and the first
    /// property in document order that matches any name and holds a string wins. For example, with
    /// {"url":"a","canonicalUri":"b"}, the names ("canonicalUri","url") still return "a".
    /// Non-string values are skipped, and malformed JSON or a non-object root returns an empty
    /// string.
    /// </summary>
    private static string ReadString(string? json, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return string.Empty;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    foreach (var name in names)
                    {
                        if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (property.Value.ValueKind == JsonValueKind.String)
                        {
                            return property.Value.GetString() ?? string.Empty;
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Document is the fallback when no rule in ResolveImportedKind matches.
    /// </summary>
    private enum ImportedVisualKind
    {
        Document,
        Image,
        Audio,
        Pdf,
        Website,
        Wikipedia,
    }
}

/// <summary>
/// The three flags are exclusive in every value Resolve builds. ArtworkPath is empty unless a logo
/// or artwork is shown, and Glyph is empty unless ShowGlyph is set.
/// </summary>
public sealed record ContextItemVisual(
    string ArtworkPath,
    string Glyph,
    bool ShowGlyph,
    bool ShowLogo,
    bool ShowArtwork);
