/*
 * Decides whether a context item can be exported as a printable teacher source and chooses default
 * export settings for it. Evaluate applies a fixed series of rejection checks, each with a short
 * diagnostic code, and accepts an item only when none of them applies. TeacherMaterial and Unknown
 * items pass only when IsExplicitSourceAsset finds a file path or a source-reference key in their
 * metadata JSON. NormalizeExportSelection resets a worksheet source reference whose content mode
 * or representation the current availability does not support. Metadata that fails to parse as
 * JSON is treated as having no keys.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// DiagnosticReason holds a fixed short code and is filled on success as well as on rejection.
/// </summary>
public sealed record PrintableSourceEligibility(bool IsEligible, string DiagnosticReason);

/// <summary>
/// Determines whether a project artifact is a real printable teacher source.
///
/// Composite/container records and auto-derived collections are excluded even
/// when they have a file path.
/// </summary>
public static class SourceExportPolicy
{
    /// <summary>
    /// The first check that fails decides the reason. An item with neither an original nor a
    /// transcript is rejected before its kind is looked at. A Classroom-scope Lesson with a
    /// transcript gets "classroom-orientation", not "composite-container", because classroom scope
    /// admits only File and Note kinds.
    /// </summary>
    public static PrintableSourceEligibility Evaluate(ContextItem item, SourceRepresentationAvailability availability)
    {
        if (!availability.HasPrintableOriginal && !availability.HasTranscript)
        {
            return new PrintableSourceEligibility(false, "no-printable-representation");
        }

        if (item.ScopeKind == ContextScopeKind.Classroom && item.SourceKind is not ContextSourceKind.File and not ContextSourceKind.Note)
        {
            return new PrintableSourceEligibility(false, "classroom-orientation");
        }

        if (item.SourceKind is ContextSourceKind.TeachingSequence
            or ContextSourceKind.Lesson
            or ContextSourceKind.Worksheet
            or ContextSourceKind.Evaluation)
        {
            // Workflow containers stored in ordinary context rows are not
            // printable source materials.
            return new PrintableSourceEligibility(false, "composite-container");
        }

        // StudentWork is not source material, whether or not it has a file.
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return new PrintableSourceEligibility(false, "student-work-not-source-material");
        }

        // TeacherMaterial and Unknown are ambiguous (a workflow container vs. a
        // real uploaded asset); decide those by file path or metadata.
        if (item.SourceKind == ContextSourceKind.TeacherMaterial && !IsExplicitSourceAsset(item))
        {
            return new PrintableSourceEligibility(false, "generated-material-container");
        }

        if (item.SourceKind == ContextSourceKind.Unknown && !IsExplicitSourceAsset(item))
        {
            return new PrintableSourceEligibility(false, "ambiguous-legacy-record");
        }

        return new PrintableSourceEligibility(true, "concrete-printable-source");
    }

    /// <summary>
    /// Returns false for blank metadata or invalid JSON; otherwise it searches the whole JSON tree.
    /// </summary>
    public static bool HasStableExcerpt(ContextItem item)
    {
        if (string.IsNullOrWhiteSpace(item.MetadataJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(item.MetadataJson);
            return HasStableExcerptReference(document.RootElement);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ignores the item and always returns FullSource.
    /// </summary>
    public static SourceContentSelectionMode GetDefaultContentSelection(ContextItem item)
    {
        return SourceContentSelectionMode.FullSource;
    }

    /// <summary>
    /// Prefers Original, then Transcript. When neither is available it still returns Original, so
    /// eligibility has to be checked separately. The item is not used.
    /// </summary>
    public static SourceRenderRepresentation GetDefaultRepresentation(ContextItem item, SourceRepresentationAvailability availability)
    {
        return availability.HasPrintableOriginal
            ? SourceRenderRepresentation.Original
            : availability.HasTranscript
                ? SourceRenderRepresentation.Transcript
                : SourceRenderRepresentation.Original;
    }

    /// <summary>
    /// Changes source in place and stores the availability first. The content mode falls back to
    /// FullSource when it is not among the available choices. The representation is replaced only
    /// when it is unsupported, using GetDefaultRepresentation; an empty ContextItem stands in for a
    /// null item, since that method ignores the item.
    /// </summary>
    public static void NormalizeExportSelection(WorksheetSourceReference source, SourceRepresentationAvailability availability, ContextItem? item = null)
    {
        source.Availability = availability;
        if (!source.AvailableContentChoices.Any(choice => choice.Value == source.ContentSelectionMode))
        {
            source.ContentSelectionMode = SourceContentSelectionMode.FullSource;
        }

        if (!availability.Supports(source.RenderRepresentation))
        {
            source.RenderRepresentation = GetDefaultRepresentation(item ?? new ContextItem(), availability);
        }
    }

    /// <summary>
    /// The MIME check is case-insensitive. The extension is lowercased, so "scan.JPG" counts, but
    /// any extension outside these five does not.
    /// </summary>
    public static bool IsVisual(ContextItem item)
    {
        if (item.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }

        var extension = Path.GetExtension(item.FilePath ?? string.Empty).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif";
    }

    /// <summary>
    /// A file path, or the File or Note kind, is enough. Otherwise one of the listed keys must
    /// appear at the top level of the metadata, in any case and with any value, including null.
    /// </summary>
    private static bool IsExplicitSourceAsset(ContextItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.FilePath)
            || item.SourceKind is ContextSourceKind.File or ContextSourceKind.Note)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(item.MetadataJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(item.MetadataJson);
            return HasAnyProperty(document.RootElement, "sourceContextItemId", "sourceAssetId", "originalUri", "canonicalUri", "pageReference", "cropReference", "preparedSegmentId", "segmentId");
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks every object property and array element recursively. A matching key counts only when
    /// its value is not null and its text form is not empty, so "pageReference": 3 counts and
    /// "pageReference": "" does not. An empty object or array still counts, because its raw text is
    /// "{}" or "[]".
    /// </summary>
    private static bool HasStableExcerptReference(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals("cropReference", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("pageReference", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("selectedTextRange", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("preparedSegmentId", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("segmentId", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("selectedSegmentIds", StringComparison.OrdinalIgnoreCase)
                    || property.Name.Equals("textStart", StringComparison.OrdinalIgnoreCase))
                {
                    var valueKind = property.Value.ValueKind;
                    if (valueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
                        && property.Value.ToString().Length > 0)
                    {
                        return true;
                    }
                }

                if (HasStableExcerptReference(property.Value))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                if (HasStableExcerptReference(child))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Checks only the top-level properties, case-insensitively and ignoring their values; a root
    /// that is not an object returns false.
    /// </summary>
    private static bool HasAnyProperty(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (var property in element.EnumerateObject())
        {
            foreach (var name in names)
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
