/*
 * Records the result of PDF processing inside a metadata JSON object under one versioned key, and
 * reports whether any recorded page still needs vision processing. Store parses the existing
 * metadata, replaces only that key with a per-page summary ordered by page number plus a
 * source-file fingerprint, and returns compact JSON. HasUnresolvedVisionPages reads the same
 * structure back, so both methods must agree on the key and the field names.
 */
using System.Text.Json.Nodes;
using NorraVio.Models.PdfProcessing;

namespace NorraVio.WinUI.Models;

public static class ContextPdfIntakeMetadata
{
    /// <summary>
    /// Other top-level keys in the metadata are kept; each Store call replaces this key's whole
    /// object.
    /// </summary>
    private const string Key = "pdfIntakeV1";

    public static string Store(string? metadataJson, string sourcePath, TeacherPdfProcessingResult result)
    {
        var root = ParseRoot(metadataJson);
        var pages = new JsonArray();
        foreach (var page in result.Pages.OrderBy(page => page.PageNumber))
        {
            // Scanned/image-only and mixed pages get visionRequired true. visionState checks
            // success before the attempt, so a page that was never attempted reports NotRequired
            // even when vision is required.
            pages.Add(new JsonObject
            {
                ["pageNumber"] = page.PageNumber,
                ["contentKind"] = page.ContentKind.ToString(),
                ["deterministicTextAvailable"] = !string.IsNullOrWhiteSpace(page.DeterministicText),
                ["visionRequired"] = page.ContentKind is PdfPageContentKind.ScannedOrImageOnly or PdfPageContentKind.Mixed,
                ["visionState"] = page.VisionSucceeded ? "Completed" : page.VisionAttempted ? "Failed" : "NotRequired",
                ["resultText"] = string.IsNullOrWhiteSpace(page.AiGeneratedText) ? null : page.AiGeneratedText,
                ["reviewState"] = page.RequiresTeacherReview ? "GeneratedNeedsReview" : string.Empty,
                ["warningCodes"] = new JsonArray(page.Warnings.Select(warning => (JsonNode)JsonValue.Create(warning)!).ToArray())
            });
        }

        root[Key] = new JsonObject
        {
            ["version"] = 1,
            ["sourceFingerprint"] = CreateSourceFingerprint(sourcePath),
            ["outcome"] = result.Outcome.ToString(),
            ["processedAtUtc"] = DateTimeOffset.UtcNow.UtcDateTime.ToString("O"),
            ["pages"] = pages
        };
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
    }

    public static bool HasUnresolvedVisionPages(string? metadataJson)
    {
        var root = ParseRoot(metadataJson);
        if (root[Key]?["pages"] is not JsonArray pages)
        {
            return false;
        }

        // A page is unresolved when visionRequired is true and visionState is anything but
        // Completed, compared case-insensitively; Failed and NotRequired both count, and a missing
        // flag means not required.
        return pages.OfType<JsonObject>().Any(page =>
            (page["visionRequired"]?.GetValue<bool>() ?? false) &&
            !string.Equals(page["visionState"]?.GetValue<string>(), "Completed", StringComparison.OrdinalIgnoreCase));
    }

    private static string CreateSourceFingerprint(string sourcePath)
    {
        try
        {
            var file = new FileInfo(sourcePath ?? string.Empty);
            // The fingerprint joins the file length and the UTC last-write ticks with a colon,
            // e.g. "2048:<ticks>" for a 2048-byte file; a missing file or an invalid path gives an
            // empty string.
            return file.Exists ? $"{file.Length}:{file.LastWriteTimeUtc.Ticks}" : string.Empty;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    private static JsonObject ParseRoot(string? metadataJson)
    {
        try
        {
            // Blank input, and valid JSON that isn't an object such as an array, both give a fresh
            // empty object, so the earlier content is dropped.
            return JsonNode.Parse(string.IsNullOrWhiteSpace(metadataJson) ? "{}" : metadataJson) as JsonObject ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }
}
