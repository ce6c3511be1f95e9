/*
 * Decides which printable forms each worksheet source can take and gathers the data needed to
 * render them. Both public lookups first map ids to context items through ResolveCurrentItems.
 * That method tries stored repository items, then items visible in the context manager, and
 * finally items whose JSON metadata names the id as an alias. An id with no item falls back to a
 * material record with the same id. An original counts only when IsPrintableOriginal accepts an
 * existing image file, and transcript text comes from the teacher representation resolver for
 * items or from the material's content text.
 */
using System.Text.Json;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services;

public sealed class SourceRepresentationResolver : ISourceRepresentationResolver
{
    private readonly ContextItemRepository _contextItems;
    private readonly MaterialRepository _materials;
    private readonly ContextManagerViewModel _contextManager;
    private readonly ITeacherSourceRepresentationResolver _teacherRepresentations;

    public SourceRepresentationResolver(
        ContextItemRepository contextItems,
        MaterialRepository materials,
        ContextManagerViewModel contextManager,
        ITeacherSourceRepresentationResolver teacherRepresentations)
    {
        _contextItems = contextItems;
        _materials = materials;
        _contextManager = contextManager;
        _teacherRepresentations = teacherRepresentations;
    }

    /// <summary>
    /// Ids differing only in case share one entry, keyed by the first spelling seen. When an item
    /// exists, its FilePath alone decides the original and no material record is read.
    /// </summary>
    public IReadOnlyDictionary<string, SourceRepresentationAvailability> GetAvailableRepresentations(IReadOnlyCollection<string> sourceIds)
    {
        var items = ResolveCurrentItems(sourceIds);
        var result = new Dictionary<string, SourceRepresentationAvailability>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceId in sourceIds.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            items.TryGetValue(sourceId, out var item);
            var material = item is null ? _materials.GetById(sourceId) : null;
            var originalPath = item?.FilePath ?? material?.SourcePath;
            var hasPrintableOriginal = IsPrintableOriginal(originalPath, item?.MimeType);
            var transcript = item is null
                ? FirstNonEmpty(material?.ContentText)
                : _teacherRepresentations.ResolveForPreviewOrExport(item, SourceRepresentationSelection.Transcript, 500_000).Text;
            var availability = new SourceRepresentationAvailability
            {
                HasPrintableOriginal = hasPrintableOriginal,
                HasTranscript = !string.IsNullOrWhiteSpace(transcript),
                HasTeacherEditedTranscript = item?.HasTeacherReviewedTranscript ?? false
            };
            if (hasPrintableOriginal)
            {
                availability.SupportedRenderRepresentations.Add(SourceRenderRepresentation.Original);
            }
            if (availability.HasTranscript)
            {
                availability.SupportedRenderRepresentations.Add(SourceRenderRepresentation.Transcript);
            }
            // The combined mode needs both parts, so a source with an image but a blank transcript
            // offers only Original.
            if (hasPrintableOriginal && availability.HasTranscript)
            {
                availability.SupportedRenderRepresentations.Add(SourceRenderRepresentation.OriginalAndTranscript);
            }
            // Set only when none of the three modes applies, so callers can show why the source
            // cannot be printed.
            if (availability.SupportedRenderRepresentations.Count == 0)
            {
                availability.UnavailableReason = "No persisted printable original or accepted transcript is available.";
            }
            result[sourceId] = availability;
        }
        return result;
    }

    /// <summary>
    /// Results are keyed case-insensitively by SourceId; if the list repeats an id, the later
    /// reference's heading, attribution and segment ids overwrite the earlier entry.
    /// </summary>
    public IReadOnlyDictionary<string, ResolvedSourceRepresentation> ResolveBatch(IReadOnlyList<WorksheetSourceReference> sources, bool printQuality)
    {
        var sourceIds = sources.Select(source => source.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var items = ResolveCurrentItems(sourceIds);
        var resolved = new Dictionary<string, ResolvedSourceRepresentation>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            items.TryGetValue(source.SourceId, out var item);
            var material = item is null ? _materials.GetById(source.SourceId) : null;
            var originalPath = item?.FilePath ?? material?.SourcePath;
            var teacherRepresentation = item is null
                ? null
                : _teacherRepresentations.ResolveForPreviewOrExport(item, SourceRepresentationSelection.Transcript, 500_000);
            // A source without a context item never gets a teacher representation, so the review
            // state below comes from the metadata reader called with null inputs.
            var transcript = item is null ? FirstNonEmpty(material?.ContentText) : teacherRepresentation!.Text;
            // Title takes the first non-blank of heading, source title, item name and material
            // title, so the literal "Source" appears only when all are blank; FirstNonEmpty also
            // trims, e.g. "  Poem " becomes "Poem".
            resolved[source.SourceId] = new ResolvedSourceRepresentation
            {
                SourceId = source.SourceId,
                Title = FirstNonEmpty(source.TeacherEditedHeading, source.SourceTitle, item?.DisplayName, material?.Title, "Source"),
                Attribution = FirstNonEmpty(source.AttributionOverride, material?.SourceUrl),
                OriginalAssetPath = IsPrintableOriginal(originalPath, item?.MimeType) ? originalPath : null,
                TranscriptText = transcript,
                IsAudio = ContextItemMediaKindResolver.IsAudioContextItem(item),
                TranscriptReviewState = teacherRepresentation?.ReviewState.ToString()
                    ?? ContextTranscriptReviewMetadata.GetReviewStatus(item?.MetadataJson, item?.TranscriptText),
                IsTeacherEditedTranscript = teacherRepresentation?.Kind == SourceRepresentationKind.TeacherEdited
                    || string.Equals(
                        ContextTranscriptReviewMetadata.GetReviewStatus(item?.MetadataJson, item?.TranscriptText),
                        "EditedAccepted",
                        StringComparison.OrdinalIgnoreCase),
                SelectedSegmentIds = source.SelectedSegmentIds
            };
        }
        return resolved;
    }

    /// <summary>
    /// Returns null while the configured mode is still supported and a message otherwise;
    /// availability is expected to come from GetAvailableRepresentations for the same source.
    /// </summary>
    public string? ValidateConfiguration(WorksheetSourceReference source, SourceRepresentationAvailability availability)
    {
        if (!availability.Supports(source.RenderRepresentation))
        {
            return $"{source.RenderRepresentation} is no longer available for this source.";
        }
        return null;
    }

    /// <summary>
    /// The file must exist on disk at call time. Listed extensions pass regardless of MIME type and
    /// are compared after lowercasing, so "photo.JPG" passes; other extensions pass only with an
    /// image/ MIME type and not as TIFF, so "a.webp" with "image/webp" is accepted while "a.tiff"
    /// with "image/tiff" is not.
    /// </summary>
    private static bool IsPrintableOriginal(string? path, string? mimeType)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif"
            || (mimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
                && extension is not (".tif" or ".tiff"));
    }

    private IReadOnlyDictionary<string, ContextItem> ResolveCurrentItems(IReadOnlyCollection<string> sourceIds)
    {
        var ids = sourceIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var stored = _contextItems.GetByIdsWithData(ids)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var visible = _contextManager.GetVisibleContextItems()
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var resolved = new Dictionary<string, ContextItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            if (stored.TryGetValue(id, out var storedItem))
            {
                resolved[id] = storedItem;
            }
            else if (visible.TryGetValue(id, out var visibleItem))
            {
                resolved[id] = visibleItem;
            }
        }

        // An id mapped to an item without usable content stays in resolved, so it keeps that item
        // if no alias candidate turns up.
        var unresolved = ids
            .Where(id => !resolved.TryGetValue(id, out var item) || !HasResolvableRepresentation(item))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (unresolved.Count == 0)
        {
            return resolved;
        }

        // Concat puts repository items ahead of visible ones, so when both share an Id the stored
        // copy wins the GroupBy. This full scan runs only when some id is still unresolved.
        var candidates = _contextItems.GetAllNonWorkspaceWithData()
            .Concat(visible.Values)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());
        foreach (var candidate in candidates)
        {
            if (!HasResolvableRepresentation(candidate))
            {
                continue;
            }
            // Example: unresolved "A" and a candidate whose metadata holds {"sourceAssetId":"A"}
            // maps "A" to that candidate; removing the alias from the set means the first matching
            // candidate wins and later ones are ignored.
            foreach (var alias in ReadStableSourceAliases(candidate))
            {
                if (unresolved.Remove(alias))
                {
                    resolved[alias] = candidate;
                }
            }
            // Stops scanning once every id is mapped.
            if (unresolved.Count == 0)
            {
                break;
            }
        }
        return resolved;
    }

    /// <summary>
    /// An item is usable if it has a printable image or any non-blank transcript or extracted text.
    /// </summary>
    private static bool HasResolvableRepresentation(ContextItem item) =>
        IsPrintableOriginal(item.FilePath, item.MimeType)
        || !string.IsNullOrWhiteSpace(item.TranscriptText)
        || !string.IsNullOrWhiteSpace(item.ExtractedText);

    /// <summary>
    /// The item's own Id is always yielded first. Blank or malformed metadata yields nothing more;
    /// the parsed document is disposed when enumeration ends or the enumerator is disposed.
    /// </summary>
    private static IEnumerable<string> ReadStableSourceAliases(ContextItem item)
    {
        yield return item.Id;
        if (string.IsNullOrWhiteSpace(item.MetadataJson))
        {
            yield break;
        }

        // The parse sits apart from the yield statements because C# forbids yield return inside a
        // try block that has a catch clause.
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(item.MetadataJson);
        }
        catch (JsonException)
        {
        }
        if (document is null)
        {
            yield break;
        }

        using (document)
        {
            foreach (var alias in ReadAliases(document.RootElement))
            {
                yield return alias;
            }
        }
    }

    /// <summary>
    /// Walks objects and arrays at any depth and yields, in document order, every non-blank string
    /// held by one of the four alias property names. It also recurses into each property's value,
    /// so aliases nested under other properties are found.
    /// </summary>
    private static IEnumerable<string> ReadAliases(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String
                    && property.Name is "sourceContextItemId" or "sourceImportedResourceId" or "sourceAssetId" or "importedResourceId")
                {
                    var value = property.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        yield return value;
                    }
                }
                foreach (var alias in ReadAliases(property.Value))
                {
                    yield return alias;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                foreach (var alias in ReadAliases(child))
                {
                    yield return alias;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies, so callers never receive null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
